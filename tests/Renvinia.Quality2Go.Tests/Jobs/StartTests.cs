using Xunit;

namespace Renvinia.Quality2Go.Tests.Jobs
{
    public class StartTests
    {
        [Fact]
        public void FirstStartShowsTheLoginPageWhoseViewModelChecksEmptyFields()
        {
            using var backend = new Backend();
            // Tapping 4 with both fields empty shows the missing-credentials alert as its key.
            var output = new Phone(backend).Run("tap 4");

            Assert.StartsWith("==== LoginPage ====", output);
            Assert.Contains("LoginPage_Alert_MissingCredentials", Phone.ScreenAfter(output, "tap 4"));
        }
    }
}
