using System.Globalization;
using Shared.Debug;

namespace Shared.Client.Resources
{
    public static class I18NHelper
    {
        /// <summary>
        /// Makes the locale ("sv-SE", "sv_SE" or "sv") the UI culture of the process; an empty or
        /// unknown locale leaves the culture as it is.
        /// </summary>
        public static void SetLanguageFromLocale(string locale)
        {
            if (string.IsNullOrWhiteSpace(locale))
            {
                return;
            }

            CultureInfo culture;
            try
            {
                culture = CultureInfo.GetCultureInfo(locale.Trim().Replace('_', '-'));
            }
            catch (CultureNotFoundException)
            {
                Log.Warn($"Ignoring unknown locale '{locale}'.");
                return;
            }

            CultureInfo.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }
    }
}
