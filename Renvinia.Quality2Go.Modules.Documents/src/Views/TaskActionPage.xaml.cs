/*
 * Shows a modal page whose view model, on task completion, fades out the input layout and springs
 * in the completion layout.
 */
namespace Renvinia.Quality2Go.Modules.Documents.Views
{
    using System.Threading.Tasks;
    using Renvinia.Quality2Go.Common.Coordinators;
    using FormsControls.Base;
    using Xamarin.Forms;

    public partial class TaskActionPage : CoordinatedContentPage<ViewModels.TaskActionPageViewModel>
    {
        public override IPageAnimation PageAnimation => Renvinia.Quality2Go.Common.PageAnimationDefaults.Modal;

        public TaskActionPage()
        {
            InitializeComponent();

            // The two-second delay is the longest part, so the task returned by WhenAll finishes
            // only after both animations have run.
            ViewModel.OnTaskCompleted = () => Task.WhenAll(
                LayoutInput.FadeTo(0, 250),
                LayoutCompleted.ScaleTo(1, 1000, Easing.SpringOut),
                Task.Delay(2000)
            );
        }
    }
}
