/*
 * Coordinator for the login page that reacts to how login ended. Start installs a callback on the
 * view model, if there is one. An authenticated login records the "AskedToLoginAtStartup"
 * preference and navigates absolutely to MainPage under RootPage. The anonymous and
 * forgot-password outcomes navigate relatively to their pages. Each navigation task is passed to
 * LogErrorsAndSilence with a message naming its destination.
 */
using System;
using System.Linq;
using Renvinia.Quality2Go.Common.Coordinators;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Modules.Login.ViewModels;
using Renvinia.Quality2Go.Modules.Login.Views;
using Prism.Navigation;
using Serilog;

namespace Renvinia.Quality2Go.MobileApp.Coordinators
{
	public class LoginPageCoordinator : CoordinatorBase<LoginPage, LoginPageViewModel>
	{
		#region Constructors

		public LoginPageCoordinator(INavigationService navigationService, IPreferences preferences, ILogger logger)
			: base(navigationService)
		{

			_preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
		}

		#endregion Constructors

		#region Methods
		private readonly ILogger _logger;
		private readonly IPreferences _preferences;

		public override void Start()
		{
			if (ViewModel != null)
			{
				ViewModel.OnLoginCompleted = async loginStatus =>
				{
					// Any status other than the three handled values throws
					// ArgumentOutOfRangeException.
					switch (loginStatus)
					{
						case LoginPageViewModel.LoginPageCompleted.Authenticated:
							// Only the authenticated path sets this preference here.
							_preferences.Set("AskedToLoginAtStartup", true);
							NavigationService.NavigateAsync("/RootPage/MainPage").LogErrorsAndSilence(_logger, "Error navigating from LoginPage to MainPage.");
							break;

						case LoginPageViewModel.LoginPageCompleted.Anonymous:
							NavigationService.NavigateAsync("StartWithoutLoginPage").LogErrorsAndSilence(_logger, "Error navigating from LoginPage to StartWithoutLoginPage.");
							break;

						case LoginPageViewModel.LoginPageCompleted.ForgotPassword:
							NavigationService.NavigateAsync("ForgotPasswordPage").LogErrorsAndSilence(_logger, "Error navigating from LoginPage to ForgotPasswordPage.");
							break;

						default:
							throw new ArgumentOutOfRangeException(nameof(loginStatus), loginStatus, null);
					}
				};
			}
		}

		#endregion Methods
	}
}
