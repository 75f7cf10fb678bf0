/*
 * Read-only view of a document task, with its status, result, type and raw codes, plus actions
 * that approve, reject or sign a given document with an optional comment.
 */
using Renvinia.Quality2Go.Contracts.Documents;

namespace Renvinia.Quality2Go.Contracts.Profile
{
	public interface ITask
	{
		string ApproveCode { get; }
		string Comment { get; }
		string DbFilePath { get; }
		string DocumentId { get; }
		string DocumentStatus { get; }
		string DocumentVersion { get; }
		string Endpoint { get; }
		string RawType { get; }
		string RejectCode { get; }
		TaskResult Result { get; }
		TaskStatus Status { get; }
		TaskType Type { get; }

		void Approve(IDocument document, string comment = null);
		void Reject(IDocument document, string comment = null);
		void Sign(IDocument document, string comment = null);
	}
}
