using System;
using System.Collections.Generic;
using System.Linq;
using Renvinia.Quality2Go.Contracts.Profile;

namespace Renvinia.Quality2Go.Modules.Profile
{
    /// <summary>The server's favourites list: {error, message, data: [{doctype, doctypeid}]}.</summary>
    internal class FavoritesResponse
    {
        public int Error { get; set; }
        public string Message { get; set; }
        public List<Favorite> Data { get; set; }

        /// <summary>A non-zero error throws with the server's message, so the local list is not wiped.</summary>
        public IEnumerable<(FavoriteType Doctype, string Id)> GetFavorites() =>
            Error != 0
                ? throw new Exception(Message)
                : (Data ?? new List<Favorite>()).Select(f => (f.Doctype, f.DoctypeId)).ToList();

        public class Favorite
        {
            public FavoriteType Doctype { get; set; }
            public string DoctypeId { get; set; }
        }
    }
}
