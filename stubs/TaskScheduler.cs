/*
 * Stand-in for Windows Task Scheduler (the TaskScheduler package's Microsoft.Win32.TaskScheduler
 * namespace), which this Linux machine lacks. Only the members that WelroLia.TaskScheduler,
 * TasksController and MonitorsController call. Tasks live in one store for the life of the process
 * and never run; NextRunTime is computed from the time, daily, weekly and monthly triggers.
 * Registering, changing and deleting a task write the Task Scheduler operational events 106, 140
 * and 141, with the task's path as their data, to the in-process event store.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskCreation { CreateOrUpdate }

    public enum TaskLogonType { ServiceAccount, InteractiveToken }

    [Flags]
    public enum DaysOfTheWeek : short
    {
        Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64
    }

    public class TaskService : IDisposable
    {
        internal static readonly List<Task> tasks = new List<Task>();
        internal static readonly HashSet<string> folders = new HashSet<string> { "\\" };

        public TaskFolder RootFolder => new TaskFolder("\\");

        public TaskDefinition NewTask() => new TaskDefinition();

        public TaskFolder GetFolder(string folderName)
        {
            lock (tasks)
            {
                return folders.Contains(folderName) ? new TaskFolder(folderName) : null;
            }
        }

        public Task FindTask(string name, bool searchAllFolders)
        {
            lock (tasks)
            {
                return tasks.FirstOrDefault(t => t.Name == name && (searchAllFolders || t.Folder == "\\"));
            }
        }

        /// <summary>
        /// Does nothing in this stub, unlike the library, whose Dispose releases its connection to
        /// Task Scheduler.
        /// </summary>
        public void Dispose()
        {
        }

        internal static void Log(int eventId, string path)
        {
            EventStore.Write("Microsoft-Windows-TaskScheduler/Operational", "Microsoft-Windows-TaskScheduler", eventId, 4, new[] { path });
        }
    }

    public class TaskFolder
    {
        private readonly string path;

        internal TaskFolder(string path)
        {
            this.path = path;
        }

        public IEnumerable<Task> Tasks
        {
            get
            {
                lock (TaskService.tasks)
                {
                    return TaskService.tasks.Where(t => t.Folder == path).ToList();
                }
            }
        }

        /// <summary>
        /// A folder that already exists is silently accepted in this stub, whereas the library's
        /// CreateFolder throws by default.
        /// </summary>
        public TaskFolder CreateFolder(string subFolderName)
        {
            var folder = path.TrimEnd('\\') + "\\" + subFolderName;
            lock (TaskService.tasks)
            {
                TaskService.folders.Add(folder);
            }
            return new TaskFolder(folder);
        }

        /// <summary>
        /// In this stub, createType, userId, password and logonType are ignored and every call
        /// creates or updates. The library passes them to Task Scheduler, which registers the task
        /// to run under that account.
        /// </summary>
        public Task RegisterTaskDefinition(string name, TaskDefinition definition, TaskCreation createType, string userId, string password, TaskLogonType logonType)
        {
            if (string.IsNullOrEmpty(name) || !definition.Actions.Any())
            {
                throw new ArgumentException("A task needs a name and at least one action.");
            }

            lock (TaskService.tasks)
            {
                var task = TaskService.tasks.FirstOrDefault(t => t.Folder == path && t.Name == name);
                if (task == null)
                {
                    task = new Task(path, name) { Definition = definition };
                    TaskService.tasks.Add(task);
                    TaskService.Log(106, task.Path);
                }
                else
                {
                    task.Definition = definition;
                    TaskService.Log(140, task.Path);
                }
                return task;
            }
        }

        public void DeleteTask(string name)
        {
            lock (TaskService.tasks)
            {
                var task = TaskService.tasks.First(t => t.Folder == path && t.Name == name);
                TaskService.tasks.Remove(task);
                TaskService.Log(141, task.Path);
            }
        }
    }

    public class Task
    {
        internal Task(string folder, string name)
        {
            Folder = folder;
            Name = name;
        }

        internal string Folder { get; }

        public string Name { get; }

        public string Path => Folder.TrimEnd('\\') + "\\" + Name;

        public TaskDefinition Definition { get; internal set; }

        public bool Enabled
        {
            get => Definition.Settings.Enabled;
            set => Definition.Settings.Enabled = value;
        }

        /// <summary>DateTime.MinValue when the task is disabled or no trigger will fire.</summary>
        public DateTime NextRunTime
        {
            get
            {
                var now = DateTime.Now;
                var runs = Definition.Triggers.Select(t => t.NextRun(now)).Where(t => t.HasValue).ToList();
                return Enabled && runs.Any() ? runs.Min().Value : DateTime.MinValue;
            }
        }

        /// <summary>
        /// This stub only logs event 140. The library's RegisterChanges writes the edited
        /// Definition back to Task Scheduler, while here edits to Definition already take effect
        /// because the task holds that same object.
        /// </summary>
        public void RegisterChanges()
        {
            TaskService.Log(140, Path);
        }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();

        public TaskSettings Settings { get; } = new TaskSettings();

        public ActionCollection Actions { get; } = new ActionCollection();

        public TriggerCollection Triggers { get; } = new TriggerCollection();
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class TaskSettings
    {
        public bool Enabled { get; set; } = true;
    }

    public class ActionCollection : Collection<Action>
    {
    }

    public class TriggerCollection : Collection<Trigger>
    {
    }

    public abstract class Action
    {
    }

    public class ExecAction : Action
    {
        public ExecAction()
        {
        }

        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; set; }

        public string Arguments { get; set; }

        public string WorkingDirectory { get; set; }
    }

    public abstract class Trigger
    {
        public DateTime StartBoundary { get; set; }

        public bool Enabled { get; set; } = true;

        /// <summary>Whether the trigger fires on this day, at StartBoundary's time of day.</summary>
        internal virtual bool FiresOn(DateTime day) => false;

        /// <summary>The first firing after the given time, looked for over the next two years.</summary>
        internal DateTime? NextRun(DateTime after)
        {
            var first = StartBoundary.Date > after.Date ? StartBoundary.Date : after.Date;
            for (var day = first; day <= after.Date.AddYears(2); day = day.AddDays(1))
            {
                var run = day + StartBoundary.TimeOfDay;
                if (Enabled && run >= StartBoundary && run > after && FiresOn(day))
                {
                    return run;
                }
            }
            return null;
        }
    }

    public class TimeTrigger : Trigger
    {
        internal override bool FiresOn(DateTime day) => day == StartBoundary.Date;
    }

    public class DailyTrigger : Trigger
    {
        public short DaysInterval { get; set; } = 1;

        internal override bool FiresOn(DateTime day) => (day - StartBoundary.Date).Days % DaysInterval == 0;
    }

    public class WeeklyTrigger : Trigger
    {
        public short WeeksInterval { get; set; } = 1;

        public DaysOfTheWeek DaysOfWeek { get; set; } = DaysOfTheWeek.Sunday;

        internal override bool FiresOn(DateTime day)
        {
            var firstWeek = StartBoundary.Date.AddDays(-(int)StartBoundary.DayOfWeek);
            return DaysOfWeek.HasFlag((DaysOfTheWeek)(1 << (int)day.DayOfWeek)) &&
                   (day - firstWeek).Days / 7 % WeeksInterval == 0;
        }
    }

    public class MonthlyTrigger : Trigger
    {
        public int[] DaysOfMonth { get; set; } = new[] { 1 };

        internal override bool FiresOn(DateTime day) => DaysOfMonth.Contains(day.Day);
    }

    public class EventTrigger : Trigger
    {
        public string Subscription { get; set; }

        public void SetBasic(string log, string source, int? eventId)
        {
            var conditions = new List<string>();
            if (!string.IsNullOrEmpty(source))
            {
                conditions.Add($"Provider[@Name='{source}']");
            }
            if (eventId.HasValue)
            {
                conditions.Add($"EventID={eventId}");
            }
            var select = conditions.Any() ? $"*[System[{string.Join(" and ", conditions)}]]" : "*";
            Subscription = $"<QueryList><Query Id=\"0\" Path=\"{log}\"><Select Path=\"{log}\">{select}</Select></Query></QueryList>";
        }

        /// <summary>Reads back a subscription of the form SetBasic writes; false for any other.</summary>
        public bool GetBasic(out string log, out string source, out int? eventId)
        {
            var match = Regex.Match(Subscription ?? "", "^<QueryList><Query Id=\"0\" Path=\"([^\"]*)\"><Select Path=\"\\1\">" +
                @"\*(\[System\[(Provider\[@Name='([^']*)'\])?( and )?(EventID=(\d+))?\]\])?</Select></Query></QueryList>$");
            log = match.Success ? match.Groups[1].Value : null;
            source = match.Groups[4].Success ? match.Groups[4].Value : null;
            eventId = match.Groups[7].Success ? int.Parse(match.Groups[7].Value) : null;
            return match.Success;
        }
    }
}
