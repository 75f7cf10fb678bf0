/*
 * Exposes a bindable DocumentId on this Xamarin.Forms view and forwards each value to the view
 * model's DocumentId, so a parent can set the document through XAML binding. The constructor loads
 * the compiled XAML, then subscribes.
 */
using System;
using System.Reactive.Linq;
using Renvinia.Quality2Go.Common.Controls;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;
using ReactiveUI;
using ReactiveUI.XamForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.Modules.Documents.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TaskApprovalOptionView : ContentViewWithViewModel<TaskApprovalOptionViewModel>
    {
        public static readonly BindableProperty DocumentIdProperty =
            BindableProperty.Create(
                nameof(DocumentId),
                typeof(string),
                typeof(DocumentViewer),
                null,
                BindingMode.OneWay,
                null);
        
        public string DocumentId
        {
            get => (string) GetValue(DocumentIdProperty);
            set => SetValue(DocumentIdProperty, value);
        }

        public TaskApprovalOptionView()
        {
            InitializeComponent();

            // WhenAnyValue emits the current value on subscription and then every change, so the
            // view model also receives the initial null default.
            this.WhenAnyValue(v => v.DocumentId)
                .Subscribe(documentId => ViewModel.DocumentId = documentId);
        }
    }
}
