/*
 * Exposes five boolean filter preferences as typed extension methods on IScopedPreferences. Each
 * preference has a reader, a writer and a Connect method, and all three share one private key
 * constant so they address the same stored value. Readers pass a default constant, false for every
 * preference here, to GetBool. Writers call Set, and Connect methods call ConnectPreference<bool>.
 * The class holds no state of its own, so storage and change notification are left to the
 * preferences object.
 */
using System;
using System.Reactive.Linq;
using Renvinia.Quality2Go.Common.Helpers;

namespace Renvinia.Quality2Go.Modules.Documents.Helpers
{
    public static class SpecificPreferencesExtensions
    {
        /// <summary>
        /// This string ties the reader, writer and observable together, and after a rename these
        /// methods no longer read values saved under the old key.
        /// </summary>
        private const string EnableFilteringKey = "EnableFiltering";
        /// <summary>
        /// This is the fallback handed to GetBool, so the reader yields false unless the store
        /// supplies another value.
        /// </summary>
        private const bool EnableFilteringDefault = false;
        private const string ShowFilterOnlyFavoritesKey = "ShowFilterOnlyFavorites";
        private const bool ShowFilterOnlyFavoritesDefault = false;
        private const string ShowFilterValidForOrganizationKey = "ShowFilterValidForOrganization";
        private const bool ShowFilterValidForOrganizationDefault = false;
        private const string ShowFilterPublishedByOrganizationKey = "ShowFilterPublishedByOrganization";
        private const bool ShowFilterPublishedByOrganizationDefault = false;
        private const string ShowFilterDocumentTypeKey = "ShowFilterDocumentType";
        private const bool ShowFilterDocumentTypeDefault = false;

        /// <summary>
        /// Reads only the master switch, because the Show* preferences below are stored under their
        /// own keys and are not combined with it here.
        /// </summary>
        public static bool EnableFiltering(this IScopedPreferences preferences)
        {
            // Extension methods can be called on a null receiver, so this check raises
            // ArgumentNullException instead of failing inside the store call.
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));
            return preferences.GetBool(EnableFilteringKey, EnableFilteringDefault);
        }

        /// <summary>
        /// Stores newValue under EnableFilteringKey, the key the reader and ConnectEnableFiltering
        /// also use.
        /// </summary>
        public static void EnableFiltering(this IScopedPreferences preferences, bool newValue)
        {
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));
            preferences.Set(EnableFilteringKey, newValue);
        }

        /// <summary>
        /// Returns whatever ConnectPreference&lt;bool&gt; yields for the shared key, and what it
        /// emits and when is decided by the preferences implementation.
        /// </summary>
        public static IObservable<bool> ConnectEnableFiltering(this IScopedPreferences preferences)
        {
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));
            return preferences.ConnectPreference<bool>(EnableFilteringKey);
        }

        /// <summary>
        /// Follows the EnableFiltering reader pattern, keyed by ShowFilterOnlyFavoritesKey with a
        /// false fallback.
        /// </summary>
        public static bool ShowFilterOnlyFavorites(this IScopedPreferences preferences)
        {
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));
            return preferences.GetBool(ShowFilterOnlyFavoritesKey, ShowFilterOnlyFavoritesDefault);
        }

        public static void ShowFilterOnlyFavorites(this IScopedPreferences preferences, bool newValue)
        {
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));
            preferences.Set(ShowFilterOnlyFavoritesKey, newValue);
        }

        /// <summary>
        /// The type argument must stay bool to match the values written by the setter above.
        /// </summary>
        public static IObservable<bool> ConnectShowFilterOnlyFavorites(this IScopedPreferences preferences)
        {
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));
            return preferences.ConnectPreference<bool>(ShowFilterOnlyFavoritesKey);
        }

        public static bool ShowFilterValidForOrganization(this IScopedPreferences preferences)
        {
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));
            return preferences.GetBool(ShowFilterValidForOrganizationKey, ShowFilterValidForOrganizationDefault);
        }

        public static void ShowFilterValidForOrganization(this IScopedPreferences preferences, bool newValue)
        {
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));
            preferences.Set(ShowFilterValidForOrganizationKey, newValue);
        }

        /// <summary>
        /// Like every Connect method here, this passes no default, unlike the reader, so any
        /// fallback for a missing value is left to ConnectPreference.
        /// </summary>
        public static IObservable<bool> ConnectShowFilterValidForOrganization(this IScopedPreferences preferences)
        {
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));
            return preferences.ConnectPreference<bool>(ShowFilterValidForOrganizationKey);
        }

        public static bool ShowFilterPublishedByOrganization(this IScopedPreferences preferences)
        {
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));
            return preferences.GetBool(ShowFilterPublishedByOrganizationKey, ShowFilterPublishedByOrganizationDefault);
        }

        public static void ShowFilterPublishedByOrganization(this IScopedPreferences preferences, bool newValue)
        {
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));
            preferences.Set(ShowFilterPublishedByOrganizationKey, newValue);
        }

        public static IObservable<bool> ConnectShowFilterPublishedByOrganization(this IScopedPreferences preferences)
        {
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));
            return preferences.ConnectPreference<bool>(ShowFilterPublishedByOrganizationKey);
        }

        /// <summary>
        /// Adding a sixth preference means a new key and default constant plus a matching reader,
        /// writer and Connect method in this same shape.
        /// </summary>
        public static bool ShowFilterDocumentType(this IScopedPreferences preferences)
        {
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));
            return preferences.GetBool(ShowFilterDocumentTypeKey, ShowFilterDocumentTypeDefault);
        }

        public static void ShowFilterDocumentType(this IScopedPreferences preferences, bool newValue)
        {
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));
            preferences.Set(ShowFilterDocumentTypeKey, newValue);
        }

        /// <summary>
        /// This is the last Connect method, keyed by ShowFilterDocumentTypeKey, and it has the same
        /// null check as the rest, so a null receiver fails before the store is touched.
        /// </summary>
        public static IObservable<bool> ConnectShowFilterDocumentType(this IScopedPreferences preferences)
        {
            if (preferences == null)
                throw new ArgumentNullException(nameof(preferences));
            return preferences.ConnectPreference<bool>(ShowFilterDocumentTypeKey);
        }
    }
}
