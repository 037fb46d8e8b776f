/*
 * Registers and maintains the scheduled tasks that run the weekly storage and battery checks, the
 * event-triggered follow-ups and the UI launcher, and inspects running processes to tell whether a
 * check or the UI is active. CreateTasks first prunes stale tasks through CleanupTasks, then gets
 * or creates each task by name, so repeated calls add nothing that already exists. Every task's
 * action depends on IsRunningAsUwp: packaged runs open an hpdiags: URI through cmd with a null
 * user, while desktop runs start the entry assembly with a dash argument as SYSTEM. Process
 * detection compares exact command lines read through WMI against the current executable's path.
 */
using WelroLia;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;

namespace SureCheck.Controllers
{
    public partial class MonitorsController
    {
        /// <summary>
        /// Cleanup must run before the get-or-create calls, because those calls return any existing
        /// task with a matching name without checking its action, so a task left over from the
        /// other packaging mode would otherwise be kept unchanged.
        /// </summary>
        public void CreateTasks()
        {
            CleanupTasks();

            var smartCheckTask = GetOrCreateSmartCheckTask();
            // Each weekly check gets a companion task named Uninstall- plus the check's name, e.g.
            // Uninstall-SmartCheckTest.
            GetOrCreateHpDiagsUninstallTask(smartCheckTask);

            var batteryStatusTask = GetOrCreateBatteryStatusTask();
            GetOrCreateHpDiagsUninstallTask(batteryStatusTask);

            GetOrCreateTaskOnEvent("BatteryStatusTest", EventLoggerInstanceId.BatteryStatusError, "BatteryStatusError", null);
            GetOrCreateTaskOnEvent("BatteryStatusTest", EventLoggerInstanceId.BHM1, "BHM1", null);
            GetOrCreateTaskOnEvent("BatteryStatusTest", EventLoggerInstanceId.BHM2, "BHM2", null);
            GetOrCreateTaskOnEvent("BatteryStatusTest", EventLoggerInstanceId.ABO, "ABO", null);
            GetOrCreateTaskOnEvent("BatteryStatusTest", EventLoggerInstanceId.BCF, "BCF", null);

            GetOrCreateTaskOnEvent("SmartCheckTest", EventLoggerInstanceId.SmartCheckError, "SmartCheckError", null);

            GetOrCreateTaskOnEvent("Notification", EventLoggerInstanceId.LaunchUI, "LaunchUI", null);
            // ShowUI passes an empty argument, so its task starts the program with no argument on
            // desktop, or with the bare hpdiags: URI when packaged.
            GetOrCreateTaskOnEvent("Notification", EventLoggerInstanceId.ShowUI, String.Empty, null);
        }

        /// <summary>
        /// Only the two weekly checks are toggled; the event-triggered tasks and the Uninstall-
        /// tasks keep their state. A task that cannot be found is skipped without error.
        /// </summary>
        public void EnableTasks(bool enabled)
        {
            ChangeMonitoringTask("SmartCheckTest", enabled);
            ChangeMonitoringTask("BatteryStatusTest", enabled);
        }

        /// <summary>
        /// Fetches the two weekly tasks, creating them and their Uninstall- companions first if
        /// they are absent, so calling this can register tasks. Returns true only when both tasks
        /// exist and both are enabled.
        /// </summary>
        public bool TasksAreEnabled()
        {
            var smartCheckTask = GetOrCreateSmartCheckTask();
            GetOrCreateHpDiagsUninstallTask(smartCheckTask);

            var batteryStatusTask = GetOrCreateBatteryStatusTask();
            GetOrCreateHpDiagsUninstallTask(batteryStatusTask);

            // A null task, definition or settings object counts as disabled instead of throwing.
            if (smartCheckTask?.Definition?.Settings == null || batteryStatusTask?.Definition?.Settings == null)
            {
                return false;
            }

            return smartCheckTask.Definition.Settings.Enabled && batteryStatusTask.Definition.Settings.Enabled;
        }

        /// <summary>
        /// Uses TaskService directly; FindTask with true searches all folders, so the first task
        /// with this name anywhere is changed. Both the registered task flag and the definition
        /// setting are set, and RegisterChanges persists the definition.
        /// </summary>
        private void ChangeMonitoringTask(string id, bool enabled)
        {
            using (var ts = new TaskService()) {
                var task = ts.FindTask(id, true);
                if (task == null)
                {
                    return;
                }

                task.Enabled = enabled;
                task.Definition.Settings.Enabled = enabled;

                task.RegisterChanges();
            }
        }

        /// <summary>
        /// Returns the existing SmartCheckTest task when one is found by name; otherwise registers
        /// a weekly Monday task whose action depends on the packaging mode.
        /// </summary>
        private Task GetOrCreateSmartCheckTask()
        {
            string id = "SmartCheckTest";
            var task = TaskScheduler.GetTask(id);
            if (task != null)
            {
                return task;
            }

            string programAbsoluteFilePath;
            string programArguments;
            string programRelatedPath;
            string userID;


            if (IsRunningAsUwp())
            {
                programAbsoluteFilePath = "cmd";
                programArguments = $"/c start hpdiags://{id}";
                programRelatedPath = null;
                userID = null;
            }
            else
            {
                programAbsoluteFilePath = Assembly.GetEntryAssembly().Location;
                programArguments = $"-{id}";
                programRelatedPath = Path.GetDirectoryName(programAbsoluteFilePath);
                userID = "SYSTEM";
            }

            ExecAction action = new ExecAction(
                programAbsoluteFilePath, programArguments, programRelatedPath
                );

            // Configure trigger to start the task on Mondays at 8 AM (weekly)
            DateTime now = DateTime.Now;
            // The boundary is today at 08:00 local time, and the trigger fires only on Mondays.
            // Creating the task on a Wednesday therefore gives a first run the following Monday at
            // 08:00.
            DateTime startBoundary = new DateTime(now.Year, now.Month, now.Day, 8, 0, 0);

            WeeklyTrigger weeklyTrigger = new WeeklyTrigger
            {
                StartBoundary = startBoundary,
                WeeksInterval = 1,
                DaysOfWeek = DaysOfTheWeek.Monday
            };

            task = TaskScheduler.CreateTask(
                id,
                id,
                new ExecAction[] { action },
                new Trigger[] { weeklyTrigger },
                true,
                userID
                );

            return task;
        }

        /// <summary>
        /// Built the same way as the SmartCheckTest task, differing only in the BatteryStatusTest
        /// id and the Tuesday trigger, so a change to one usually needs mirroring in the other.
        /// </summary>
        private Task GetOrCreateBatteryStatusTask()
        {
            string id = "BatteryStatusTest";
            var task = TaskScheduler.GetTask(id);
            if (task != null)
            {
                return task;
            }

            string programAbsoluteFilePath;
            string programArguments;
            string programRelatedPath;
            string userID;


            if (IsRunningAsUwp())
            {
                programAbsoluteFilePath = "cmd";
                programArguments = $"/c start hpdiags://{id}";
                programRelatedPath = null;
                userID = null;
            }
            else
            {
                programAbsoluteFilePath = Assembly.GetEntryAssembly().Location;
                programArguments = $"-{id}";
                programRelatedPath = Path.GetDirectoryName(programAbsoluteFilePath);
                userID = "SYSTEM";
            }

            ExecAction action = new ExecAction(
                programAbsoluteFilePath, programArguments, programRelatedPath
                );

            // Configure trigger to start the task on Tuesday at 8 AM (weekly)
            DateTime now = DateTime.Now;
            // The boundary is today at 08:00 local time with Tuesday as the only day, so creating
            // the task on a Tuesday after 08:00 gives a first run one week later.
            DateTime startBoundary = new DateTime(now.Year, now.Month, now.Day, 8, 0, 0);

            WeeklyTrigger weeklyTrigger = new WeeklyTrigger
            {
                StartBoundary = startBoundary,
                WeeksInterval = 1,
                DaysOfWeek = DaysOfTheWeek.Tuesday
            };

            task = TaskScheduler.CreateTask(
                id,
                id,
                new ExecAction[] { action },
                new Trigger[] { weeklyTrigger },
                true,
                userID
                );

            return task;
        }

        /// <summary>
        /// Builds a companion task, named Uninstall- plus the monitored task's name, that disables
        /// the monitored task through schtasks when a matching Task Scheduler event is logged. The
        /// argument must be non-null because its Name and Path are read.
        /// </summary>
        private Task GetOrCreateHpDiagsUninstallTask(Task task)
        {
            string id = "Uninstall-" + task.Name;
            var taskUninstall = TaskScheduler.GetTask(id);
            if (taskUninstall != null)
            {
                return taskUninstall;
            }

            // The XPath filter matches events with EventID 203 from the Task Scheduler provider
            // whose event data equals the monitored task's full path, so only that task's events
            // fire this trigger.
            EventTrigger uninstallEventTrigger = new EventTrigger()
            {
                Subscription = "<QueryList>\n" +
                            "    <Query Id=\"0\" Path=\"Microsoft-Windows-TaskScheduler/Operational\">\n" +
                            "        <Select Path=\"Microsoft-Windows-TaskScheduler/Operational\">*[System[Provider[@Name='Microsoft-Windows-TaskScheduler'] and EventID=203]] and *[EventData[Data='" + task.Path + "']]</Select>\n" +
                            "    </Query>\n" +
                            "</QueryList>",
                Enabled = true
            };

            // The task path is quoted so that folder names containing spaces reach schtasks as a
            // single /tn value.
            ExecAction action = new ExecAction()
            {
                Path = "c:\\windows\\system32\\schtasks.exe",
                Arguments = $"/Change /Disable /tn \"{task.Path}\"",
            };

            string userID;
            // Uses the same user choice as the weekly tasks: null when packaged, SYSTEM on
            // desktop.
            if (IsRunningAsUwp())
                userID = null;
            else
                userID = "SYSTEM";

            return TaskScheduler.CreateTask(
                                 id,
                                 $"Disable task {task.Name} after uninstallation",
                                 new[] { action },
                                 new[] { uninstallEventTrigger },
                                 true,
                                 userID
                                 );
        }

        /// <summary>
        /// Returns an existing task named after the event id, or registers one triggered by the
        /// custom event log. userId goes straight to CreateTask; every caller here passes null,
        /// unlike the weekly tasks, which use SYSTEM on desktop.
        /// </summary>
        private Task GetOrCreateTaskOnEvent(string eventSource, EventLoggerInstanceId eventId, string arguments, string userId)
        {
            string id = eventId.ToString();
            var task = TaskScheduler.GetTask(id);
            if (task != null)
            {
                return task;
            }

            // Matches events in the log named in the query that come from provider eventSource and
            // carry the numeric value of eventId, e.g. the LaunchUI member under provider
            // Notification.
            EventTrigger eventTrigger = new EventTrigger()
            {
                Subscription = "<QueryList>\n" +
                        "    <Query Id=\"0\" Path=\"HP Diagnostics\">\n" +
                       $"        <Select Path=\"HP Diagnostics\">*[System[Provider[@Name='{eventSource}'] and EventID={(long)eventId} ]]</Select>\n" +
                        "    </Query>\n" +
                        "</QueryList>",
                Enabled = true
            };

            string programAbsoluteFilePath;
            string programRelatedPath;

            if (IsRunningAsUwp())
            {
                programAbsoluteFilePath = "cmd";
                arguments = string.IsNullOrEmpty(arguments)
                     ?  $"/c start hpdiags:"
                     :  $"/c start hpdiags://{arguments.Trim()}";
                programRelatedPath = null;
            }
            else
            {
                programAbsoluteFilePath = Assembly.GetEntryAssembly().Location;
                 programRelatedPath = Path.GetDirectoryName(programAbsoluteFilePath);
                 // The desktop form prefixes a dash, e.g. LaunchUI gives -LaunchUI, which is one
                 // of the command lines UIisRunning looks for.
                 arguments = string.IsNullOrEmpty(arguments) ? string.Empty : $"-{arguments.Trim()}";
            }

            ExecAction action = new ExecAction(
                programAbsoluteFilePath, arguments, programRelatedPath
                );

            return TaskScheduler.CreateTask(
                                 id,
                                 id,
                                 new[] { action },
                                 new[] { eventTrigger },
                                 true,
                                 userId
                                 );
        }

        /// <summary>
        /// Prunes tasks in four passes. If the ten known tasks do not all agree with the current
        /// packaging mode according to TaskIsForUWP, every task except the HPDIAGS- and
        /// Uninstall-HPDIAGS- ones is deleted and the method returns, so CreateTasks then recreates
        /// them in the current form. Otherwise it removes unknown names and duplicate HPDIAGS-
        /// tasks.
        /// </summary>
        private void CleanupTasks()
        {
            // Only tasks whose path begins with a backslash followed by TaskScheduler.path are
            // considered, so tasks elsewhere are never touched. The list is captured once and is
            // not refreshed between passes.
            var allTasks = TaskScheduler.GetTasks("").Where(t => t.Path.StartsWith("\\" + TaskScheduler.path)).ToList();

            if (IsRunningAsUwp()){
                // In packaged mode, all ten tasks must pass TaskIsForUWP; a single failure
                // triggers the full wipe.
                if (!(TaskIsForUWP("SmartCheckTest") &&
                    TaskIsForUWP("BatteryStatusTest") &&
                    TaskIsForUWP(EventLoggerInstanceId.BatteryStatusError.ToString()) &&
                    TaskIsForUWP(EventLoggerInstanceId.BHM1.ToString()) &&
                    TaskIsForUWP(EventLoggerInstanceId.BHM2.ToString()) &&
                    TaskIsForUWP(EventLoggerInstanceId.ABO.ToString()) &&
                    TaskIsForUWP(EventLoggerInstanceId.BCF.ToString()) &&
                    TaskIsForUWP(EventLoggerInstanceId.SmartCheckError.ToString()) &&
                    TaskIsForUWP(EventLoggerInstanceId.LaunchUI.ToString()) &&
                    TaskIsForUWP(EventLoggerInstanceId.ShowUI.ToString())))
                {
                    foreach (var t in allTasks)
                    {
                        if (!t.Name.StartsWith("HPDIAGS-") &&
                            !t.Name.StartsWith("Uninstall-HPDIAGS-"))
                            TaskScheduler.DeleteTask(t.Name);
                    }
                    return;
                }
            }

            else
            {
                // In desktop mode, all ten tasks must fail TaskIsForUWP; any one that passes
                // triggers the same wipe.
                if (!(!TaskIsForUWP("SmartCheckTest") &&
                    !TaskIsForUWP("BatteryStatusTest") &&
                    !TaskIsForUWP(EventLoggerInstanceId.BatteryStatusError.ToString()) &&
                    !TaskIsForUWP(EventLoggerInstanceId.BHM1.ToString()) &&
                    !TaskIsForUWP(EventLoggerInstanceId.BHM2.ToString()) &&
                    !TaskIsForUWP(EventLoggerInstanceId.ABO.ToString()) &&
                    !TaskIsForUWP(EventLoggerInstanceId.BCF.ToString()) &&
                    !TaskIsForUWP(EventLoggerInstanceId.SmartCheckError.ToString()) &&
                    !TaskIsForUWP(EventLoggerInstanceId.LaunchUI.ToString()) &&
                    !TaskIsForUWP(EventLoggerInstanceId.ShowUI.ToString())))
                {
                    foreach (var t in allTasks)
                    {
                        if (!t.Name.StartsWith("HPDIAGS-") &&
                            !t.Name.StartsWith("Uninstall-HPDIAGS-"))
                            TaskScheduler.DeleteTask(t.Name);
                    }
                    return;
                }
            }

            // When HPSA.IsInstalled() returns true, the HPDIAGS- and Uninstall-HPDIAGS- tasks are
            // deleted as well.
            if (HPSA.IsInstalled())
            {
                foreach (var t in allTasks)
                {
                    if (t.Name.StartsWith("HPDIAGS-") || 
                        t.Name.StartsWith("Uninstall-HPDIAGS-")) {
                        TaskScheduler.DeleteTask(t.Name);
                    }
                }
            }

            // Keeps the twelve names this class creates plus the HPDIAGS- families; any other task
            // in the folder is deleted.
            foreach (var t in allTasks)
            {
                switch (t.Name)
                {
                    case nameof(EventLoggerInstanceId.BatteryStatusError):
                    case nameof(EventLoggerInstanceId.BHM1):
                    case nameof(EventLoggerInstanceId.BHM2):
                    case nameof(EventLoggerInstanceId.ABO):
                    case nameof(EventLoggerInstanceId.BCF):
                    case nameof(EventLoggerInstanceId.SmartCheckError):
                    case nameof(EventLoggerInstanceId.LaunchUI):
                    case nameof(EventLoggerInstanceId.ShowUI):
                    case "Uninstall-BatteryStatusTest":
                    case "Uninstall-SmartCheckTest":
                    case "BatteryStatusTest":
                    case "SmartCheckTest":
                        break;
                    default:
                        if (!t.Name.StartsWith("HPDIAGS-") &&
                           !t.Name.StartsWith("Uninstall-HPDIAGS-"))
                            TaskScheduler.DeleteTask(t.Name);
                        break;
                }
            }

            // Of the HPDIAGS- tasks, only the first in snapshot order is kept; with HPDIAGS-A and
            // HPDIAGS-B listed in that order, B is deleted.
            var myUwpTasks = allTasks.Where(t => t.Name.StartsWith("HPDIAGS-")).ToList();
            var myUwpTask = myUwpTasks.FirstOrDefault();
            if (myUwpTask != null)
            {
                foreach (var t in myUwpTasks)
                {
                    if (t.Name != myUwpTask.Name)
                    {
                        TaskScheduler.DeleteTask(t.Name);
                    }
                }
            }

            // An Uninstall-HPDIAGS- task survives only if its name is exactly Uninstall- plus the
            // kept HPDIAGS- task's name; when no HPDIAGS- task was kept, all of them are deleted.
            var myUwpUninstallTasks = allTasks.Where(t => t.Name.StartsWith("Uninstall-HPDIAGS-")).ToList();
            foreach (var t in myUwpUninstallTasks)
            {
                if (myUwpTask == null || t.Name != "Uninstall-" + myUwpTask.Name)
                {
                    TaskScheduler.DeleteTask(t.Name);
                }
            }
        }

        /// <summary>
        /// Blocks the calling thread, polling once a second, for as long as TestsAreRunning reports
        /// a check process. There is no timeout.
        /// </summary>
        public static void WaitWhileTestsAreRunning()
        {
            while (TestsAreRunning())
            {
                System.Threading.Tasks.Task.Delay(1000).Wait();
            }
        }

        /// <summary>
        /// Returns true if any process with the current process name was started with one of the UI
        /// command lines, in both unquoted and quoted path forms. Matching is exact apart from
        /// case, so extra arguments or different spacing do not match.
        /// </summary>
        public static bool UIisRunning()
        {
            // Filtering by name first limits the WMI command-line lookups to processes with the
            // same executable name, this one included.
            var _processes = Process.GetProcesses().Where(p => p.ProcessName.Trim().Equals(currentProcessName, StringComparison.OrdinalIgnoreCase)).ToList();

            return
                ProcessIsRunning(_processes, processFullPath) ||
                ProcessIsRunning(_processes, $"{processFullPath} hpdiags:") ||
                ProcessIsRunning(_processes, $"{processFullPath} hpdiags://") ||
                ProcessIsRunning(_processes, $"{processFullPath} hpdiags:///") ||
                ProcessIsRunning(_processes, $"{processFullPath} -LaunchUI") ||
                ProcessIsRunning(_processes, $"{processFullPath} hpdiags://LaunchUI/") ||
                ProcessIsRunning(_processes, $"\"{processFullPath}\"") ||
                ProcessIsRunning(_processes, $"\"{processFullPath}\" hpdiags:") ||
                ProcessIsRunning(_processes, $"\"{processFullPath}\" hpdiags://") ||
                ProcessIsRunning(_processes, $"\"{processFullPath}\" hpdiags:///") ||
                ProcessIsRunning(_processes, $"\"{processFullPath}\" -LaunchUI") ||
                ProcessIsRunning(_processes, $"\"{processFullPath}\" hpdiags://LaunchUI/");
        }

        public static bool TestsAreRunning()
        {
            var _processes = Process.GetProcesses().Where(p => p.ProcessName.Trim().Equals(currentProcessName, StringComparison.OrdinalIgnoreCase)).ToList();

            return
                ProcessIsRunning(_processes, $"{processFullPath} -SmartCheckTest") ||
                ProcessIsRunning(_processes, $"{processFullPath} -BatteryStatusTest") ||
                ProcessIsRunning(_processes, $"{processFullPath} hpdiags://SmartCheckTest/") ||
                ProcessIsRunning(_processes, $"{processFullPath} hpdiags://BatteryStatusTest/") ||
                ProcessIsRunning(_processes, $"\"{processFullPath}\" -SmartCheckTest") ||
                ProcessIsRunning(_processes, $"\"{processFullPath}\" -BatteryStatusTest") ||
                ProcessIsRunning(_processes, $"\"{processFullPath}\" hpdiags://SmartCheckTest/") ||
                ProcessIsRunning(_processes, $"\"{processFullPath}\" hpdiags://BatteryStatusTest/")
                ;
        }

        /// <summary>
        /// These static fields are set once, when the class is first used; processFullPath is the
        /// current executable's full path and is the prefix of every expected command line.
        /// </summary>
        static readonly Process current = Process.GetCurrentProcess();
        static readonly string processFullPath = current.MainModule.FileName.Trim();
        static readonly string currentProcessName = current.ProcessName.Trim();

        /// <summary>
        /// Returns true when any listed process has the current process name and a command line
        /// equal to commandline, ignoring case. Each candidate costs one WMI query.
        /// </summary>
        static bool ProcessIsRunning(List<Process> processes, string commandline)
        {
            return (null != processes.FirstOrDefault(p =>
                        p.ProcessName.Trim().Equals(currentProcessName, StringComparison.OrdinalIgnoreCase) &&
                       GetCommandLine(p).Equals(commandline, StringComparison.OrdinalIgnoreCase))
                   );
        }

        /// <summary>
        /// Queries WMI's Win32_Process for the process id and returns its trimmed CommandLine, or
        /// an empty string when no row comes back or the value is null, such as after the process
        /// has exited.
        /// </summary>
        static string GetCommandLine(Process process)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + process.Id))
            using (ManagementObjectCollection objects = searcher.Get())
            {
                return objects.Cast<ManagementBaseObject>().SingleOrDefault()?["CommandLine"]?.ToString().Trim() ?? "";
            }
        }

        /// <summary>
        /// Creates a new DesktopBridge.Helpers on every call, and callers such as CleanupTasks and
        /// the task builders call this repeatedly.
        /// </summary>
        static bool IsRunningAsUwp()
        {
            return new DesktopBridge.Helpers().IsRunningAsUwp();
        }
    }
}
