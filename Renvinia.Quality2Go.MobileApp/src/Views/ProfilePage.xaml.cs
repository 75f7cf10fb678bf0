/*
 * Spins the profile page's syncing image while the view model reports a sync. Each non-None status
 * change starts a repeating one-second rotation animation, unless one is already running under the
 * shared key. The handler then updates two captured locals that the animation reads on every tick:
 * the speed factor and whether to keep repeating. After Stopped, the animation keeps turning until
 * the image is back within a degree of upright.
 */
using System;
using System.Reactive.Linq;
using Renvinia.Quality2Go.Common.Coordinators;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.TransitionAnimations;
using Renvinia.Quality2Go.MobileApp.ViewModels;
using Xamarin.Forms;
using static ReactiveUI.WhenAnyMixin;

namespace Renvinia.Quality2Go.MobileApp.Views
{
    public partial class ProfilePage : CoordinatedContentPage<ProfilePageViewModel>
    {
        /// <summary>
        /// The same key is used by the running check and by Commit, so one spin runs at a time.
        /// </summary>
        private const string IsSyncingAnimationKey = "IsSyncing";

        public ProfilePage()
        {
            InitializeComponent();

            bool repeatAnimation = false;
            double rotationSpeed = 0.5;

            ViewModel.WhenAnyValue(vm => vm.IsSyncing)
                .Where(v => v != ProfilePageViewModel.SyncingStatus.None)
                .Subscribe((status) =>
                {
                    // This runs before the switch, so a Stopped status with no spin running starts
                    // one and then clears repeatAnimation.
                    RunAnimationIfNeeded();
                    switch (status)
                    {
                        case ProfilePageViewModel.SyncingStatus.Starting:
                            rotationSpeed = 0.5;
                            break;
                        case ProfilePageViewModel.SyncingStatus.Running:
                            rotationSpeed = 1;
                            break;
                        case ProfilePageViewModel.SyncingStatus.Stopped:
                            repeatAnimation = false;
                            break;
                    }
                })
                .DisposeWith(ViewModel);

            void RunAnimationIfNeeded()
            {
                if (SyncingImage.AnimationIsRunning(IsSyncingAnimationKey))
                {
                    return;
                }

                repeatAnimation = true;
                var startingRotation = SyncingImage.Rotation;
                new Xamarin.Forms.Animation(v =>
                    {
                        // Once repeating ends, the image moves only while it is more than one
                        // degree off a multiple of 360.
                        if (repeatAnimation || Math.Abs(SyncingImage.Rotation % 360) > 1)
                        {
                            // For example, with start 0 and v 0.5, speed 0.5 gives 90 degrees and
                            // speed 1 gives 180.
                            SyncingImage.Rotation = (startingRotation + (v * rotationSpeed * 360)) % 360d;
                        }
                    })
                    .Commit(SyncingImage, IsSyncingAnimationKey, length: 1000, easing: null, finished: (v, _) => SyncingImage.Rotation = v % 360d, repeat: () => repeatAnimation || Math.Abs(SyncingImage.Rotation % 360) > 1);
            }
        }
    }
}
