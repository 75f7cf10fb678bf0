/*
 * Builds the reactive state behind a page that shows one document and its related task and
 * private-notes flags. Initialize sets DocumentId from navigation parameters, and the configured
 * info-field list comes from app setup; together they drive one published document stream. Every
 * exposed property is derived from that stream, or from the task stream built on it, and is
 * created before the published stream's Connect call at the end of the constructor. Until that
 * call, nothing flows through the shared stream.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Linq;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Documents;
using Renvinia.Quality2Go.Contracts.Login;
using Renvinia.Quality2Go.Contracts.Profile;
using Renvinia.Quality2Go.Modules.Profile;
using Prism.Navigation;
using ReactiveUI;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Documents.ViewModels
{
    public class DocumentPageViewModel : ViewModelBase, IInitialize
    {
        private readonly ObservableAsPropertyHelper<IDocument> _document;
        private readonly ObservableAsPropertyHelper<IReadOnlyCollection<KeyValuePair<string, string>>> _documentInfo;
        private readonly ObservableAsPropertyHelper<IReadOnlyCollection<string>> _documentInfoFields;
        private readonly ObservableAsPropertyHelper<bool> _hasTask;
        private readonly ObservableAsPropertyHelper<bool> _privateNotesExist;
        private readonly ObservableAsPropertyHelper<bool> _showFavoriteButton;
        private readonly ObservableAsPropertyHelper<bool> _showPrivateNotesButton;
        private readonly ObservableAsPropertyHelper<bool> _expandAll;
        private string _documentId;

        public DocumentPageViewModel(
            INavigationService navigationService,
            ILogger logger,
            IDocumentProvider documentProvider,
            ILocalizer localizer,
            IAppSetupAccessor appSetupAccessor,
            ILoginService loginService,
            IPrivateNotesManager privateNotesManager,
            ITasksManager tasksManager)
            : base(navigationService, logger)
        {
            if (documentProvider == null)
            {
                throw new ArgumentNullException(nameof(documentProvider));
            }

            if (localizer == null)
            {
                throw new ArgumentNullException(nameof(localizer));
            }

            if (appSetupAccessor == null)
            {
                throw new ArgumentNullException(nameof(appSetupAccessor));
            }

            if (loginService == null)
            {
                throw new ArgumentNullException(nameof(loginService));
            }

            if (privateNotesManager == null)
            {
                throw new ArgumentNullException(nameof(privateNotesManager));
            }

            if (tasksManager == null)
            {
                throw new ArgumentNullException(nameof(tasksManager));
            }

            // Opens another document page with the ID under the "DocumentId" key, which Initialize
            // reads. The navigation result goes to LogErrorsAndSilence with the logger and a
            // message naming the ID.
            NavigateToNewDocument = documentId =>
                NavigationService
                    .NavigateAsync(
                        "DocumentPage",
                        new NavigationParameters { { "DocumentId", documentId } })
                    .LogErrorsAndSilence(Logger, $"Error navigating to document with ID '{documentId}'.");

            LaunchInAppBrowser = url => NavigationService.NavigateAsync(
                    "InAppBrowserPage",
                    new NavigationParameters { { "Url", url } })
                .LogErrorsAndSilence(Logger, $"Error launching in app browser.");

            // The list of info-field names is read from the app setup property
            // "DocumentInformation". DocumentInfo is built from it, and the document stream waits
            // for it.
            _documentInfoFields =
                appSetupAccessor
                    .ConnectProperty<IReadOnlyCollection<string>>("DocumentInformation")
                    .ToPropertyWithDisposer(this, nameof(DocumentInfoFields));

            // No document is looked up until the field list is non-null. A blank or whitespace ID
            // maps to a null document. Otherwise the provider's result is mapped so that any
            // outcome other than DocumentFound also becomes null.
            var document = this
                .WhenAnyValue(
                    vm => vm.DocumentId,
                    vm => vm.DocumentInfoFields,
                    (documentId, documentInfoFields) => (documentId, documentInfoFields))
                .Where(vm => vm.documentInfoFields != null)
                .SelectAndSwitch(vm =>
                    string.IsNullOrWhiteSpace(vm.documentId)
                        ? Observable.Return<IDocument>(null)
                        : documentProvider.ConnectToDocument(vm.documentId).Select(option =>
                            (option as DocumentFound)?.Document))
                .Publish();

            // The task stream emits null when there is no document or the document has no Id, so
            // later checks treat these cases as "no task".
            var task = document.SelectAndSwitch(d =>
                d?.Id != null
                    ? tasksManager.ConnectTask(d.Id)
                    : Observable.Return<ITask>(null));

            _hasTask = task
                .Select(t => t != null)
                .ToPropertyWithDisposer(this, nameof(HasTask));

            // Null tasks are filtered out, so ExpandAll keeps its previous value for a document
            // without a task. It is true only when the task carries a non-empty ApproveCode.
            _expandAll = task
                .Where(t => t != null)
                .Select(t => !string.IsNullOrEmpty(t.ApproveCode))
                .ToPropertyWithDisposer(this, nameof(ExpandAll));

            // The favorite button is hidden only when a task exists and its type is not
            // SignForDocument.
            _showFavoriteButton =
                task
                    .Select(t => t == null || t.Type == TaskType.SignForDocument)
                    .ToPropertyWithDisposer(this, nameof(ShowFavoriteButton));

            // Rows are built from the current DocumentInfoFields value. They are materialised into
            // an immutable list so the lazy iterator is not re-run by the view.
            _documentInfo = document
                .Select(d => (IReadOnlyCollection<KeyValuePair<string, string>>)GetDocumentInfo(localizer, d, DocumentInfoFields).ToImmutableList())
                .ToPropertyWithDisposer(this, nameof(DocumentInfo));

            // OfType drops nulls, so Document keeps the last document found when the ID is cleared
            // or a lookup fails. DocumentInfo, by contrast, becomes empty in those cases.
            _document = document.OfType<IDocument>().ToPropertyWithDisposer(this, nameof(Document));

            // Shown only when all four conditions are true: no task or a SignForDocument task,
            // private notes enabled in setup, login status Verified, and at least one section.
            // CombineLatest emits nothing until each source has produced a value. The setup flag
            // is read once asynchronously, and change notifications are followed only after that
            // read completes.
            _showPrivateNotesButton = new[]
                {
                    task.Select(t => t == null || t.Type == TaskType.SignForDocument),
                    Observable.Concat(
                        Observable.FromAsync(() => appSetupAccessor.UsePrivateNotes),
                        appSetupAccessor
                            .ConnectPropertyChanged()
                            .Where(kvp => kvp.Key == nameof(IAppSetupAccessor.UsePrivateNotes))
                            .Select(kvp => (bool)kvp.Value)),
                    loginService.ConnectLoginStatus().Select(s => s == LoginStatus.Verified),
                    document.Select(d => d?.Sections).Select(sections => sections?.Count > 0)
                }
                .CombineLatest()
                .Select(v => v.All(c => c))
                .ToPropertyWithDisposer(this, nameof(ShowPrivateNotesButton));

            // The document Id is passed even when the document is null, so the notes manager may
            // receive a null Id.
            _privateNotesExist = document
                .SelectAndSwitch(d => privateNotesManager.ConnectPrivateNotes(d?.Id))
                .Select(notes => notes.HasAny)
                .ToPropertyWithDisposer(this, nameof(PrivateNotesExists));

            // Starts the shared document stream only after all derived properties above are
            // attached to it. The connection is disposed with the view model.
            document.Connect().DisposeWith(this);
        }

        public IDocument Document => _document.Value;

        public IReadOnlyCollection<KeyValuePair<string, string>> DocumentInfo => _documentInfo.Value;

        public IReadOnlyCollection<string> DocumentInfoFields => _documentInfoFields.Value;

        public bool HasTask => _hasTask.Value;

        public Action<string> LaunchInAppBrowser { get; }

        public Action<string> NavigateToNewDocument { get; }

        public bool PrivateNotesExists => _privateNotesExist.Value;

        public bool ShowFavoriteButton => _showFavoriteButton.Value;

        public bool ShowPrivateNotesButton => _showPrivateNotesButton.Value;

        public bool ExpandAll => _expandAll.Value;

        public string DocumentId
        {
            get => _documentId;
            set => this.RaiseAndSetIfChanged(ref _documentId, value);
        }

        /// <summary>
        /// Sources are checked in order: "xamlParam", then "DocumentId", then "documentId". The
        /// first one present wins. If none is present, DocumentId stays unchanged and no document
        /// is loaded.
        /// </summary>
        public void Initialize(INavigationParameters parameters)
        {
            if (parameters.TryGetValue<string>("xamlParam", out var value))
            {
                DocumentId = value;
                return;
            }

            if (parameters.TryGetValue("DocumentId", out value))
            {
                DocumentId = value;
                return;
            }

            if (parameters.TryGetValue("documentId", out value))
            {
                DocumentId = value;
            }
        }

        public void OnAppearing()
        {
        }

        /// <summary>
        /// Lazily yields localized label/value rows in the order of fields. It yields nothing for a
        /// null document. Field names are matched case-insensitively via ToLower, unknown names are
        /// skipped, and a repeated name produces a repeated row. For example, fields ["Author",
        /// "Foo", "author"] give two Author rows.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> GetDocumentInfo(
            ILocalizer localizer,
            IDocument document,
            IReadOnlyCollection<string> fields)
        {
            // Turns a localization key into its translated label and pairs it with the raw value.
            KeyValuePair<string, string> KeyValue(string localizationKey, string value) => new KeyValuePair<string, string>(localizer[localizationKey], value);

            if (document == null)
            {
                yield break;
            }

            foreach (var field in fields)
            {
                switch (field.ToLower())
                {
                    case "godkender1":
                    {
                        yield return KeyValue("DocumentInfoField_Approver1", document.Approver1);
                        break;
                    }
                    case "godkender2":
                    {
                        yield return KeyValue("DocumentInfoField_Approver2", document.Approver2);
                        break;
                    }
                    case "godkenderekstra":
                    {
                        yield return KeyValue("DocumentInfoField_ApproverExtra", document.ApproverExtra);
                        break;
                    }
                    case "author":
                    {
                        yield return KeyValue("DocumentInfoField_Author", document.Author);
                        break;
                    }
                    case "template":
                    {
                        yield return KeyValue("DocumentInfoField_DocumentType", document.DocumentType);
                        break;
                    }
                    case "revisionsdato":
                    {
                        // Dates use the short-date pattern "d" with Danish.Instance as the format
                        // provider, whatever the localizer's language.
                        yield return KeyValue("DocumentInfoField_RevisionDate", document.RevisionDate.ToString("d", Danish.Instance));
                        break;
                    }
                    case "revisionsendtil":
                    {
                        yield return KeyValue("DocumentInfoField_SendRevisionsTo", document.SendRevisionsTo);
                        break;
                    }
                    case "startdato":
                    {
                        // Formatted the same way as the revision date.
                        yield return KeyValue("DocumentInfoField_ValidFrom", document.ValidFrom.ToString("d", Danish.Instance));
                        break;
                    }
                    case "visforfatter":
                    {
                        yield return KeyValue("DocumentInfoField_ShowAuthor", document.ShowAuthor);
                        break;
                    }
                }
            }
        }
    }
}
