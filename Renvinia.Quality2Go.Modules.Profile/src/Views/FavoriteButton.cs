using System;
using Renvinia.Quality2Go.Contracts.Profile;
using Xamarin.Forms;

namespace Renvinia.Quality2Go.Modules.Profile.Views
{
    /// <summary>
    /// A star that shows whether the node is a favorite; a tap adds or removes it.
    /// </summary>
    public class FavoriteButton : Button
    {
        public static readonly BindableProperty NodeIdProperty =
            BindableProperty.Create(nameof(NodeId), typeof(string), typeof(FavoriteButton),
                propertyChanged: (bindable, _, newValue) => ((FavoriteButton)bindable).FollowFavorite((string)newValue));

        public static readonly BindableProperty IsFavoriteProperty =
            BindableProperty.Create(nameof(IsFavorite), typeof(bool), typeof(FavoriteButton), false,
                propertyChanged: (bindable, _, newValue) => ((FavoriteButton)bindable).Text = (bool)newValue ? "★" : "☆");

        /// <summary>
        /// Set by ProfileModule once the container is built; views made from XAML have no
        /// constructor injection.
        /// </summary>
        public static IProfileService ProfileService { get; set; }

        public FavoriteButton()
        {
            Text = "☆";
            Clicked += async (_, _) => await ProfileService.UpdateFavorite(FavoriteType, NodeId, !IsFavorite).ConfigureAwait(true);
        }

        private IDisposable _isFavorite;

        public FavoriteType FavoriteType { get; set; }

        public string NodeId
        {
            get => (string)GetValue(NodeIdProperty);
            set => SetValue(NodeIdProperty, value);
        }

        public bool IsFavorite
        {
            get => (bool)GetValue(IsFavoriteProperty);
            set => SetValue(IsFavoriteProperty, value);
        }

        /// <summary>
        /// Keeps the star in step with the favourites of the profile service, which change after a
        /// tap or a sync while the bound node stays the same.
        /// </summary>
        private void FollowFavorite(string id)
        {
            _isFavorite?.Dispose();
            _isFavorite = id == null
                ? null
                : ProfileService.ConnectIsFavorite(FavoriteType, id).Subscribe(isFavorite => Device.BeginInvokeOnMainThread(() => IsFavorite = isFavorite));
        }
    }
}
