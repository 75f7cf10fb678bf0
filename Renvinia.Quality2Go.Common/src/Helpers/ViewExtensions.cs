using System;
using System.Diagnostics;
using System.Reactive;
using System.Threading.Tasks;

using Xamarin.Forms;

namespace Renvinia.Quality2Go.Common.Helpers
{
    public static class ViewExtensions
    {
        /// <summary>
        /// Animates the async.
        /// </summary>
        /// <returns>The async.</returns>
        /// <param name="animatable">Animatable.</param>
        /// <param name="animation">Animation.</param>
        /// <param name="rate">Rate.</param>
        /// <param name="length">Length.</param>
        /// <param name="easing">Easing.</param>
        /// <param name="repeat">Repeat.</param>
        public static Task AnimateAsync(this IAnimatable animatable, Animation animation, uint rate = 16, uint length = 250,
            Easing easing = null, Func<bool> repeat = null, string name = null)
        {
            if (animatable == null)
                throw new ArgumentNullException(nameof(animatable));

            var tcs = new TaskCompletionSource<Unit>();
            // A unique name is generated when none is given so that concurrent animations on the
            // same element do not cancel each other. The task completes on the finished callback,
            // including when the animation is aborted.
            animatable.Animate(name ?? $"{Guid.NewGuid():N}", animation, rate, length, easing, (a, b) => tcs.TrySetResult(Unit.Default), repeat);

            return tcs.Task;
        }

        public static Task AnimateAsync(this IAnimatable animatable, Action<double> callback, double start, double end,
            uint rate = 16, uint length = 250, Easing easing = null, Func<bool> repeat = null, string name = null)
        {
            if (animatable == null)
                throw new ArgumentNullException(nameof(animatable));

            var tcs = new TaskCompletionSource<Unit>();
            animatable.Animate(name ?? $"{Guid.NewGuid():N}", callback, start, end, rate, length, easing, (a, b) => tcs.TrySetResult(Unit.Default), repeat);

            return tcs.Task;
        }

        /// <summary>
        /// Sums offsets up the visual tree and stops once the parent just added is the one whose
        /// parent is targetParent; targetParent's own offset is excluded. A target that is not an
        /// ancestor gives the same result as GetScreenBounds.
        /// </summary>
        public static Rectangle GetParentBounds(this VisualElement view, VisualElement targetParent)
        {
            if (view == null)
                throw new ArgumentNullException(nameof(view));

            //obtain initial values
            double x = view.X;
            double y = view.Y;

            //bubble up and sum positions of parents up to the target parent
            var parentElement = view.Parent as VisualElement;
            while (parentElement != null && parentElement != targetParent)
            {
                x += parentElement.X;
                y += parentElement.Y;

                // if parent is a scrollview, take into account the scrolled amount
                if (parentElement is ScrollView asScrollContainer)
                {
                    // Scroll offsets are subtracted because content inside a ScrollView moves up
                    // or left as it scrolls. For example, a child at Y 300 scrolled by 100 sits at
                    // 200.
                    x -= asScrollContainer.ScrollX;
                    y -= asScrollContainer.ScrollY;
                }

                parentElement = parentElement.Parent as VisualElement;
                if (parentElement == targetParent)
                {
                    break;
                }
            }

            //return bounds
            return new Rectangle(x, y, view.Width, view.Height);
        }

        /// <summary>
        /// Computes the on screen bounds of a visual element
        /// </summary>
        /// <returns>The boundaries.</returns>
        /// <param name="view">View.</param> 
        public static Rectangle GetScreenBounds(this VisualElement view)
        {
            if (view == null)
                throw new ArgumentNullException(nameof(view));

            //obtain initial values
            double x = view.X;
            double y = view.Y;

            //bubble up and sum positions of parents
            for (var parentElement = view.Parent as VisualElement; parentElement != null; parentElement = parentElement.Parent as VisualElement)
            {
                x += parentElement.X;
                y += parentElement.Y;

                // if parent is a scrollview, take into account the scrolled amount
                if (parentElement is ScrollView asScrollContainer)
                {
                    x -= asScrollContainer.ScrollX;
                    y -= asScrollContainer.ScrollY;
                }
            }

            //return bounds
            return new Rectangle(x, y, view.Width, view.Height);
        }

        /// <summary>
        /// Computes the on screen coordinates of a visual element
        /// </summary>
        /// <returns>The coordinates.</returns>
        /// <param name="view">View.</param> 
        public static Point GetScreenCoordinates(this VisualElement view)
        {
            return view.GetScreenBounds().Location;
        }

        /// <summary>
        /// Polls rather than subscribes, because the animation API exposes only AnimationIsRunning.
        /// With the defaults it checks every 100 ms and gives up with a TimeoutException after 5
        /// minutes.
        /// </summary>
        public static async Task WhenAnimationsComplete(this IAnimatable animatable, string handle, TimeSpan? checkInterval = null, TimeSpan? timeout = null, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            var actualCheckInterval = checkInterval ?? TimeSpan.FromMilliseconds(100);
            var actualTimeout = timeout ?? TimeSpan.FromMinutes(5);

            var sw = Stopwatch.StartNew();

            while (animatable.AnimationIsRunning(handle))
            {
                if (sw.Elapsed > actualTimeout)
                    throw new TimeoutException();

                // ConfigureAwait(true) resumes on the UI context, which the next
                // AnimationIsRunning check may need.
                await Task.Delay(actualCheckInterval, cancellationToken).ConfigureAwait(true);
            }
        }
    }
}
