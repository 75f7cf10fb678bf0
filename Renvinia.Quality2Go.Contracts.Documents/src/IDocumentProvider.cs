using System;
using System.Reactive;
using System.Threading.Tasks;
using DynamicData;
using Renvinia.Quality2Go.Contracts.Common;

namespace Renvinia.Quality2Go.Contracts.Documents;

/// <summary>
/// Consumers should handle all three IDocumentOption results: found, not found, or synchronization
/// in progress.
/// </summary>
public interface IDocumentProvider
{
    /// <summary>
    /// Change sets keyed by document id; firstLoad signals completion of the initial load.
    /// </summary>
    IObservable<IChangeSet<IDocument, string>> ConnectSyncedDocuments(out IObservable<Unit> firstLoad);

    /// <summary>
    /// Tries to connect to a document.
    /// If downloadIfMissing is set to <code>true</code> the provider should start a download/synchronisation
    /// if the document isn't available.
    /// </summary>
    /// <param name="documentId">The id of the document which we want to connect to.</param>
    /// <param name="downloadIfMissing">Determent whether the provider should start a download if the document is missing.</param>
    /// <returns>An observable of the option to connect to the document.</returns>
    IObservable<IDocumentOption> ConnectToDocument(string documentId, bool downloadIfMissing = false);

    Task<IDocument> FindDocumentAsync(string documentId);
}
