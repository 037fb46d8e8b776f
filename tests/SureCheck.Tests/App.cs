using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Net;
using Xunit;

// The task and event stores are one per process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SureCheck.Tests
{
    /// <summary>
    /// The real program in memory. Its requests carry no address, so they are given the loopback
    /// address unless a test sets another.
    /// </summary>
    public class App : WebApplicationFactory<Program>
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.ConfigureServices(services => services.AddSingleton<IStartupFilter, LocalCaller>());
        }

        private class LocalCaller : IStartupFilter
        {
            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
            {
                return app =>
                {
                    app.Use((context, nextMiddleware) =>
                    {
                        context.Connection.RemoteIpAddress ??= IPAddress.Loopback;
                        return nextMiddleware(context);
                    });
                    next(app);
                };
            }
        }
    }
}
