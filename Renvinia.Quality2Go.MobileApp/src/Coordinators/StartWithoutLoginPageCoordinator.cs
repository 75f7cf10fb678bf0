/*
 * Coordinator for the start-without-login page that gives its view model a Completed command. The
 * command receives the chosen organizations and, when the collection is not null, replaces the
 * profile's organizational affiliations with a single OrganizationRef built from all their ids. It
 * then sets the "AskedToLoginAtStartup" preference. Finally it goes up two levels when the current
 * navigation path contains SettingsPage, and otherwise navigates absolutely to MainPage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Common.Coordinators;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Documents;
using Renvinia.Quality2Go.Contracts.Profile;
using Renvinia.Quality2Go.MobileApp.ViewModels;
using Renvinia.Quality2Go.MobileApp.Views;
using Renvinia.Quality2Go.MobileApp.Views.Settings;
using Prism.Navigation;
using Serilog;

namespace Renvinia.Quality2Go.MobileApp.Coordinators
{
	public class StartWithoutLoginPageCoordinator : CoordinatorBase<StartWithoutLoginPage, StartWithoutLoginPageViewModel>
	{
		#region Constructors

		public StartWithoutLoginPageCoordinator(INavigationService navigationService, ILogger logger, IPreferences preferences, IProfileService profileService)
			: base(navigationService)
		{


			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
			_preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
			_profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
		}

		#endregion Constructors

		#region Methods
		private readonly ILogger _logger;
		private readonly IPreferences _preferences;
		private readonly IProfileService _profileService;

		public override void Start()
		{
			if (ViewModel != null)
			{
				ViewModel.Completed = ReactiveUI.ReactiveCommand.CreateFromTask<IReadOnlyCollection<IOrganization>>(async organizations =>
				{
					// A null collection skips the profile update, but the preference and
					// navigation still happen.
					if (organizations != null)
					{
						await _profileService
							.UpdateOrganizationalAffiliations(_ =>
								new[] { new OrganizationRef(organizations.Select(o => o.Id)) })
							.ConfigureAwait(true);
					}

					_preferences.Set("AskedToLoginAtStartup", true);

					// The path is checked by substring match on the SettingsPage type name.
					if (NavigationService.GetNavigationUriPath().Contains(nameof(SettingsPage)))
					{
						await NavigationService.NavigateAsync("../../").ConfigureAwait(true);
					}
					else
					{
						NavigationService.NavigateAsync("/RootPage/MainPage").LogErrorsAndSilence(_logger, "Error navigating from StartWithoutLoginPageCoordinator to MainPage.");
					}
				});
			}
		}

		#endregion Methods
	}
}
