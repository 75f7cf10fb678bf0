/*
 * Uploads the user's decision on a document-approval task to the server. SyncTaskResult builds a
 * query from the task: the approve or reject code chosen by GetCode, the current profile user name
 * and, for rejections only, the comment. It resolves that query against the approval endpoint,
 * sends a GET through a client built on the login service's handler, and marks the task synced
 * only when the JSON reply reports success.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

using Serilog;

using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Login;
using Renvinia.Quality2Go.Contracts.Profile;

namespace Renvinia.Quality2Go.Modules.Profile
{
    public class ApproveTaskResultSynchronizer : ITaskResultSynchronizer
    {
        private readonly IUrlProvider _urlProvider;
        private readonly ILogger _logger;
        private readonly HttpClient _httpClient;
        private readonly IProfileService _profileService;

        public ApproveTaskResultSynchronizer(
            IUrlProvider urlProvider,
            ILogger logger,
            ILoginService loginService,
            IProfileService profileService
        )
        {
            _urlProvider = urlProvider ?? throw new ArgumentNullException(nameof(urlProvider));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Every request goes through the handler the login service wraps, so one client is
            // built here and reused for all calls from this instance.
            _httpClient = new HttpClient((loginService ?? throw new ArgumentNullException(nameof(loginService))).WrapHttpMessageHandler());
            _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
        }

        /// <summary>
        /// Only ApproveDocument tasks are claimed.
        /// </summary>
        public virtual bool HandlesTask(TaskType taskType) => taskType == TaskType.ApproveDocument;

        public async Task SyncTaskResult(ITask model)
        {
            var query = new List<(string, object)>
            {
                ("openagent", ""),
                ("id", model.DocumentId),
                ("Status", model.DocumentStatus),
                ("submitCode", GetCode(model)),
                ("user", _profileService.UserName),
            };
            // Results other than Rejected send no rejecttxt pair.
            if (model.Result == TaskResult.Rejected)
            {
                query.Add(("rejecttxt", model.Comment));
            }

            _logger.Debug("Run {Method}", "SyncTaskResult");

            // The request path sits under the task's own DbFilePath on the ApproveBase endpoint,
            // with the query pairs in the order listed above.
            var uri = await _urlProvider
                .GetAsync(BaseEndpoint.ApproveBase, $"{model.DbFilePath}/aUpdateInfoDoc", query.ToArray())
                .ConfigureAwait(false);
            using var responseMessage = await _httpClient.GetAsync(uri).ConfigureAwait(false);
            responseMessage.EnsureSuccessStatusCode();
            var content = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The template object only fixes the expected shape. The reply counts as successful
            // only when its success field comes back true; otherwise its msg text becomes the
            // exception message.
            var result = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(content, new { success = true, msg = "error" });
            if (result?.success != true)
            {
                throw new Exception(result?.msg);
            }

            // Reached only after an HTTP success status and a true success flag, so any throw
            // above leaves the task unmarked.
            model.MarkResultSyncedToCloud();
        }

        /// <summary>
        /// Any result other than Approved sends the reject code.
        /// </summary>
        private string GetCode(ITask taskModel) =>
            taskModel.Result == TaskResult.Approved
                ? taskModel.ApproveCode
                : taskModel.RejectCode;
    }
}
