/*
 * The start: an invalid dorlabex://ocf link prints the usage and exits with 1; otherwise the
 * monitoring tasks are registered and the web service starts.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using System;
using System.IO;
using System.Linq;
using WelroLia;

if (args.Any(a => a.StartsWith("dorlabex://ocf", StringComparison.OrdinalIgnoreCase)) && !OcfCommandLine.Valid)
{
    foreach (var line in OcfCommandLine.GetUsageData())
    {
        Console.WriteLine(line);
    }
    return 1;
}

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
builder.Services.AddSingleton<IFileProvider>(new PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, "wwwroot")));

var app = builder.Build();
app.MapControllers();
app.MapDefaultControllerRoute();

new MonitorsService().CreateTasks();
app.Run();
return 0;
