/*
 * Builds the about page's title once, at construction, from a localized template and the app name
 * that Xamarin.Essentials reports.
 */
using System;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.MobileApp.Views;
using Prism.Navigation;
using ReactiveUI;
using Serilog;
using Xamarin.Essentials;

namespace Renvinia.Quality2Go.MobileApp.ViewModels.Settings
{
    public class AboutPageViewModel : ViewModelBase
    {
        string _title;

        public string Title
        {
            get => _title;
            private set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        public AboutPageViewModel(INavigationService navigationService, ILogger logger, ILocalizer localizer) : base(navigationService, logger)
        {
            if( localizer == null )
                throw new ArgumentNullException(nameof(localizer));

            // The AboutPage_Title entry is used as a format string, so a template "About {0}" with
            // app name Q gives "About Q"; the setter is private and nothing else assigns it.
            Title = string.Format(localizer["AboutPage_Title"], AppInfo.Name);
        }
    }
}
