/*
 * Keeps the task list in a single JSON file, loading it when the login status settles and saving
 * it whenever the tasks change. StartAsync subscribes to login status, finishes one load before
 * base startup, and reloads on each later change between Verified and None. OnTasksUpdated writes
 * the whole collection back. The same file serves every login status, so logout deletes it before
 * the reload. An environment switch deletes the file and empties the in-memory tasks.
 */
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Login;
using Renvinia.Quality2Go.Contracts.Profile;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Renvinia.Quality2Go.Modules.Profile
{
    internal class PersistingTasksSyncer : TasksSyncerBase
    {
        private readonly ILogger _logger;
        private readonly ILoginService _loginService;
        /// <summary>
        /// Optional path and file name stem. ".json" is appended, and null falls back to
        /// _defaultSettingsFilePath.
        /// </summary>
        private readonly string _tasksPathAndFileNamePrefix;

        /// <summary>
        /// The name does not depend on login status; for example, stem "tsk" gives "tsk.json".
        /// </summary>
        internal string FileName => GetTasksFileName();

        public PersistingTasksSyncer(
            ILogger logger,
            IInternalTasksManager tasksManager,
            IEnvironmentManager environmentManager,
            ILoginService loginService,
            string tasksPathAndFileNamePrefix = null
            ) : base(tasksManager)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            if (environmentManager == null) throw new ArgumentNullException(nameof(environmentManager));
            // Subscribed in the constructor so environment switches are handled even before
            // StartAsync. The subscription ends when Disposables is disposed.
            environmentManager
                .ConnectSwitchingEnvironment()
                .DoAsync(HandleSwitchEnvironmentAsync)
                .Subscribe()
                .DisposeWith(Disposables);

            _loginService = loginService ?? throw new ArgumentNullException(nameof(loginService));

            _tasksPathAndFileNamePrefix = tasksPathAndFileNamePrefix;
        }

        public override async Task StartAsync()
        {
            // Only the first load sets the result. Later reloads call TrySetResult on an already
            // completed source, which does nothing.
            var firstLoad = new TaskCompletionSource<System.Reactive.Unit>();

            _loginService
                .ConnectLoginStatus()
                .Where(status => status == LoginStatus.Verified || status == LoginStatus.None)
                .DistinctUntilChanged()
                .DoAsync(async status =>
                {
                    // On logout the file is deleted and then loaded, which empties the in-memory
                    // tasks, so the previous user's tasks are neither shown nor written back.
                    if (status != LoginStatus.Verified)
                    {
                        DeleteTasksFile();
                    }

                    await LoadTasksFromDisc().ConfigureAwait(false);
                    firstLoad.TrySetResult(System.Reactive.Unit.Default);
                })
                .Subscribe()
                .DisposeWith(Disposables);

            await firstLoad.Task.ConfigureAwait(false); // Wait for initial load before accepting Tasks.
            await base.StartAsync().ConfigureAwait(false);
        }

        protected override async Task OnTasksUpdated(IReadOnlyCollection<ITask> tasks)
        {
            // Up to six write attempts run back to back. Retries 0 to 4 each allow another try,
            // and the failure at retries 5 is logged and ends the loop without rethrowing.
            var retries = 0;
            while (true)
            {
                try
                {
                    // Serializes the tasks as given. LoadTasksFromDisc reads the same JSON back as
                    // a list of TaskModel.
                    var taskmodelsAsJson = Json.Serialize(tasks);

                    await File.WriteAllTextAsync(FileName, taskmodelsAsJson);
                    _logger.Information("{Count} tasks saved", tasks.Count);
                    break;
                }
                catch (Exception) when (retries < 5)
                {
                    //When writing the file failed, it's mostly because of timing errors in ms - so retrying it again will help (for 5 times) to write it to disc
                    retries++;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "An error occurred while saving tasks to local storage");
                    break;
                }
            }

        }

        private void DeleteTasksFile()
        {
            // The filter compares before incrementing, so the delete is tried up to eleven times
            // and the last failure propagates to the caller.
            var retries = 0;
            while (true)
            {
                try
                {
                    File.Delete(GetTasksFileName());
                    break;
                }
                catch (Exception) when (retries++ < 10)
                {
                    // Ignore.
                }
            }
        }

        private string GetTasksFileName()
        {
            return (_tasksPathAndFileNamePrefix ?? _defaultSettingsFilePath) + ".json";
        }

        private async Task HandleSwitchEnvironmentAsync(IEnvironmentSwitching environmentSwitching)
        {
            try
            {
                _logger.Information("Clearing tasks due to environment switch...");
                DeleteTasksFile();
                // An empty sequence replaces the in-memory tasks after the file is removed.
                await UpdateTasks(_ => Enumerable.Empty<TaskModel>()).ConfigureAwait(false);
                _logger.Information("Cleared tasks due to environment switch.");
            }
            finally
            {
                // In finally, so the switch is told this handler finished even if the delete or
                // the update throws.
                environmentSwitching.ReportHandlerCompleted();
            }
        }

        private async Task LoadTasksFromDisc()
        {
            string? tasksAsJson = null;
            try
            {
                // A missing file and a read exception both leave tasksAsJson null, which becomes
                // an empty list below.
                if (File.Exists(FileName))
                {
                    tasksAsJson = await File.ReadAllTextAsync(FileName);
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "Couldn't read tasks from disc: " + ex.Message);
            }

            if (string.IsNullOrEmpty(tasksAsJson))
            {
                tasksAsJson = "[]";
            }

            List<TaskModel> loadedTasks;
            try
            {
                // The JSON literal null gives a null list, hence the fallback.
                loadedTasks = JsonConvert.DeserializeObject<List<TaskModel>>(tasksAsJson) ?? new List<TaskModel>();
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Exception occurred deserializing tasks json.");

                // Removes the unparsable file so later loads start from an empty list instead of
                // failing again.
                DeleteTasksFile();

                loadedTasks = new List<TaskModel>();
            }

            // Ignores the current tasks and replaces them with the loaded list.
            await UpdateTasks(_ => loadedTasks).ConfigureAwait(false);

            _logger.Information("{Count} tasks loaded", loadedTasks.Count);
        }

        /// <summary>
        /// Default stem, giving tasks.json under LocalApplicationData.
        /// </summary>
        private static readonly string _defaultSettingsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "tasks"
        );
    }
}
