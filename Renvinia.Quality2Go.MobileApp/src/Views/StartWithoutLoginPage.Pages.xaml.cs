/*
 * Builds the controls of a three-step start flow in code and places them into the Page1, Page2 and
 * Page3 containers. Every control is bound by property name to StartWithoutLoginPageViewModel, so
 * selections, button labels, the busy state and navigation live in the view model and the page
 * keeps no state of its own. Step one picks a hospital, step two a department and, where shown, a
 * section, and step three offers one next command.
 */
using Renvinia.Quality2Go.Common.Coordinators;
using Renvinia.Quality2Go.MobileApp.ViewModels;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.MobileApp.Views
{
    public partial class StartWithoutLoginPage : CoordinatedContentPage<StartWithoutLoginPageViewModel>
    {
        public StartWithoutLoginPage()
        {
            // Must run first, because it loads the XAML and assigns the Page1, Page2 and Page3
            // containers used below.
            InitializeComponent();

            var droppyHospitals = new Picker();
            // A binding given no source resolves against the BindingContext the control inherits
            // once added to the page; nameof keeps each path in step with renamed view model
            // properties.
            droppyHospitals.SetBinding(Picker.ItemsSourceProperty, nameof(StartWithoutLoginPageViewModel.Hospitals));
            // TwoWay writes the user's choice back to SelectedHospital and still lets view model
            // changes move the picker.
            droppyHospitals.SetBinding(Picker.SelectedItemProperty, nameof(StartWithoutLoginPageViewModel.SelectedHospital), BindingMode.TwoWay);

            var page1Next = new Button();
            page1Next.SetBinding(Button.CommandProperty, nameof(StartWithoutLoginPageViewModel.Page1Next));
            page1Next.SetBinding(Button.TextProperty, nameof(StartWithoutLoginPageViewModel.Page1NextText));

            var busy = new ActivityIndicator();
            busy.SetBinding(ActivityIndicator.IsRunningProperty, nameof(StartWithoutLoginPageViewModel.IsLoading));

            var skip1 = new Button();
            skip1.SetBinding(Button.CommandProperty, nameof(StartWithoutLoginPageViewModel.Skip));

            var back = new Button();
            back.SetBinding(Button.CommandProperty, nameof(StartWithoutLoginPageViewModel.Back));

            // The order of Children sets the top-to-bottom order in the stack.
            Page1.Children.Add(new StackLayout
            {
                Children = { droppyHospitals, page1Next, busy, skip1, back }
            });

            var page2Title = new Label();
            page2Title.SetBinding(Label.TextProperty, nameof(StartWithoutLoginPageViewModel.Page2Title));

            var droppyDepartments = new Picker();
            droppyDepartments.SetBinding(Picker.ItemsSourceProperty, nameof(StartWithoutLoginPageViewModel.Departments));
            droppyDepartments.SetBinding(Picker.SelectedItemProperty, nameof(StartWithoutLoginPageViewModel.SelectedDepartment), BindingMode.TwoWay);

            var droppySections = new Picker();
            // The section picker appears only while ShowSections is true, but its selection stays
            // bound either way.
            droppySections.SetBinding(VisualElement.IsVisibleProperty, nameof(StartWithoutLoginPageViewModel.ShowSections));
            droppySections.SetBinding(Picker.ItemsSourceProperty, nameof(StartWithoutLoginPageViewModel.Sections));
            droppySections.SetBinding(Picker.SelectedItemProperty, nameof(StartWithoutLoginPageViewModel.SelectedSection), BindingMode.TwoWay);

            var page2Next = new Button();
            page2Next.SetBinding(Button.CommandProperty, nameof(StartWithoutLoginPageViewModel.Page2Next));
            page2Next.SetBinding(Button.TextProperty, nameof(StartWithoutLoginPageViewModel.Page2NextText));

            var page2Busy = new ActivityIndicator();
            // Binds the same IsLoading as step one, so both indicators run together.
            page2Busy.SetBinding(ActivityIndicator.IsRunningProperty, nameof(StartWithoutLoginPageViewModel.IsLoading));

            var skip2 = new Button();
            // Reuses the Skip and Back commands from step one.
            skip2.SetBinding(Button.CommandProperty, nameof(StartWithoutLoginPageViewModel.Skip));

            var page2Back = new Button();
            page2Back.SetBinding(Button.CommandProperty, nameof(StartWithoutLoginPageViewModel.Back));

            Page2.Children.Add(new StackLayout
            {
                Children = { page2Title, droppyDepartments, droppySections, page2Next, page2Busy, skip2, page2Back }
            });

            var page3Next = new Button();
            page3Next.SetBinding(Button.CommandProperty, nameof(StartWithoutLoginPageViewModel.Page3Next));

            Page3.Children.Add(new StackLayout
            {
                Children = { page3Next }
            });
        }
    }
}
