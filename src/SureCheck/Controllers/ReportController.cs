/*
 * Declares the report API controller, routed at api/report, which holds the shared
 * ReportGenerator.Singleton instance and the hour limits for report requests.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SureCheck.Models;
using WelroLia;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.SpaServices.AngularCli;
using System.Security.Cryptography;

namespace SureCheck.Controllers
{
    [Route("api/[controller]")]
    public partial class ReportController : Controller
    {
        #region Constants

        readonly ReportGenerator ReportGenerator = ReportGenerator.Singleton;

        public ReportController()
        {
        }

        public static class Constants
        {
            /// <summary>
            /// MinHours and MaxHours bound an hour count from zero up to one week.
            /// </summary>
            public const int MinHours = 0;
            public const int MaxHours = 168;  // 24 * 7 days
        }

        #endregion
    }
}
