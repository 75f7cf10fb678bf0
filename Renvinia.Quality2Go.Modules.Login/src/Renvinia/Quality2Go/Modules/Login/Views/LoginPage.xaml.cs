/*
 * Code-behind for the login page: it scrolls the form when an entry gains focus, gives the view
 * model a localized alert command, and on iOS turns screen-wide touches on the two buttons into
 * clicks. The touch subscription is created in OnAppearing and released in OnDisappearing through
 * one shared serial disposable.
 */
using Renvinia.Quality2Go.Common.Coordinators;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Modules.Login.ViewModels;
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.Modules.Login.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage
    {
        private readonly ILocalizer _localizer;
        private readonly IGlobalTouchService _globalTouchService = DependencyService.Get<IGlobalTouchService>();
        private readonly SerialDisposable _globalTouchSubscription = new SerialDisposable();

        public LoginPage(ILocalizer localizer)
        {
            _localizer = localizer ?? throw new ArgumentNullException(nameof(localizer));

            InitializeComponent();
        }

        public void EntryFocused(object sender, FocusEventArgs args)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                var screenHeight = Device.Info.ScaledScreenSize.Height;

                // Offset grows with screen height; for a scaled height of 800 it is 0.3354 * 800 -
                // 150 = 118.32.
                var y = (0.3354 * screenHeight) - 150;
                // Resumes on the captured context, which here is the main thread.
                await MainScrollView.ScrollToAsync(0, y, true).ConfigureAwait(true);
            });
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Alerts
            ViewModel!.LoginAlert = ReactiveCommand.Create<string>(async localizekey =>
            {
                await DisplayAlert("", _localizer[localizekey], _localizer["LoginPage_Alert_Button"]);
            });

            // Global Input Service
            if (Device.RuntimePlatform == Device.iOS)
            {
                // Touch points are compared with screen bounds. When bounds overlap, the login
                // button wins because it is checked first.
                _globalTouchService.Connect().Subscribe(t =>
                    {
                        if (LoginButton.GetScreenBounds().Contains(t.X, t.Y))
                            LoginButton.SendClicked();
                        else if (ContinueWithoutLoginButton.GetScreenBounds().Contains(t.X, t.Y))
                            ContinueWithoutLoginButton.SendClicked();
                    })
                    .DisposeWith(_globalTouchSubscription);
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Clearing the serial disposable disposes the subscription it holds, so touches stop
            // once the page is hidden.
            _globalTouchSubscription.Disposable = null;
        }
    }
}
