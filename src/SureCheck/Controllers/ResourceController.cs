/*
 * Serves an uncached JSON list of the entry names in the root of the injected file provider,
 * sorted with the default string comparer, to authorized callers only; anyone else gets 401.
 */
namespace SureCheck.Controllers
{
    using WelroLia;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.FileProviders;
    using System.Linq;

    [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
    [Route("api/[controller]")]
    public class ResourceController : Controller
    {
        private readonly IFileProvider fileProvider;

        public ResourceController(IFileProvider fileProvider)
        {
            this.fileProvider = fileProvider;
        }

        [HttpGet]
        public IActionResult Get()
        {
            if (!HttpSecurity.Authorized(this.HttpContext))
            {
                return this.Unauthorized();
            }

            // Only names are returned, never file contents, and an empty root yields an empty
            // array.
            return this.Ok(fileProvider.GetDirectoryContents("").Select(f => f.Name).OrderBy(s => s));
        }
    }

}
