/*
 * Describes a document beyond its IDocumentRef: approver and author names, type, revision and
 * validity dates, version and ordered sections. Only Status is settable, and the HTML content is
 * fetched asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Renvinia.Quality2Go.Contracts.Documents;

public interface IDocument : IDocumentRef
{
    string Approver1 { get; }
    string Approver2 { get; }
    string ApproverExtra { get; }
    string Author { get; }
    string DocumentType { get; }
    DateTime RevisionDate { get; }
    IReadOnlyList<ISection> Sections { get; }
    string SendRevisionsTo { get; }
    string ShowAuthor { get; }
    DateTime ValidFrom { get; }
    string Version { get; }

    string Status { get; set; }

    Task<string> GetHtmlContentAsync();
}
