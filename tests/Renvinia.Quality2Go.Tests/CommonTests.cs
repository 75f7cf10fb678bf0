using System.Globalization;
using Renvinia.Quality2Go.Common.Helpers;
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
            var converter = ValueConverters.Create<int, string>(args => $"#{args.Value}");

            Assert.Equal("#5", converter.Convert(5, typeof(string), null, CultureInfo.InvariantCulture));
            Assert.Null(converter.Convert(5, typeof(int), null, CultureInfo.InvariantCulture));
            Assert.Equal(0, converter.ConvertBack("#5", typeof(int), null, CultureInfo.InvariantCulture));
        }

        [Fact]
        public void JsonParsesNumbersTheDanishWay()
        {
            Assert.Equal(1.5, Json.Deserialize<double>("\"1,5\""));
        }

        [Fact]
        public void SyncReasonFilterKeepsReasonsIncludedAndNotExcluded()
        {
            Assert.True((SyncReason.Login | SyncReason.Periodic).Filter(SyncReason.All, SyncReason.Periodic));
            Assert.False(SyncReason.Periodic.Filter(SyncReason.All, SyncReason.Periodic));
            Assert.False(SyncReason.Manual.Filter(SyncReason.NonDataRelated & ~SyncReason.Manual, SyncReason.None));
        }

        [Fact]
        public void LastLevelsStartWithThePrimaryAndSkipBlankSecondaries()
        {
            var affiliations = new Affiliations(
                new OrganizationRef("H1", "D1"),
                new OrganizationRef("H2", "D2"),
                new OrganizationRef("H3", " "));

            Assert.Equal(new[] { "D1", "D2" }, affiliations.GetLastLevels());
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
