using Microsoft.AspNetCore.Http;
using System.Net;

namespace WelroLia
{
    /// <summary>
    /// The API serves this machine only.
    /// </summary>
    public static class HttpSecurity
    {
        /// <summary>True when the caller's connection comes from a loopback address.</summary>
        public static bool Authorized(HttpContext context)
        {
            var remote = context.Connection.RemoteIpAddress;
            return remote != null && IPAddress.IsLoopback(remote);
        }
    }
}
