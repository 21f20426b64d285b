using PowerCompass.ThemeResources;
using System;
using System.Linq;
using Xamarin.Forms;

namespace PowerCompass.Helpers
{
    /// <summary>
    /// Applies the stored theme ("Dark", else Light) by swapping the theme dictionary merged into
    /// the application's resources; DynamicResource lookups follow at once.
    /// </summary>
    public static class ThemeManager
    {
        public static void LoadTheme()
        {
            var commFns = new CommonFunctions();
            try
            {
                string strTheme = commFns.GetLocalSecureDataAsync("Theme").Result;
                ResourceDictionary theme = strTheme == "Dark" ? (ResourceDictionary)new DarkTheme() : new LightTheme();
                var merged = Application.Current.Resources.MergedDictionaries;
                foreach (var old in merged.Where(d => d is LightTheme || d is DarkTheme).ToList())
                {
                    merged.Remove(old);
                }
                merged.Add(theme);
            }
            catch (Exception ex) { commFns.CatchError(ex, "LoadTheme"); }
        }
    }
}
