/*
 * Pins two subtitles to the top of the scroll view while scrolling, with the sign subtitle pushing
 * the approval one up once they meet; both scroll view property events rerun one recalculation
 * that sets only TranslationY.
 */
using System.ComponentModel;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Modules.Documents.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Renvinia.Quality2Go.Modules.Documents.Views
{
    // Compiled, as the handlers below need the named elements set before ScrollView.Content is.
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TasksPage : PageBase<TasksPageViewModel>
    {
        public TasksPage()
        {
            InitializeComponent();
        }

        private void ScrollView_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateSubtitlePositions();
        }
        
        private void scrollView_OnPropertyChanging(object sender, Xamarin.Forms.PropertyChangingEventArgs e)
        {
            UpdateSubtitlePositions();
        }
        
        private void UpdateSubtitlePositions()
        {
            var approvalBounds = SubtitleApproval.GetParentBounds(ScrollView);
            var signBounds = SubtitleSign.GetParentBounds(ScrollView);
            
            var approvalHeaderYPos = approvalBounds.Y + 1;
            var signHeaderYPos = signBounds.Y + 1;
            
            // Sticks once ScrollY passes the sign header's Y plus one; before that the translation
            // stays at zero.
            SubtitleSign.TranslationY = System.Math.Max(0, ScrollView.ScrollY - signHeaderYPos);
            // The inner Max is how far ScrollY has gone past the point where approval's bottom
            // would touch the sign header; e.g. approval Y 0, sign Y 500, height 40 and ScrollY
            // 480 give 479 - 19 = 460.
            SubtitleApproval.TranslationY =  
                System.Math.Max(
                    0, 
                    ScrollView.ScrollY - approvalHeaderYPos - System.Math.Max(
                        0, 
                        ScrollView.ScrollY - (signHeaderYPos - SubtitleApproval.Height)
                    )
                );
        }
    }
}
