namespace Renvinia.Quality2Go.Contracts.Login
{
    public enum LoginStatus
    {
        /// <summary>No credential stored (never logged in or logged out).</summary>
        None,
        /// <summary>A login request is in flight.</summary>
        Processing,
        /// <summary>The server issued a session cookie: logged in.</summary>
        Verified,
        /// <summary>The server answered with success but issued no session cookie.</summary>
        Unverified,
        /// <summary>The server rejected the stored credential.</summary>
        Invalid
    }
}
