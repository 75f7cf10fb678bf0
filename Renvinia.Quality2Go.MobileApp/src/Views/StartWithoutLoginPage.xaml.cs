/*
 * Slides three child views of the start page as the view model's CurrentPage changes, and lets the
 * view model handle the back button first. OnAppearing pairs each CurrentPage value with the one
 * before it and passes each pair to OnCurrentPageChanged. That method finds the views through
 * GetPage and animates them. The subscriptions last from OnAppearing until OnDisappearing.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Renvinia.Quality2Go.Common.Coordinators;
using Renvinia.Quality2Go.MobileApp.ViewModels;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace Renvinia.Quality2Go.MobileApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StartWithoutLoginPage : CoordinatedContentPage<StartWithoutLoginPageViewModel>
    {
        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        protected override void OnAppearing()
        {
            // Publish shares one WhenAnyValue subscription between both inputs of the Zip below,
            // and nothing flows until Connect is called.
            var currentPageChanges = this
                .WhenAnyValue(vm => vm.ViewModel.CurrentPage)
                .Publish();

            // Zip with Skip(1) pairs consecutive values, so 1, 2, 3 gives (1,2) and then (2,3).
            // The prepended pair treats page 1 as the start, so a starting value of 1 gives (1,1),
            // which animates nothing.
            currentPageChanges
                .Zip(currentPageChanges.Skip(1), (previousPage, currentPage) => (previousPage, currentPage))
                .Prepend((previousPage: 1, currentPage: ViewModel.CurrentPage))
                .Subscribe(p => OnCurrentPageChanged(p.previousPage, p.currentPage))
                .DisposeWith(_disposables);

            // Connect comes after Subscribe so that the first value reaches both Zip inputs.
            currentPageChanges.Connect().DisposeWith(_disposables);
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the press when the view model steps back itself.
            if (ViewModel.GoBack())
            {
                return true;
            }

            return base.OnBackButtonPressed();
        }

        protected override void OnDisappearing()
        {
            // Clear disposes both subscriptions but keeps the container usable for the next
            // OnAppearing.
            _disposables.Clear();
        }

        private View GetPage(int pageIndex)
            => pageIndex switch
            {
                1 => Page1,
                2 => Page2,
                3 => Page3,
                _ => (View)null
            };

        /// <summary>
        /// Page 3 moves vertically: it leaves downward by Height and enters to its origin. Pages 1
        /// and 2 slide horizontally, the old one by -Width going forward or by Width going back,
        /// and an index without a page does nothing.
        /// </summary>
        private async void OnCurrentPageChanged(int previousPageIndex, int currentPageIndex)
        {
            var previousPage = GetPage(previousPageIndex);
            if (previousPage is null) { return; }
            var currentPage = GetPage(currentPageIndex);
            if (currentPage is null) { return; }
            if (previousPageIndex == 3)
            {
                await previousPage.TranslateTo(
                    0,
                    Height,
                    easing: Easing.SinOut).ConfigureAwait(true);
            }
            else
            if (currentPageIndex == 3)
            {
                await currentPage.TranslateTo(
                    0,
                    0,
                    easing: Easing.SinOut).ConfigureAwait(true);
            }
            else if(previousPageIndex < currentPageIndex)
            {
                await Task.WhenAll(
                    previousPage.TranslateTo(
                        -Width,
                        0,
                        easing: Easing.SinOut),
                    currentPage.TranslateTo(
                        0,
                        0,
                        easing: Easing.SinOut)).ConfigureAwait(true);
            }   
            else if (previousPageIndex > currentPageIndex)
            {
                await Task.WhenAll(
                    previousPage.TranslateTo(
                        Width,
                        0,
                        easing: Easing.SinOut),
                    currentPage.TranslateTo(
                        0,
                        0,
                        easing: Easing.SinOut)).ConfigureAwait(true);
            }


        }
    }
}
