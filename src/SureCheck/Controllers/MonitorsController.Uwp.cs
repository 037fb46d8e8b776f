using Microsoft.AspNetCore.Mvc;
using Microsoft.Win32.TaskScheduler;
using System.Linq;
using WelroLia;

namespace SureCheck.Controllers
{
    /// <summary>
    /// Driven through WelroLia.MonitorsService, not routed: its name alone would make the default
    /// route serve its public methods.
    /// </summary>
    [NonController]
    public partial class MonitorsController
    {
        /// <summary>
        /// True when the named task exists in the packaged form, whose action runs cmd.
        /// </summary>
        private static bool TaskIsForUWP(string name)
        {
            var task = TaskScheduler.GetTask(name);
            return task != null && task.Definition.Actions.OfType<ExecAction>().Any(a => a.Path == "cmd");
        }
    }
}
