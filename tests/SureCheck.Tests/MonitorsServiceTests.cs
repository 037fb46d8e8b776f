/*
 * Exercises MonitorsService against the WelroLia task scheduler. It checks registering the fixed
 * set of monitor tasks, pruning stray and surplus HPDIAGS- tasks, and switching actions between
 * plain and packaged form depending on an AppxManifest.xml beside the binaries. It also checks
 * toggling the weekly checks and detecting a running UI process. xUnit builds a new instance per
 * test, so the constructor's cleanup gives each test an empty scheduler.
 */
using Microsoft.Win32.TaskScheduler;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using WelroLia;
using Xunit;
using TaskScheduler = WelroLia.TaskScheduler;

namespace SureCheck.Tests
{
    public class MonitorsServiceTests
    {
        /// <summary>
        /// The twelve task names CreateTasks must leave behind; tests compare them sorted against
        /// TaskNames, so any extra or missing task fails the check.
        /// </summary>
        private static readonly string[] names =
        {
            "SmartCheckTest", "Uninstall-SmartCheckTest", "BatteryStatusTest", "Uninstall-BatteryStatusTest",
            "BatteryStatusError", "BHM1", "BHM2", "ABO", "BCF", "SmartCheckError", "LaunchUI", "ShowUI"
        };

        private readonly MonitorsService service = new MonitorsService();

        /// <summary>
        /// Tasks persist in the scheduler between tests, so without this cleanup one test's
        /// HPDIAGS- or stray tasks would change another test's expected name list.
        /// </summary>
        public MonitorsServiceTests()
        {
            foreach (var task in TaskScheduler.GetTasks(""))
            {
                TaskScheduler.DeleteTask(task.Name);
            }
        }

        /// <summary>
        /// Sorted with the same default comparer as names.OrderBy, so the two sequences line up
        /// element by element.
        /// </summary>
        private static string[] TaskNames() => TaskScheduler.GetTasks("").Select(t => t.Name).OrderBy(n => n).ToArray();

        private static void AddTask(string name)
        {
            // A placeholder running "true" with no triggers, enough to show up in GetTasks so
            // CreateTasks has to decide whether to keep or delete it.
            TaskScheduler.CreateTask(name, name, new[] { new ExecAction("true", null, null) }, new Trigger[0], true, null);
        }

        /// <summary>
        /// A task counts as packaged when its only ExecAction launches cmd; Single throws if there
        /// are zero or several ExecActions, which also fails the test.
        /// </summary>
        private static bool Packaged(string name) => TaskScheduler.GetTask(name).Definition.Actions.OfType<ExecAction>().Single().Path == "cmd";

        [Fact]
        public void CreateTasksRegistersTheTwelveTasksAndDeletesStrayOnes()
        {
            service.CreateTasks();
            Assert.Equal(names.OrderBy(n => n), TaskNames());
            // With no manifest present, a fresh run must produce only unpackaged actions.
            Assert.DoesNotContain(names, Packaged);

            AddTask("Stray");
            // The second run is not additive: the unknown Stray task is deleted and the twelve are
            // not duplicated.
            service.CreateTasks();
            Assert.Equal(names.OrderBy(n => n), TaskNames());
        }

        [Fact]
        public void EnableTasksTogglesTheWeeklyChecks()
        {
            service.CreateTasks();

            service.EnableTasks(false);
            Assert.False(service.TasksAreEnabled());
            // Disabling the weekly checks leaves LaunchUI enabled, so TasksAreEnabled reflects
            // only part of the twelve.
            Assert.True(TaskScheduler.GetTask("LaunchUI").Enabled);

            service.EnableTasks(true);
            Assert.True(service.TasksAreEnabled());
        }

        [Fact]
        public void CreateTasksRebuildsTasksOfTheOtherPackagingForm()
        {
            var manifest = Path.Combine(AppContext.BaseDirectory, "AppxManifest.xml");
            service.CreateTasks();
            AddTask("HPDIAGS-A");
            try
            {
                File.WriteAllText(manifest, "<Package />");
                service.CreateTasks();
                // With the manifest present every monitor task is rebuilt packaged; Uninstall-
                // tasks are excepted and may take either form.
                Assert.All(names, name => Assert.True(Packaged(name) || name.StartsWith("Uninstall-")));
                // HPDIAGS-A is not one of the twelve, yet the repackaging run keeps it.
                Assert.Contains("HPDIAGS-A", TaskNames());
            }
            finally
            {
                // Deleting the manifest in finally keeps later tests, which share the base
                // directory, on the unpackaged path.
                File.Delete(manifest);
            }

            service.CreateTasks();
            // Without the manifest the next run converts the tasks back.
            Assert.DoesNotContain(names, Packaged);
        }

        [Fact]
        public void CreateTasksKeepsOneHpDiagsTaskAndDropsThemAllWhenHpsaIsInstalled()
        {
            foreach (var name in new[] { "HPDIAGS-A", "Uninstall-HPDIAGS-A", "HPDIAGS-B", "Uninstall-HPDIAGS-X" })
            {
                AddTask(name);
            }
            service.CreateTasks();
            // Of two HPDIAGS- tasks and two uninstall companions, only HPDIAGS-A and its matching
            // Uninstall-HPDIAGS-A remain; HPDIAGS-B and the unmatched Uninstall-HPDIAGS-X are
            // deleted.
            Assert.Equal(new[] { "HPDIAGS-A", "Uninstall-HPDIAGS-A" }, TaskNames().Where(n => n.Contains("HPDIAGS-")));

            var programFiles = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(programFiles, "HP", "HP Support Assistant"));
            // Pointing ProgramFiles at a temp folder holding HP\HP Support Assistant makes the
            // service drop every HPDIAGS- task, leaving exactly the twelve.
            Environment.SetEnvironmentVariable("ProgramFiles", programFiles);
            try
            {
                service.CreateTasks();
                Assert.Equal(names.OrderBy(n => n), TaskNames());
            }
            finally
            {
                // Removes the override from this process's environment so later tests do not see
                // the temp folder.
                Environment.SetEnvironmentVariable("ProgramFiles", null);
                Directory.Delete(programFiles, true);
            }
        }

        [Fact]
        public void UIisRunningWhileACopyOfTheProgramRuns()
        {
            // A copy of the program (its apphost) started as the LaunchUI task starts it,
            // "<path> -LaunchUI", under the path and name of the process running these tests.
            var current = Process.GetCurrentProcess();
            var folder = Directory.CreateTempSubdirectory().FullName;
            var copy = Path.Combine(folder, current.ProcessName);
            File.CreateSymbolicLink(copy, Path.Combine(AppContext.BaseDirectory, "SureCheck"));
            // The two trailing arguments become $0 and $1; exec -a replaces the shell with the
            // copy and sets its argv[0] to the test host's path. Port 0 lets the server bind any
            // free port.
            var start = new ProcessStartInfo("bash", new[] { "-c", "exec -a \"$0\" \"$1\" -LaunchUI", current.MainModule.FileName, copy })
            {
                RedirectStandardOutput = true,
                Environment = { ["ASPNETCORE_URLS"] = "http://127.0.0.1:0" }
            };

            using (var ui = Process.Start(start))
            {
                try
                {
                    // Polls UIisRunning for up to 10000 ms, since the copy needs time to start.
                    Assert.True(SpinWait.SpinUntil(MonitorsService.UIisRunning, 10000));
                }
                finally
                {
                    // Killing and waiting here ensures the copy is gone before UIisRunning is
                    // checked again after the block.
                    ui.Kill();
                    ui.WaitForExit();
                    Directory.Delete(folder, true);
                }
            }
            Assert.False(MonitorsService.UIisRunning());
        }
    }
}
