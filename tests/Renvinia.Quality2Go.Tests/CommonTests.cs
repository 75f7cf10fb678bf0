/*
 * Unit tests for shared helpers: value converters, JSON number parsing, sync-reason filtering,
 * organisational levels, preference fallback, localizer source order and shared async invocations.
 * Each fact builds its subject directly and checks results by assertion. The localizer fact is the
 * exception: it assembles a DryIoc container from a culture manager, an extra localization source
 * and the documents module's registrations before it resolves the localizer. The private classes
 * at the end supply a fixed culture, a single synced text and a set of affiliations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Prism.DryIoc;
using Prism.Ioc;
using Renvinia.Quality2Go.Common;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Common.Localization;
using Renvinia.Quality2Go.MobileApp.Helpers;
using Renvinia.Quality2Go.Modules.Documents;
using Renvinia.Quality2Go.Contracts.Common;
using Renvinia.Quality2Go.Contracts.Profile;
using Xunit;

namespace Renvinia.Quality2Go.Tests
{
    public class CommonTests
    {
        [Fact]
        public void ValueConverterConvertsOnlyTheDirectionsItWasGiven()
        {
            // Only the int-to-string direction is given, so the other direction has no function
            // behind it.
            var converter = ValueConverters.Create<int, string>(args => $"#{args.Value}");

            Assert.Equal("#5", converter.Convert(5, typeof(string), null, CultureInfo.InvariantCulture));
            // The target type int does not match the converter's string output, so Convert gives
            // null rather than a string.
            Assert.Null(converter.Convert(5, typeof(int), null, CultureInfo.InvariantCulture));
            // No back function was given, so ConvertBack gives the int default, 0, instead of
            // parsing "#5".
            Assert.Equal(0, converter.ConvertBack("#5", typeof(int), null, CultureInfo.InvariantCulture));
        }

        [Fact]
        public void JsonParsesNumbersTheDanishWay()
        {
            // The comma is read as the decimal separator, so "1,5" becomes 1.5 rather than failing
            // or giving 15.
            Assert.Equal(1.5, Json.Deserialize<double>("\"1,5\""));
        }

        [Fact]
        public void SyncReasonFilterKeepsReasonsIncludedAndNotExcluded()
        {
            // Filter(included, excluded): Login|Periodic passes because Login is included and not
            // excluded, even though Periodic is excluded.
            Assert.True((SyncReason.Login | SyncReason.Periodic).Filter(SyncReason.All, SyncReason.Periodic));
            Assert.False(SyncReason.Periodic.Filter(SyncReason.All, SyncReason.Periodic));
            // Manual is masked out of the included set, so it fails even with nothing excluded.
            Assert.False(SyncReason.Manual.Filter(SyncReason.NonDataRelated & ~SyncReason.Manual, SyncReason.None));
        }

        [Fact]
        public void LastLevelsStartWithThePrimaryAndSkipBlankSecondaries()
        {
            var affiliations = new Affiliations(
                new OrganizationRef("H1", "D1"),
                new OrganizationRef("H2", "D2"),
                new OrganizationRef("H3", " "));

            // The primary's last level comes first; H3's last level is only a space and is left
            // out, so two of the three remain.
            Assert.Equal(new[] { "D1", "D2" }, affiliations.GetLastLevels());
        }

        [Fact]
        public void ShowDebugMenuFollowsTheStoredSettingOverTheAppConfig()
        {
            // A new random folder for each run means no stored setting from an earlier run is
            // seen.
            Environment.SetEnvironmentVariable("Q2G_DATA_DIR", Path.Combine(Path.GetTempPath(), "q2g-tests", Guid.NewGuid().ToString("N")));
            // Stored preferences are asked first and the app configuration answers when nothing is
            // stored.
            var preferences = new WithFallbackPreferences(new XamarinEssentialsPreferences(), AppConfigPreferences.Instance);
            var values = new List<bool>();

            // The subscription yields the current value at once (true), then false after storing.
            // Setting an unrelated key yields nothing, and Clear drops the stored value so the
            // configuration's true comes back.
            using (preferences.ConnectShowDebugMenu().Subscribe(values.Add))
            {
                preferences.ShowDebugMenu(false);
                preferences.Set("StartTab", "Favorites");
                preferences.Clear();
            }

            Assert.Equal(new[] { true, false, true }, values);
        }

        [Fact]
        public void LocalizerTakesTheFirstSourceThatKnowsTheKeyAndShowsUnknownKeys()
        {
            IContainerExtension registry = new DryIocContainerExtension(new DryIoc.Container());
            registry.RegisterInstance<ICultureInfoManager>(new English());
            registry.RegisterAdditionalInstance<ILocalizationSource>(new Synced());
            // The documents module's registrations supply the texts the Synced source does not
            // know, such as DocumentPage_DocumentNotFound.
            new DocumentsModule(Serilog.Core.Logger.None).RegisterTypes(registry);
            registry.RegisterSingleton<ILocalizer, Localizer>();
            var localizer = registry.Resolve<ILocalizer>();

            Assert.Equal("Synced text", localizer["DocumentPage_Publisher"]);
            Assert.Equal("The document was not found.", localizer["DocumentPage_DocumentNotFound"]);
            // A key no source knows comes back as the key itself.
            Assert.Equal("No_Such_Key", localizer["No_Such_Key"]);
        }

        [Fact]
        public async Task SharedInvocationsRunOnceWhileOneIsUnderWayAndAlsoWhenItEndsAtOnce()
        {
            Assert.Equal(5, await ThreadingHelper.ShareInvocations(() => Task.FromResult(5)).InvokeAsync());

            var calls = 0;
            var pending = new TaskCompletionSource<int>();
            var invoker = ThreadingHelper.ShareInvocations(() =>
            {
                calls++;
                return pending.Task;
            });
            // Both calls start while the first result is still pending, so they share one run of
            // the function.
            var first = invoker.InvokeAsync();
            var second = invoker.InvokeAsync();
            pending.SetResult(7);

            Assert.Equal(new[] { 7, 7 }, await Task.WhenAll(first, second));
            Assert.Equal(1, calls);
        }

        [Fact]
        public async Task PauseWaitsOutAFailingCallAndLetsTheNextCallRunOnceLifted()
        {
            var failing = new TaskCompletionSource<int>();
            var calls = 0;
            // The first run returns a task that fails later; every later run returns 8 at once.
            var invoker = ThreadingHelper.ShareInvocations(() => ++calls == 1 ? failing.Task : Task.FromResult(8));
            var first = invoker.InvokeAsync();
            // The pause is requested while the failing call is under way and completes only after
            // that call ends.
            var pause = invoker.PauseInvocationsAsync();
            failing.SetException(new InvalidOperationException());

            (await pause.WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
            await Assert.ThrowsAsync<InvalidOperationException>(() => first);
            // The failure is not handed on: a call after the pause runs the function again and
            // gets 8.
            Assert.Equal(8, await invoker.InvokeAsync().WaitAsync(TimeSpan.FromSeconds(5)));
        }

        private sealed class English : ICultureInfoManager
        {
            public CultureInfo GetCurrentCultureInfo() => CultureInfo.GetCultureInfo("en-GB");
        }

        private sealed class Synced : ILocalizationSource
        {
            public string GetString(string key, CultureInfo cultureInfo) => key == "DocumentPage_Publisher" ? "Synced text" : null;
        }

        private sealed class Affiliations : IOrganizationalAffiliations
        {
            public Affiliations(OrganizationRef primary, params OrganizationRef[] secondaries)
            {
                Primary = primary;
                Secondaries = secondaries;
            }

            public OrganizationRef Primary { get; }

            public System.Collections.Generic.IReadOnlyCollection<OrganizationRef> Secondaries { get; }
        }
    }
}
