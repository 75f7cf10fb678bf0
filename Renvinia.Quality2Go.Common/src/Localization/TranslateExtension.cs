using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.Common.Localization
{
    /// <summary>
    /// XAML markup that shows the localized text of a key, e.g. {localization:Translate Key}.
    /// </summary>
    [ContentProperty(nameof(Text))]
    public class TranslateExtension : IMarkupExtension<string>
    {
        /// <summary>
        /// Set once the container is built; until then the key itself is shown.
        /// </summary>
        public static ILocalizer Localizer { get; set; }

        public string Text { get; set; }

        public TranslateMode Mode { get; set; }

        public string ProvideValue(IServiceProvider serviceProvider)
        {
            var text = Text == null ? null : Localizer?[Text] ?? Text;
            return Mode == TranslateMode.UpperCase ? text?.ToUpper() : text;
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
    }
}
