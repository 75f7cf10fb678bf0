/*
 * A task record that completes itself: Approve, Reject and Sign all go through Complete, which
 * stores the result, the comment and the document's status and version, marks the task
 * CompletedByUser and reports itself to the tasks manager. A parameterless constructor plus
 * AttachTasksManager allow creating the object without a manager and connecting it later; until
 * then changes stay local. Equality compares every stored property.
 */
using System;
using Renvinia.Quality2Go.Contracts.Documents;
using Renvinia.Quality2Go.Contracts.Profile;
using TaskStatus = Renvinia.Quality2Go.Contracts.Profile.TaskStatus;

namespace Renvinia.Quality2Go.Modules.Profile
{
    /// <summary>
    /// One task on one document. Completing it records the result and the document's status and
    /// version, and tells the tasks manager; it is stored as JSON by PersistingTasksSyncer.
    /// </summary>
    internal class TaskModel : ITask
    {
        private IInternalTasksManager _tasksManager;

        public TaskModel()
        {
        }

        public TaskModel(IInternalTasksManager tasksManager, string rawType, string documentId, string dbFilePath,
            string endpoint, string approveCode, string rejectCode)
        {
            _tasksManager = tasksManager;
            RawType = rawType;
            DocumentId = documentId;
            DbFilePath = dbFilePath;
            Endpoint = endpoint;
            ApproveCode = approveCode;
            RejectCode = rejectCode;
        }

        public string ApproveCode { get; set; }
        public string Comment { get; set; }
        public string DbFilePath { get; set; }
        public string DocumentId { get; set; }
        public string DocumentStatus { get; set; }
        public string DocumentVersion { get; set; }
        public string Endpoint { get; set; }
        public string RawType { get; set; }
        public string RejectCode { get; set; }
        public TaskResult Result { get; set; }
        public TaskStatus Status { get; set; }

        /// <summary>The server's type name, e.g. "ApproveDocument"; an unknown name throws.</summary>
        public TaskType Type => Enum.Parse<TaskType>(RawType, true);

        /// <summary>
        /// Objects made by the parameterless constructor have no manager until this is called;
        /// without one, UpdateTask is skipped after completion or after marking the result synced.
        /// </summary>
        public void AttachTasksManager(IInternalTasksManager tasksManager) => _tasksManager = tasksManager;

        public void Approve(IDocument document, string comment = null) => Complete(TaskResult.Approved, document, comment);

        public void Reject(IDocument document, string comment = null) => Complete(TaskResult.Rejected, document, comment);

        public void Sign(IDocument document, string comment = null) => Complete(TaskResult.Signed, document, comment);

        public void MarkResultSyncedToCloud()
        {
            Status = TaskStatus.ResultSyncedToCloud;
            _tasksManager?.UpdateTask(this);
        }

        private void Complete(TaskResult result, IDocument document, string comment)
        {
            Result = result;
            Comment = comment;
            // A null document leaves status and version null rather than throwing.
            DocumentStatus = document?.Status;
            DocumentVersion = document?.Version;
            Status = TaskStatus.CompletedByUser;
            // Called after every field is set, so the manager receives the task already in its
            // completed state.
            _tasksManager?.UpdateTask(this);
        }

        /// <summary>
        /// The key holds every stored property and no separate id: two records differ if any field
        /// differs, including Result or Comment; the last five sit in a nested tuple, and equality
        /// and hashing still compare each element.
        /// </summary>
        private object Key() => (RawType, DocumentId, DbFilePath, Endpoint, ApproveCode, RejectCode,
            (Result, Status, Comment, DocumentStatus, DocumentVersion));

        public override bool Equals(object obj) => obj is TaskModel other && Key().Equals(other.Key());

        /// <summary>
        /// Uses the same key as Equals, so equal tasks hash alike and the hash changes whenever any
        /// property changes.
        /// </summary>
        public override int GetHashCode() => Key().GetHashCode();
    }
}
