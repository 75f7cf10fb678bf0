// Stand-in for Plugin.StoreReview (not served by the package registry): there is no app store on
// this machine, so listings asked for are recorded in OpenedListings and printed as
// "[store] open listing <id>"; nothing is opened.
using System;
using System.Collections.Generic;

namespace Plugin.StoreReview
{
    public interface IStoreReview
    {
        void OpenStoreListing(string appId);
    }

    public static class CrossStoreReview
    {
        private static readonly Lazy<IStoreReview> _current = new Lazy<IStoreReview>(() => new StoreReviewImplementation());

        public static IStoreReview Current => _current.Value;
    }

    public class StoreReviewImplementation : IStoreReview
    {
        public static List<string> OpenedListings { get; } = new List<string>();

        public void OpenStoreListing(string appId)
        {
            lock (OpenedListings)
                OpenedListings.Add(appId);
            Console.WriteLine("[store] open listing " + appId);
        }
    }
}
