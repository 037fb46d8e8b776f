/*
 * Exposes a REST API under /api/tasks that creates, changes, lists, reads and deletes Windows
 * scheduled tasks, each of which relaunches this program's own entry assembly with the given
 * command-line arguments. Every action first checks HttpSecurity.Authorized and answers 401 when
 * it fails. Incoming TaskRequest triggers pass through CreateTriggers and GetDateTime to become
 * Task Scheduler trigger objects. CreateTaskResponse and the GetTask*Triggers helpers map stored
 * tasks back into TaskResponse models, optionally with matching Task Scheduler event-log records.
 * Post gives each new task a companion Uninstall- task, and Delete removes both. The CA1416
 * platform-compatibility warning is off for the whole file because these APIs are Windows-only.
 */
#pragma warning disable CA1416
namespace SureCheck.Controllers
{
    using WelroLia;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Win32;
    using Microsoft.Win32.TaskScheduler;
    using Models;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.Eventing.Reader;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using TaskAction = Microsoft.Win32.TaskScheduler.Action;
    using Task = Microsoft.Win32.TaskScheduler.Task;

    [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
    [Route("api/tasks")]
    public partial class TasksController : Controller
    {
        /// <summary>
        /// Base of every TaskResponse.Url. It has to stay in step with the Route attribute on the
        /// class, or the returned links and Location headers point elsewhere.
        /// </summary>
        private const string rootRoute = "/api/tasks";
        /// <summary>
        /// Prefix on every task this controller creates. GetTasks filters by it, and Put, Get and
        /// Delete answer 400 for any id that lacks it, so other scheduled tasks on the machine
        /// can't be reached through this API.
        /// </summary>
        private const string taskNamePrefix = "HPDIAGS-";

        [HttpPost]
        [Route("")]
        [ProducesResponseType(400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(202, Type = typeof(TaskResponse))]
        [ProducesResponseType(404)]
        public IActionResult Post([FromBody]TaskRequest request)
        {
            if (!HttpSecurity.Authorized(this.HttpContext))
            {
                return this.Unauthorized();
            }

            if(request == null)
            {
                return this.BadRequest();
            }
            // An empty argument list falls back to a single run with -fastsystemtests, so a task
            // created here always gets at least one action.
            if(!request.Arguments.Any())
            {
                request.Arguments = new string[] { "-fastsystemtests" };
            }
            // The id is the prefix plus a fresh GUID, so each POST creates a new task rather than
            // replacing an existing one.
            var name = taskNamePrefix + Guid.NewGuid().ToString();
            var actions = this.CreateExecActions(request);
            var triggers = CreateTriggers(request);
            // CreateTriggers yields nothing both when the request lists no triggers and when any
            // trigger has an unparsable StartDay or StartTime, so either case ends here with 400.
            if(!triggers.Any())
            {
                return BadRequest("Triggers missing or incorrect StartTime format. Correct StartTime format is hh:mm:ss");
            }

            // The task is registered to run as SYSTEM, with the request's description and Enabled
            // flag.
            Task task = TaskScheduler.CreateTask(name, request.Description, actions, triggers, request.Enabled, "SYSTEM");


            // CreateTaskResponse returns null only when it is given a null task.
            TaskResponse response = CreateTaskResponse(task, false);
            if (response == null)
            {
                return this.BadRequest($"Cannot create task {name}");
            }
            
            // The companion task is keyed on task.Path, and its result doesn't affect the 202
            // response.
            this.CreateHpDiagsUninstallTask(name, task.Path);

            // Answers 202 with the task URL as Location and, as the body, the task as read back
            // from the scheduler.
            return this.Accepted(response.Url,response);
        }

        [HttpPut]
        [ProducesResponseType(400)]
        [ProducesResponseType(201, Type = typeof(TaskResponse))]
        [Route("{id}")]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        public IActionResult Put(string id, [FromBody]TaskRequest request)
        {
            if (!HttpSecurity.Authorized(this.HttpContext))
            {
                return this.Unauthorized();
            }

            if(request == null)
            {
                return this.BadRequest();
            }
            // Only ids carrying this controller's prefix are accepted, and 404 follows when no
            // such task exists.
            if (!id.StartsWith(taskNamePrefix))
            {
                return this.BadRequest();
            }
            Task task = TaskScheduler.GetTask(id);
            if (task == null)
            {
                return this.NotFound($"Cannot find task {id}");
            }

            // Arguments are used as sent. Unlike Post, an empty list is not replaced with a
            // default, and each entry becomes one exec action.
            var actions = this.CreateExecActions(request);
            var triggers = CreateTriggers(request);
            if (!triggers.Any())
            {
                return BadRequest("Triggers missing or incorrect StartTime format. Correct StartTime format is hh:mm:ss");
            }

            // ChangeTask replaces the description, actions, triggers and enabled state; a false
            // result becomes 400.
            if (!TaskScheduler.ChangeTask(id, request.Description, actions, triggers, request.Enabled, "SYSTEM"))
            {
                return this.BadRequest($"Cannot change task {id}");
            }
            
            // The task is read again so the response shows what was stored, not what was
            // requested.
            task = TaskScheduler.GetTask(id);
            if (task == null)
            {
                return this.BadRequest($"Cannot change task {id}");
            }
            TaskResponse response = CreateTaskResponse(task, false);
            if (response == null)
            {
                return this.BadRequest($"Cannot change task {id}");
            }

            return this.Created(response.Url, response);
        }

        [ProducesResponseType(401)]
        [ProducesResponseType(200, Type =typeof(IEnumerable<TaskResponse>))]
        [HttpGet]
        [Route("")]
        public IActionResult GetTasks([FromQuery]string description, [FromQuery]bool getEventRecords = false)
        {
            if (!HttpSecurity.Authorized(this.HttpContext))
            {
                return this.Unauthorized();
            }

            // Select is lazy. CreateTaskResponse, and the event-log read when getEventRecords is
            // true, run only while the result is being serialized.
            var tasks = TaskScheduler.GetTasks(taskNamePrefix).Select(t => CreateTaskResponse(t,getEventRecords));
            if(!string.IsNullOrEmpty(description))
            {
                // Filtering is an exact, case-sensitive match on the description; a missing or
                // empty query value skips it.
                tasks = tasks.Where(t => t.Description == description);
            }

            return this.Ok(tasks);
        }

        [ProducesResponseType(400)]
        [ProducesResponseType(200, Type =typeof(TaskResponse))]
        [ProducesResponseType(401)]
        [ProducesResponseType(404)]
        [HttpGet]
        [Route("{id}")]
        public IActionResult Get(string id, [FromQuery]bool getEventRecords = false)
        {
            if (!HttpSecurity.Authorized(this.HttpContext))
            {
                return this.Unauthorized();
            }

            if (!id.StartsWith(taskNamePrefix))
            {
                return this.BadRequest();
            }
            Task task = TaskScheduler.GetTask(id);
            if (task == null)
            {
                return this.NotFound();
            }
            // With getEventRecords, the response also carries the Task Scheduler log records that
            // mention this task's path.
            TaskResponse response = CreateTaskResponse(task, getEventRecords);
            if(response==null)
            {
                return this.NotFound();
            }
            return this.Ok(response);
        }

        [ProducesResponseType(204)]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        [ProducesResponseType(401)]
        [Route("{id}")]
        [HttpDelete]
        public IActionResult Delete(string id)
        {
            if (!HttpSecurity.Authorized(this.HttpContext))
            {
                return this.Unauthorized();
            }

            if (!id.StartsWith(taskNamePrefix))
            {
                return this.BadRequest();
            }
            // The companion Uninstall- task is deleted first and its result ignored, so a missing
            // companion can't block the main deletion. The status code depends only on deleting
            // the main task.
            TaskScheduler.DeleteTask("Uninstall-" + id);
            if (TaskScheduler.DeleteTask(id))
            {
                return this.NoContent();
            }
            else
            {
                return this.NotFound();
            }

        }

        /// <summary>
        /// Each argument string becomes one ExecAction that starts this program's entry assembly
        /// file, with that file's folder as the working directory. The sequence is lazy and is
        /// built when the caller enumerates it.
        /// </summary>
        private IEnumerable<TaskAction> CreateExecActions(TaskRequest request)
        {
            var processFullPath = Assembly.GetEntryAssembly().Location;
            var processWorkingDirectory = Path.GetDirectoryName(processFullPath);

            foreach (var arguments in request.Arguments)
            {
                yield return new ExecAction(processFullPath, arguments, processWorkingDirectory);
            }
        }

        /// <summary>
        /// Creates an enabled SYSTEM task named Uninstall- plus the task name. Its event trigger
        /// watches the Task Scheduler Operational log for event ID 203 from the Task Scheduler
        /// provider whose event data equals the given path. When it fires, it runs schtasks to
        /// disable the main task.
        /// </summary>
        private Task CreateHpDiagsUninstallTask(string taskName, string path)
        {
            const string templateQueryString = "<QueryList>\n" +
                "    <Query Id=\"0\" Path=\"Microsoft-Windows-TaskScheduler/Operational\">\n" +
                "        <Select Path=\"Microsoft-Windows-TaskScheduler/Operational\">*[System[Provider[@Name='Microsoft-Windows-TaskScheduler'] and EventID=203]] and *[EventData[Data='{0}']]</Select>\n" +
                "    </Query>\n" +
                "</QueryList>";

            // {0} receives the task path, so the subscription matches only events about this one
            // task.
            string queryString = string.Format(templateQueryString, path);

            EventTrigger uninstallEventTrigger = new EventTrigger()
            {
                Subscription = queryString,
                Enabled = true
            };

            // schtasks /Change /Disable with the quoted path turns the main task off but leaves it
            // registered.
            ExecAction uninstallAction = new ExecAction()
            {
                Path = "c:\\windows\\system32\\schtasks.exe",
                Arguments = string.Format("/Change /Disable /tn \"{0}\"", path)
            };

            return TaskScheduler.CreateTask($"Uninstall-{taskName}", $"Disable task {taskName} after uninstallation",
                new ExecAction[] {uninstallAction },
                new EventTrigger[] { uninstallEventTrigger },
                true,
                "SYSTEM");
        }

        /// <summary>
        /// All five trigger lists must be non-null. First every entry across them is checked, and
        /// if any fails GetDateTime nothing at all is yielded, which callers answer with 400.
        /// Otherwise the entries are converted in order: daily, weekly, monthly, one-time, then
        /// event.
        /// </summary>
        private static IEnumerable<Trigger> CreateTriggers(TaskRequest request)
        {
            DateTime? dt;
            if (request.DailyTriggers.Concat<TaskTrigger>(request.WeeklyTriggers).Concat(request.MonthlyTriggers)
                .Concat(request.OneTimeTriggers).Concat(request.EventTriggers).Any(t => !GetDateTime(t).HasValue))
            {
                yield break;
            }
            foreach(var d in request.DailyTriggers)
            {
                dt = GetDateTime(d);
                // After the up-front check this is always true. GetDateTime runs a second time
                // here because the first pass kept no values.
                if (dt.HasValue)
                {
                    yield return new DailyTrigger
                    {
                        StartBoundary = dt.Value,
                        DaysInterval = d.DaysInterval
                    };
                }
            }

            foreach(var w in request.WeeklyTriggers)
            {
                dt = GetDateTime(w);
                if (dt.HasValue)
                {
                    // DaysOfWeek is the request's numeric flag value cast straight to
                    // DaysOfTheWeek; GetTaskWeeklyTriggers casts it back to short.
                    yield return new WeeklyTrigger
                    {
                        StartBoundary = dt.Value,
                        WeeksInterval = w.WeeksInterval,
                        DaysOfWeek = (DaysOfTheWeek)w.DaysOfWeek
                    };
                }
            }

            foreach (var m in request.MonthlyTriggers)
            {
                dt = GetDateTime(m);
                if (dt.HasValue)
                {
                    yield return new MonthlyTrigger
                    {
                        StartBoundary = dt.Value,
                        DaysOfMonth = m.DaysOfMonth
                    };
                }
            }

            foreach(var t in request.OneTimeTriggers)
            {
                dt = GetDateTime(t);
                if(dt.HasValue)
                {
                    // A TimeTrigger fires once, at StartBoundary.
                    yield return new TimeTrigger
                    {
                        StartBoundary = dt.Value,
                    };
                }
            }

            foreach (var t in request.EventTriggers)
            {
                dt = GetDateTime(t);
                if (dt.HasValue)
                {
                    var trigger = new EventTrigger
                    {
                        StartBoundary = dt.Value
                    };
                    // SetBasic builds the event subscription from log, source and event ID;
                    // GetTaskEventTriggers reverses this with GetBasic.
                    trigger.SetBasic(t.Log, t.Source, t.EventId);
                    yield return trigger;
                }
            }
        }


        /// <summary>
        /// Combines StartDay (year, month and day joined by '-') and StartTime (hour, minute and
        /// second joined by ':') into a local DateTime. An empty part takes today's date or the
        /// current time. Any missing field, non-numeric text or out-of-range value throws inside
        /// the try and becomes null. For example, StartTime "07:30:00" with no StartDay gives today
        /// at 07:30:00, while "07:30" fails at times[2] and gives null.
        /// </summary>
        private static DateTime? GetDateTime(TaskTrigger tt)
        {
            try
            {
                // Read once so the date and time fallbacks come from the same instant.
                var now = DateTime.Now;
                var year = 0;
                var month = 0;
                var day = 0;
                var hour = 0;
                var minute = 0;
                var second = 0;

                if (string.IsNullOrEmpty(tt.StartDay))
                {
                    year = now.Year;
                    month = now.Month;
                    day = now.Day;
                }
                else
                {
                    // Segments after the third are ignored.
                    var days = tt.StartDay.Split('-');
                    year = int.Parse(days[0]);
                    month = int.Parse(days[1]);
                    day = int.Parse(days[2]);
                }

                if (string.IsNullOrEmpty(tt.StartTime))
                {
                    hour = now.Hour;
                    minute = now.Minute;
                    second = now.Second;
                }
                else
                {
                    var times = tt.StartTime.Split(':');
                    hour = int.Parse(times[0]);
                    minute = int.Parse(times[1]);
                    second = int.Parse(times[2]);
                }

                // The constructor throws for values such as month 13 or hour 24, and the catch
                // below turns that into null.
                return new DateTime(year, month, day, hour, minute, second);
            }
            catch
            {
                return null;
            }

        }
        /// <summary>
        /// Maps a stored task into a TaskResponse, and a null task gives null, which callers turn
        /// into 400 or 404. The argument and trigger lists are lazy queries over the task
        /// definition. NextRunTime joins GetDay and GetTime with 'T'.
        /// </summary>
        private static TaskResponse CreateTaskResponse(Task scheduledTask, bool getEventRecords)
        {
            if (scheduledTask == null)
            {
                return null;
            }

            var name = scheduledTask.Name;

            var response = new TaskResponse
            {

                Description = scheduledTask.Definition.RegistrationInfo.Description,
                Id = name,
                Url = $"{rootRoute}/{name}",
                NextRunTime = $"{GetDay(scheduledTask.NextRunTime)}T{GetTime(scheduledTask.NextRunTime)}",
                Enabled = scheduledTask.Definition.Settings.Enabled,

                Arguments = GetActionArguments(scheduledTask.Definition.Actions),

                DailyTriggers = GetTaskDailyTriggers(scheduledTask.Definition.Triggers),
                WeeklyTriggers = GetTaskWeeklyTriggers(scheduledTask.Definition.Triggers),
                MonthlyTriggers = GetTaskMonthlyTriggers(scheduledTask.Definition.Triggers),
                OneTimeTriggers = GetTaskOneTimeTriggers(scheduledTask.Definition.Triggers),
                EventTriggers = GetTaskEventTriggers(scheduledTask.Definition.Triggers)


            };

            if (getEventRecords)
            {
                response.EventRecords = GetEventRecords(scheduledTask.Path);
            }

            return response;
        }

        /// <summary>
        /// Zero-padded year-month-day, the same layout GetDateTime parses; for example, month 3 and
        /// day 9 become 03 and 09.
        /// </summary>
        private static string GetDay(DateTime dateTime)
        {
            return $"{dateTime.Year.ToString("0000")}-{dateTime.Month.ToString("00")}-{dateTime.Day.ToString("00")}";
        }

        private static string GetTime(DateTime dateTime)
        {
            // Uses the default TimeSpan format, hh:mm:ss such as 07:30:00; sub-second ticks add a
            // fraction after the seconds.
            return dateTime.TimeOfDay.ToString();
        }

        /// <summary>
        /// Lazily reads every record in the Task Scheduler Operational log whose event data has an
        /// item equal to taskPath. Each record is disposed when the consumer moves on to the next
        /// one, and the reader is disposed when enumeration ends.
        /// </summary>
        private static IEnumerable<EventRecord> GetEventRecords(string taskPath)
        {
            var query = $"*[EventData[Data='{taskPath}']]";
            var eventLogQuery = new EventLogQuery("Microsoft-Windows-TaskScheduler/Operational", PathType.LogName, query);
            using var logReader = new EventLogReader(eventLogQuery);
            EventRecord eventRecord = logReader.ReadEvent();
            while (eventRecord != null)
            {
                using (eventRecord)
                {
                    yield return eventRecord;
                }
                eventRecord = logReader.ReadEvent();
            }
        }

        /// <summary>
        /// Only ExecAction entries count, one argument string each, mirroring CreateExecActions;
        /// other action types are skipped.
        /// </summary>
        private static IEnumerable<string> GetActionArguments(ActionCollection actions)
        {
            return from action in actions
                   where action is ExecAction
                   let a = action as ExecAction
                   select a.Arguments;
        }

        private static IEnumerable<TaskDailyTrigger> GetTaskDailyTriggers(TriggerCollection triggers)
        {
            return from trigger in triggers
                   where trigger is DailyTrigger
                   let t = trigger as DailyTrigger
                   select new TaskDailyTrigger
                   {
                       // Start boundaries are split back into the StartDay and StartTime strings
                       // that GetDateTime accepts.
                       StartDay = GetDay(t.StartBoundary),
                       StartTime = GetTime(t.StartBoundary),
                       DaysInterval = t.DaysInterval
                   };
        }

        private static IEnumerable<TaskWeeklyTrigger> GetTaskWeeklyTriggers(TriggerCollection triggers)
        {
            return from trigger in triggers
                   where trigger is WeeklyTrigger
                   let t = trigger as WeeklyTrigger
                   select new TaskWeeklyTrigger
                   {
                       StartDay = GetDay(t.StartBoundary),
                       StartTime = GetTime(t.StartBoundary),
                       WeeksInterval = t.WeeksInterval,
                       DaysOfWeek = (short)t.DaysOfWeek
                   };
        }

        private static IEnumerable<TaskMonthlyTrigger> GetTaskMonthlyTriggers(TriggerCollection triggers)
        {
            return from trigger in triggers
                   where trigger is MonthlyTrigger
                   let t = trigger as MonthlyTrigger
                   select new TaskMonthlyTrigger
                   {
                       StartDay = GetDay(t.StartBoundary),
                       StartTime = GetTime(t.StartBoundary),
                       DaysOfMonth = t.DaysOfMonth
                   };
        }

        /// <summary>
        /// A TimeTrigger maps to the plain TaskTrigger, carrying only StartDay and StartTime; this
        /// is the counterpart of OneTimeTriggers in CreateTriggers.
        /// </summary>
        private static IEnumerable<TaskTrigger> GetTaskOneTimeTriggers(TriggerCollection triggers)
        {
            return from trigger in triggers
                   where trigger is TimeTrigger
                   select new TaskTrigger
                   {
                       StartDay = GetDay(trigger.StartBoundary),
                       StartTime = GetTime(trigger.StartBoundary)
                   };
        }

        private static IEnumerable<TaskEventTrigger> GetTaskEventTriggers(TriggerCollection triggers)
        {
            return from trigger in triggers
                   where trigger is EventTrigger
                   let t = trigger as EventTrigger
                   select new TaskEventTrigger
                   {
                       // When GetBasic can read the subscription as a simple log, source and ID
                       // query, Log gets the log name. Otherwise Log gets the raw Subscription
                       // XML, and Source and EventId take whatever GetBasic wrote to its out
                       // values.
                       Log = t.GetBasic(out var log, out var source, out var eventId) ? log : t.Subscription,
                       Source = source,
                       EventId = eventId
                   };
        }
    }
}
#pragma warning restore CA1416
