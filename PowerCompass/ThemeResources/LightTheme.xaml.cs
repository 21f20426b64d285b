/*
 * Backs a resource dictionary whose entries are declared in its build-compiled XAML; construction
 * loads them.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PowerCompass.ThemeResources
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LightTheme : ResourceDictionary
    {
        public LightTheme()
        {
            InitializeComponent();
        }
    }
}
