/*
 * Settings page with four pickers: speed units, coordinate format, keep-screen-on and theme. Each
 * picker shows its stored choice, and each change is saved under that picker's key at once. The
 * keep-screen-on change then calls HandleDisplayLock, and the theme change calls
 * ThemeManager.LoadTheme, which reads the saved theme back.
 */
using PowerCompass.Helpers;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PowerCompass.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Settings : ContentPage
    {
        readonly CommonFunctions commFns;

        public Settings()
        {
            InitializeComponent();
            commFns = new CommonFunctions();
            try
            {
                // The stored choices show first, an unset one as its default; the handlers are
                // attached afterwards so that showing them stores nothing.
                pkUnits.SelectedItem = Stored("SpeedMetric", "Metric");
                pkCoordinates.SelectedItem = Stored("CoordinatesFormat", "DD");
                pkKeepScreenOn.SelectedItem = Stored("KeepScreenOn", "OFF");
                pkTheme.SelectedItem = Stored("Theme", "Light");
                pkUnits.SelectedIndexChanged += Units_Changed;
                pkCoordinates.SelectedIndexChanged += Coordinates_Changed;
                pkKeepScreenOn.SelectedIndexChanged += KeepScreenOn_Changed;
                pkTheme.SelectedIndexChanged += Theme_Changed;
            }
            catch (Exception ex)
            {
                commFns.CatchError(ex, "Settings");
            }
        }

        #region Commands

        void Units_Changed(object sender, EventArgs e)
        {
            // The ?. passes null instead of throwing when the picker has no selection.
            commFns.SaveLocalSecureData("SpeedMetric", pkUnits.SelectedItem?.ToString());
        }

        void Coordinates_Changed(object sender, EventArgs e)
        {
            commFns.SaveLocalSecureData("CoordinatesFormat", pkCoordinates.SelectedItem?.ToString());
        }

        void KeepScreenOn_Changed(object sender, EventArgs e)
        {
            commFns.SaveLocalSecureData("KeepScreenOn", pkKeepScreenOn.SelectedItem?.ToString());
            commFns.HandleDisplayLock();
        }

        void Theme_Changed(object sender, EventArgs e)
        {
            commFns.SaveLocalSecureData("Theme", pkTheme.SelectedItem?.ToString());
            // Runs after the save because LoadTheme reads the theme from storage, not from the
            // picker.
            ThemeManager.LoadTheme();
        }

        #endregion

        string Stored(string strKey, string strDefault)
        {
            // A null result would throw on Length. The constructor's catch would then stop before
            // the later pickers are set and before any handler is attached.
            string strValue = commFns.GetLocalSecureDataAsync(strKey).Result;
            return strValue.Length > 0 ? strValue : strDefault;
        }
    }
}
