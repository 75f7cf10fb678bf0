/*
 * Coordinator for the task action page that sets the view model's close-after-completion callback
 * when a view model exists. If the current navigation path contains TasksPage, the callback
 * navigates up two levels. Otherwise it goes back a single page.
 */
using System;
using DynamicData;
using Renvinia.Quality2Go.Contracts.Documents;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;
using Renvinia.Quality2Go.Modules.Documents.Views;
using Prism.Navigation;
using Renvinia.Quality2Go.Common.Coordinators;
using Serilog;

namespace Renvinia.Quality2Go.MobileApp.Coordinators
{
	public class TaskActionPageCoordinator : CoordinatorBase<TaskActionPage, TaskActionPageViewModel>
	{
		#region Constructors

		public TaskActionPageCoordinator(INavigationService navigationService, ILogger logger)
			: base(navigationService)
		{
			_logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext(GetType());
		}

		#endregion Constructors

		#region Methods
		private readonly ILogger _logger;

		public override void Start()
		{
			if (ViewModel != null)
			{
				ViewModel.OnCloseAfterCompletion = async () =>

				{
					if (NavigationService.GetNavigationUriPath().Contains(nameof(Modules.Documents.Views.TasksPage)))
					{
						await NavigationService.NavigateAsync("../../");
					}
					else
					{
						await NavigationService.GoBackAsync();
					}
				};
			}
		}

		#endregion Methods
	}
}
