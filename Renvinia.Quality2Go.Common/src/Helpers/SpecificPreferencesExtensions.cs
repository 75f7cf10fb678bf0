/*
 * Named accessors for the "ShowDebugMenu" boolean preference, all using the same key. They offer a
 * stream of the value through ConnectPreference, a read through GetBool that falls back to false,
 * and a write through Set.
 */
using System;
using System.Reactive.Disposables;

namespace Renvinia.Quality2Go.Common.Helpers
{
    public static class SpecificPreferencesExtensions
    {
        public static IObservable<bool> ConnectShowDebugMenu(this IScopedPreferences preferences)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }
            // Passes default(bool), which is false, as the fallback, the same fallback the plain
            // getter uses.
            return preferences.ConnectPreference<bool>("ShowDebugMenu");
        }
        public static bool ShowDebugMenu(this IScopedPreferences preferences)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }
            return preferences.GetBool("ShowDebugMenu");
        }

        public static void ShowDebugMenu(this IScopedPreferences preferences, bool newValue)
        {
            if (preferences == null)
            {
                throw new ArgumentNullException(nameof(preferences));
            }
            preferences.Set("ShowDebugMenu", newValue);
        }
    }
}
