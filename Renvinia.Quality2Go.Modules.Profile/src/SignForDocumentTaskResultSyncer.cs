/*
 * Reports a completed sign-for-document task to the server as a read receipt and, once the server
 * confirms it, marks the task's result as synced. The request is a GET under the approve endpoint
 * to the task's database path plus aSetReadReceipt, carrying the document id, version and the
 * profile's user name. An HTTP error or an unsuccessful reply throws and leaves the task unmarked.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Login;
using Renvinia.Quality2Go.Contracts.Profile;
using Newtonsoft.Json;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Profile
{
    public class SignForDocumentTaskResultSynchronizer : ITaskResultSynchronizer
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger _logger;
        private readonly IProfileService _profileService;
        private readonly IUrlProvider _urlProvider;
        public SignForDocumentTaskResultSynchronizer(
            IUrlProvider urlProvider,
            ILogger logger,
            ILoginService loginService,
            IProfileService profileService)
        {
            _urlProvider = urlProvider ?? throw new ArgumentNullException(nameof(urlProvider));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
            _httpClient = new HttpClient((loginService ?? throw new ArgumentNullException(nameof(loginService))).WrapHttpMessageHandler());
        }

        /// <summary>
        /// Returns true only for SignForDocument, so every other task type is left to other
        /// synchronizers.
        /// </summary>
        public virtual bool HandlesTask(TaskType taskType) => taskType == TaskType.SignForDocument;

        public async Task SyncTaskResult(ITask model)
        {
            (string Name, object Value)[] queryParameters = {("openagent", ""), ("id", model.DocumentId), ("user", _profileService.UserName), ("version", model.DocumentVersion)};
            
            // {"success":true}
            _logger.Debug("Run {Method}", nameof(SyncTaskResult));

            var url = await _urlProvider.GetAsync(BaseEndpoint.ApproveBase, model.DbFilePath + "/aSetReadReceipt", queryParameters).ConfigureAwait(false);
            using var responseMessage = await _httpClient.GetAsync(url).ConfigureAwait(false);
            responseMessage.EnsureSuccessStatusCode();
            var response = JsonConvert.DeserializeAnonymousType(await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false), new { success = true, msg = "error" });
            // A body that parses to null, or lacks success true, throws with the server's msg (or
            // none when nothing was parsed). So MarkResultSyncedToCloud runs only after a
            // confirmed receipt.
            if (response?.success != true)
            {
                throw new Exception(response?.msg);
            }

            model.MarkResultSyncedToCloud();
        }
    }

    internal static class TaskExtensions
    {
        /// <summary>
        /// Requires the task to be a TaskModel; any other ITask implementation makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public static void MarkResultSyncedToCloud(this ITask task)
        {
            ((TaskModel)task).MarkResultSyncedToCloud();
        }
    }

}
