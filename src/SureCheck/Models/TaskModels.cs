/*
 * The bodies of the api/tasks calls. Days are yyyy-mm-dd and times hh:mm:ss; a request that leaves
 * out a list gets an empty one.
 */
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;

namespace SureCheck.Models
{
    /// <summary>
    /// A request has no Id, Url, NextRunTime or EventRecords; those appear only in TaskResponse.
    /// </summary>
    public class TaskRequest
    {
        public string Description { get; set; }
        public IEnumerable<string> Arguments { get; set; } = new List<string>();
        public bool Enabled { get; set; }
        public IEnumerable<TaskDailyTrigger> DailyTriggers { get; set; } = new List<TaskDailyTrigger>();
        public IEnumerable<TaskWeeklyTrigger> WeeklyTriggers { get; set; } = new List<TaskWeeklyTrigger>();
        public IEnumerable<TaskMonthlyTrigger> MonthlyTriggers { get; set; } = new List<TaskMonthlyTrigger>();
        public IEnumerable<TaskTrigger> OneTimeTriggers { get; set; } = new List<TaskTrigger>();
        public IEnumerable<TaskEventTrigger> EventTriggers { get; set; } = new List<TaskEventTrigger>();
    }

    /// <summary>
    /// Its lists have no initializers, so each one stays null until the code that builds the
    /// response sets it.
    /// </summary>
    public class TaskResponse
    {
        public string Description { get; set; }
        public string Id { get; set; }
        public string Url { get; set; }
        public string NextRunTime { get; set; }
        public bool Enabled { get; set; }
        public IEnumerable<string> Arguments { get; set; }
        public IEnumerable<TaskDailyTrigger> DailyTriggers { get; set; }
        public IEnumerable<TaskWeeklyTrigger> WeeklyTriggers { get; set; }
        public IEnumerable<TaskMonthlyTrigger> MonthlyTriggers { get; set; }
        public IEnumerable<TaskTrigger> OneTimeTriggers { get; set; }
        public IEnumerable<TaskEventTrigger> EventTriggers { get; set; }
        public IEnumerable<EventRecord> EventRecords { get; set; }
    }

    /// <summary>
    /// The base of every trigger shape. On its own, it is the one-time trigger that OneTimeTriggers
    /// holds: a start day and time and nothing else.
    /// </summary>
    public class TaskTrigger
    {
        public string StartDay { get; set; }
        public string StartTime { get; set; }
    }

    public class TaskDailyTrigger : TaskTrigger
    {
        /// <summary>
        /// A short, like DaysInterval on the scheduler's DailyTrigger.
        /// </summary>
        public short DaysInterval { get; set; }
    }

    /// <summary>
    /// DaysOfWeek sums the flags of the chosen days, so Monday and Wednesday give 2 + 8 = 10, the
    /// same values as the scheduler's DaysOfTheWeek.
    /// </summary>
    public class TaskWeeklyTrigger : TaskTrigger
    {
        public short WeeksInterval { get; set; }
        /// <summary>Flags from Sunday = 1 to Saturday = 64.</summary>
        public short DaysOfWeek { get; set; }
    }

    public class TaskMonthlyTrigger : TaskTrigger
    {
        public int[] DaysOfMonth { get; set; }
    }

    /// <summary>
    /// Log names the event log, Source names the provider and EventId names one event id. EventId
    /// is nullable, so a body may leave it out.
    /// </summary>
    public class TaskEventTrigger : TaskTrigger
    {
        public string Log { get; set; }
        public string Source { get; set; }
        public int? EventId { get; set; }
    }
}
