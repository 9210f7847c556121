using System.Globalization;
using System.Threading;
using PriviLia.Services;

namespace PriviLia.Droid.Services
{
    public class Localize_Droid : ILocalize
    {
        /// <summary>
        /// The device's locale ("es_ES" becomes "es-ES"); its language alone when .NET does not
        /// know the pair, and English when neither is known.
        /// </summary>
        public CultureInfo GetCurrentCultureInfo()
        {
            var locale = Java.Util.Locale.Default;
            try
            {
                return new CultureInfo(locale.ToString().Replace("_", "-"));
            }
            catch (CultureNotFoundException)
            {
                try
                {
                    return new CultureInfo(locale.Language);
                }
                catch (CultureNotFoundException)
                {
                    return new CultureInfo("en");
                }
            }
        }

        public void SetLocale(CultureInfo ci)
        {
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
        }
    }
}
