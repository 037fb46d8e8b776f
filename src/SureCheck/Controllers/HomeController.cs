/*
 * Serves the single-page app's index.html to authorized callers, reading it through the injected
 * file provider and returning it as HTML.
 */
using WelroLia;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.FileProviders;
using System.IO;

namespace SureCheck.Controllers
{
    /// <summary>
    /// Caching is disabled, so every request goes through the authorization check instead of being
    /// served from a stored copy.
    /// </summary>
    [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
    public class HomeController : Controller
    {
        private readonly IFileProvider fileProvider;

        public HomeController(IFileProvider fileProvider)
        {
            this.fileProvider = fileProvider;
        }

        public IActionResult Index()
        {
            // Unauthorized callers get a 401 before the file is opened.
            if (!HttpSecurity.Authorized(HttpContext))
            {
                return Unauthorized();
            }

            // The reader disposes the file stream once the whole page has been read into memory.
            using (StreamReader sr = new StreamReader(fileProvider.GetFileInfo("/index.html").CreateReadStream()))
            {
                return Content(sr.ReadToEnd(), "text/html");
            }
        }
    }
}
