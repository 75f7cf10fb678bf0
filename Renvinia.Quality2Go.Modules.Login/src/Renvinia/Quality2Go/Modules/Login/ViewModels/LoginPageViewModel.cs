/*
 * A login screen's view model: the Login command checks that both credentials are filled and the
 * device is online, calls the login service and maps its status to either completion or an alert.
 * Every way of leaving the page, authenticated, anonymous or forgot-password, goes through
 * CompleteAsync to OnLoginCompleted, and every message goes through LoginAlert. Both are set from
 * outside, and while either is null the matching call does nothing. The loading state follows only
 * the Login command's execution.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;
using Prism.Navigation;
using ReactiveUI;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Login;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Login.ViewModels
{
    /// <summary>
    /// Logs in with the entered credential; how the page is left is handed to OnLoginCompleted,
    /// which LoginPageCoordinator sets.
    /// </summary>
    public class LoginPageViewModel : ViewModelBase
    {
        public enum LoginPageCompleted
        {
            Authenticated,
            Anonymous,
            ForgotPassword
        }

        private readonly IConnectivity _connectivity;
        private readonly ILoginService _loginService;
        private string _password;
        private string _username;

        public LoginPageViewModel(INavigationService navigationService, ILogger logger, ILoginService loginService, IConnectivity connectivity)
            : base(navigationService, logger)
        {
            _loginService = loginService ?? throw new ArgumentNullException(nameof(loginService));
            _connectivity = connectivity ?? throw new ArgumentNullException(nameof(connectivity));

            // Kept as a typed ReactiveCommand in a local so its IsExecuting stream can drive
            // ConfigureIsLoading; the property exposes only ICommand.
            var login = ReactiveCommand.CreateFromTask(LoginAsync);
            Login = login;
            ForgotPassword = ReactiveCommand.CreateFromTask(() => CompleteAsync(LoginPageCompleted.ForgotPassword));
            ContinueWithoutLogin = ReactiveCommand.CreateFromTask(() => CompleteAsync(LoginPageCompleted.Anonymous));

            ConfigureIsLoading(login.IsExecuting, false);
        }

        public string Username
        {
            get => _username;
            set => this.RaiseAndSetIfChanged(ref _username, value);
        }

        public string Password
        {
            get => _password;
            set => this.RaiseAndSetIfChanged(ref _password, value);
        }

        public ICommand Login { get; }
        public ICommand ForgotPassword { get; }
        public ICommand ContinueWithoutLogin { get; }

        /// <summary>
        /// Set by the page; shows the text of the given localization key.
        /// </summary>
        public ReactiveCommand<string, Unit> LoginAlert { get; set; }

        public Func<LoginPageCompleted, Task> OnLoginCompleted { get; set; }

        private async Task LoginAsync()
        {
            // Whitespace-only input counts as missing, so the service is never called with blank
            // credentials.
            if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
            {
                ShowAlert("LoginPage_Alert_MissingCredentials");
                return;
            }

            // Offline the service reports Verified without asking the server (sync is prevented),
            // so connectivity is checked first.
            if (_connectivity.Level == ConnectivityLevel.Offline)
            {
                ShowAlert("LoginPage_Alert_Offline");
                return;
            }

            LoginStatus status;
            try
            {
                // Only the username is trimmed, so a password with leading or trailing spaces is
                // sent unchanged; ConfigureAwait(true) keeps the alert and completion that follow
                // on the captured context.
                status = await _loginService.SetCredentialAsync(Username.Trim(), Password).ConfigureAwait(true);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error performing login.");
                ShowAlert("LoginPage_Alert_Failed");
                return;
            }

            Logger.Information("Login finished with {LoginStatus}.", status);

            // Any status other than Verified or Invalid, including a value added to LoginStatus
            // later, shows the generic failure alert.
            switch (status)
            {
                case LoginStatus.Verified:
                    await CompleteAsync(LoginPageCompleted.Authenticated).ConfigureAwait(true);
                    break;

                case LoginStatus.Invalid:
                    ShowAlert("LoginPage_Alert_InvalidCredentials");
                    break;

                default:
                    ShowAlert("LoginPage_Alert_Failed");
                    break;
            }
        }

        /// <summary>
        /// With no handler set, returns a completed task so the commands finish without effect.
        /// </summary>
        private Task CompleteAsync(LoginPageCompleted completed) => OnLoginCompleted?.Invoke(completed) ?? Task.CompletedTask;

        /// <summary>
        /// ReactiveCommand.Execute returns a cold observable, so Subscribe is what actually runs
        /// the alert.
        /// </summary>
        private void ShowAlert(string localizationKey) => LoginAlert?.Execute(localizationKey).Subscribe();
    }
}
