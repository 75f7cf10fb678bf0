/*
 * Registers CookieBasedLoginService as the single ILoginService and, on initialization, runs one
 * login so the status reflects the stored credentials from start-up. The returned task finishes
 * when that login completes.
 */
using System.Threading.Tasks;
using Renvinia.Quality2Go.Common.Helpers;
using Renvinia.Quality2Go.Contracts.Login;
using Prism.Ioc;
using Serilog;

namespace Renvinia.Quality2Go.Modules.Login
{
    public class LoginModule : ModuleBase
    {
        public LoginModule(ILogger logger) : base(logger)
        {
        }

        public override void RegisterTypes(IContainerRegistry containerRegistry) =>
            containerRegistry.RegisterSingleton<ILoginService, CookieBasedLoginService>();

        public override async Task OnInitializedAsync(IContainerProvider containerProvider) => await containerProvider.Resolve<ILoginService>().PerformLoginAsync().ConfigureAwait(false);
    }
}
