/*
 * Keeps the user's work tasks in step with the server in both directions. StartAsync listens for
 * login, logout, startup, background and data-missing syncs. When logged in, it first uploads
 * every result the user completed locally, then downloads the current task list and merges it into
 * the tasks manager. Each upload is delegated to a per-type synchronizer from the result-sync
 * factory. After any upload attempt, a DataMissing sync is requested, and because that reason is
 * one of this syncer's own triggers, the coordinator runs the download again. Downloaded tasks are
 * filtered by the app setup flags for reader receipts and approvals.
 */
using System;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Login;
using Renvinia.Quality2Go.Contracts.Profile;
using Newtonsoft.Json;
using Serilog;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using TaskStatus = Renvinia.Quality2Go.Contracts.Profile.TaskStatus;

namespace Renvinia.Quality2Go.Modules.Profile
{
    internal class CloudTasksSyncer : TasksSyncerBase
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger _logger;
        private readonly ILoginService _loginService;
        private readonly ISyncCoordinator _syncCoordinator;
        private readonly ITaskResultSyncFactory _syncFactory;
        private readonly IAppSetupAccessor _appSetupAccessor;
        private readonly IUrlProvider _urlProvider;

        public CloudTasksSyncer(
            IInternalTasksManager taskManager,
            ISyncCoordinator syncCoordinator,
            ILoginService loginService,
            IUrlProvider urlProvider,
            ILogger logger,
            ITaskResultSyncFactory syncFactory,
            IAppSetupAccessor appSetupAccessor
        )
            : base(taskManager)
        {
            _syncCoordinator = syncCoordinator;
            _loginService = loginService;
            _urlProvider = urlProvider;
            _httpClient = new HttpClient(loginService.WrapHttpMessageHandler())
                .DisposeWith(Disposables);
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _syncFactory = syncFactory ?? throw new ArgumentNullException(nameof(syncFactory));
            _appSetupAccessor = appSetupAccessor ?? throw new ArgumentNullException(nameof(appSetupAccessor));
        }

        public override Task StartAsync()
        {
            _syncCoordinator
                .ConnectPerformSync(10, SyncReason.Login | SyncReason.Logout | SyncReason.Startup | SyncReason.Background | SyncReason.DataMissing)
                .SelectAndSwitch((s) => s.WhenShouldStart())
                .DoAsync(async (progressReporter) =>
                {
                    if (_loginService.LoginStatus == LoginStatus.Verified)
                    {
                        // Uploads run before the download. A result still marked CompletedByUser
                        // afterwards survives the merge in LoadTasksAsync instead of being
                        // replaced by the server's open task.
                        await OnTasksUpdated(TasksManager.Tasks).ConfigureAwait(false);
                        await LoadTasksAsync(progressReporter).ConfigureAwait(false);
                    }
                    else
                    {
                        // When not logged in, the local tasks are left as they are and the
                        // reporter is simply completed.
                        progressReporter.OnCompleted();
                    }
                })
                .Subscribe()
                .DisposeWith(Disposables);
            return base.StartAsync();
        }

        protected override async Task OnTasksUpdated(IReadOnlyCollection<ITask> tasks)
        {
            // While the coordinator prevents syncing, nothing is uploaded and no follow-up sync is
            // requested.
            if (_syncCoordinator.IsPrevented)
            {
                return;
            }

            var haveSynced = false;
            // Only CompletedByUser tasks are uploaded, one at a time. A failure is logged and does
            // not stop the remaining tasks.
            foreach (var t in tasks.Where((t) => t.Status == TaskStatus.CompletedByUser))
            {
                try
                {
                    await SyncResult(t);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Exception occurred sync task completion to server: {Message}", e.Message);
                }

                // This is set even when the upload failed, so the following DataMissing sync retries
                // failed results. A failure that keeps repeating can cause repeated syncs.
                haveSynced = true;
            }
            if (haveSynced)
            {
                // DataMissing is one of this syncer's own triggers, so syncing again re-downloads tasks
                // the server may have closed.
                _syncCoordinator.RequestSync(SyncReason.DataMissing);
            }
        }

        /// <summary>
        /// Flattens each group into one TaskModel per document, copying the group's type, endpoint
        /// and codes onto every document. For example, two groups holding 3 and 1 documents yield 4
        /// models. ToList materialises them once, so the filter and merge work on fixed instances.
        /// </summary>
        private IEnumerable<ITask> ConvertDtoToModel(DataDto dto) =>
            dto.Data
                .SelectMany((group) => group.Documents, (group, document) =>
                    new TaskModel(TasksManager, group.TaskType, document.Id, document.DbFilePath, group.Endpoint, group.ApproveCode, group.RejectCode))
                .ToList();

        private async Task LoadTasksAsync(ISyncProgressReporter progressReporter)
        {
            using var _ = progressReporter;
            _logger.Debug("Run {Method}", "LoadTasksAsync");

            // The task list comes from the GetMyTasks path on the MyPage endpoint. Progress then
            // goes 0.5 after the download, 0.75 after parsing, and completes when the reporter is
            // disposed.
            var uri = await _urlProvider.GetAsync(BaseEndpoint.MyPage, "GetMyTasks").ConfigureAwait(false);
            using var responseMessage = await _httpClient.GetAsync(uri).ConfigureAwait(false);
            responseMessage.EnsureSuccessStatusCode();
            progressReporter.OnProgress(0.5, "Tasks downloaded");
            var content = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
            var data = JsonConvert.DeserializeObject<DataDto>(content);
            progressReporter.OnProgress(0.75, "Tasks parsed");
            var useReaderReceipt = await _appSetupAccessor.UseReaderReceipt;
            var useApproval = await _appSetupAccessor.UseApproval;
            // Because && binds tighter than ||, sign tasks are kept only when reader receipts are
            // enabled and approve tasks only when approval is enabled, and any other type is
            // dropped. With useReaderReceipt true and useApproval false, only SignForDocument
            // tasks remain.
            var models = ConvertDtoToModel(data)
                .Where((t) => t.Type == TaskType.SignForDocument && useReaderReceipt || t.Type == TaskType.ApproveDocument && useApproval)
                .ToList();

            // The downloaded set replaces the local tasks, except a result not yet sent, which stays
            // in place of its open task so that the next sync sends it again.
            await TasksManager.UpdateTasks((current) => models.Select((m) =>
                current.FirstOrDefault((t) => t.Status == TaskStatus.CompletedByUser && t.CacheKey() == m.CacheKey()) ?? m));
        }

        /// <summary>
        /// The factory chooses the uploader from the task type. Any exception it raises reaches the
        /// loop in OnTasksUpdated, which logs it.
        /// </summary>
        private async Task SyncResult(ITask taskModel)
        {
            var syncer = _syncFactory.GetSyncer(taskModel.Type);
            await syncer.SyncTaskResult(taskModel);
        }

        /// <summary>
        /// Only Data carries an explicit JSON name; the other properties here and in the nested
        /// DTOs match by Newtonsoft's case-insensitive name binding.
        /// </summary>
        private class DataDto
        {
            [JsonProperty("data")]
            public List<TaskGroupDto> Data { get; set; }

            public bool Success { get; set; }
        }

        private class TaskGroupDto
        {
            public string ApproveCode { get; set; }

            public Document[] Documents { get; set; }

            public string Endpoint { get; set; }

            public string RejectCode { get; set; }

            /// <summary>
            /// Kept as a string and passed unchanged into the TaskModel constructor.
            /// </summary>
            public string TaskType { get; set; }
        }

        private class Document
        {
            public string DbFilePath { get; set; }

            public string Id { get; set; }
        }
    }
}
