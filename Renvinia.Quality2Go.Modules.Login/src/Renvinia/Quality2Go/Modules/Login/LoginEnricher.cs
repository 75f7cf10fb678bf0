/*
 * Adds a Login property holding the current status and user name to each Serilog event. Both
 * values come from static properties that CookieBasedLoginService updates on every status change.
 * While the status is null, nothing is added.
 */
using Renvinia.Quality2Go.Contracts.Login;
using Serilog.Core;
using Serilog.Events;

namespace Renvinia.Quality2Go.Modules.Login
{
    public class LoginEnricher : ILogEventEnricher
    {
        public static LoginStatus? LoginStatus { get; set; }
        public static string UserName { get; set; }

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            if (LoginStatus is { } loginStatus)
            {
                var value = new
                {
                    Status = loginStatus,
                    UserName
                };

                logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty("Login", value, true));
            }
        }
    }
}
