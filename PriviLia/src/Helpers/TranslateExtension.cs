using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.Helpers
{
    /// <summary>
    /// XAML's {i18n:Translate KEY}: the string of KEY in the app's chosen culture, or the key itself
    /// when the table has no such string.
    /// </summary>
    [ContentProperty(nameof(Text))]
    public class TranslateExtension : IMarkupExtension
    {
        public string Text { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Text == null)
            {
                return string.Empty;
            }
            return AppResources.ResourceManager.GetString(Text, AppResources.Culture) ?? Text;
        }
    }
}
