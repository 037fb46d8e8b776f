/*
 * Drives the /api/tasks endpoints over HTTP through the shared App fixture and checks results
 * against the WelroLia scheduler. Creating a task also registers its Uninstall- companion, PUT
 * replaces the definition, GET lists by description or reads one task, and DELETE removes both.
 * Malformed ids, bodies and trigger times are refused. Tests share one fixture and scheduler, so
 * each posts its own task with a distinct description instead of expecting an empty list.
 */
using SureCheck.Models;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using TaskScheduler = WelroLia.TaskScheduler;
using Xunit;

namespace SureCheck.Tests
{
    public class TasksApiTests : IClassFixture<App>
    {
        private readonly HttpClient client;

        public TasksApiTests(App app)
        {
            client = app.CreateClient();
        }

        /// <summary>
        /// Posts an enabled task with one daily and one monthly trigger and expects 202 Accepted.
        /// The returned TaskResponse carries the generated Id and the Url used by later calls.
        /// </summary>
        private async Task<TaskResponse> Post(string description)
        {
            var response = await client.PostAsJsonAsync("/api/tasks", new
            {
                description,
                enabled = true,
                dailyTriggers = new[] { new { startDay = "2026-01-02", startTime = "03:04:05", daysInterval = 2 } },
                monthlyTriggers = new[] { new { startTime = "06:00:00", daysOfMonth = new[] { 1, 15 } } }
            });
            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            return await response.Content.ReadFromJsonAsync<TaskResponse>();
        }

        [Fact]
        public async Task PostCreatesTheTaskAndItsUninstallCompanion()
        {
            var task = await Post("post");

            Assert.StartsWith("HPDIAGS-", task.Id);
            // No arguments were posted, so -fastsystemtests is the value the API fills in.
            Assert.Equal(new[] { "-fastsystemtests" }, task.Arguments);
            var daily = Assert.Single(task.DailyTriggers);
            // Day, time and interval round-trip as sent, with the interval typed as short.
            Assert.Equal(("2026-01-02", "03:04:05", (short)2), (daily.StartDay, daily.StartTime, daily.DaysInterval));
            Assert.Equal(new[] { 1, 15 }, Assert.Single(task.MonthlyTriggers).DaysOfMonth);
            Assert.NotNull(TaskScheduler.GetTask("Uninstall-" + task.Id));
        }

        [Fact]
        public async Task PutChangesTheTask()
        {
            var task = await Post("put");

            // The body omits enabled and dailyTriggers, and the assertions below show PUT replaces
            // the whole definition rather than merging it.
            var response = await client.PutAsJsonAsync(task.Url, new
            {
                description = "changed",
                arguments = new[] { "-BatteryTest" },
                weeklyTriggers = new[] { new { startDay = "2026-03-01", startTime = "08:00:00", weeksInterval = 2, daysOfWeek = 34 } },
                oneTimeTriggers = new[] { new { startDay = "2027-01-01", startTime = "10:00:00" } },
                eventTriggers = new[] { new { log = "Application", source = "SureCheck", eventId = 7 } }
            });

            // A successful PUT answers 201 Created, unlike the 202 from POST.
            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            var changed = await response.Content.ReadFromJsonAsync<TaskResponse>();
            // Enabled comes back false because the body had no enabled field.
            Assert.Equal(("changed", false, "-BatteryTest"), (changed.Description, changed.Enabled, changed.Arguments.Single()));
            // The daily trigger from the POST is gone.
            Assert.Empty(changed.DailyTriggers);
            var weekly = Assert.Single(changed.WeeklyTriggers);
            // daysOfWeek returns unchanged as a short, 34 in and 34 out.
            Assert.Equal(((short)2, (short)34), (weekly.WeeksInterval, weekly.DaysOfWeek));
            Assert.Equal("2027-01-01", Assert.Single(changed.OneTimeTriggers).StartDay);
            var ev = Assert.Single(changed.EventTriggers);
            Assert.Equal(("Application", "SureCheck", (int?)7), (ev.Log, ev.Source, ev.EventId));
            // The disabled task reports the default DateTime as its next run time.
            Assert.Equal("0001-01-01T00:00:00", changed.NextRunTime);
        }

        [Fact]
        public async Task GetListsByDescriptionWithTheTaskEvents()
        {
            var task = await Post("listed");
            await Post("other");

            // The description filter matches only "listed", so "other" and tasks left by other
            // tests are excluded; getEventRecords=true adds each task's scheduler events to the
            // JSON.
            var listed = JsonNode.Parse(await client.GetStringAsync("/api/tasks?description=listed&getEventRecords=true")).AsArray();

            Assert.Equal(task.Id, (string)Assert.Single(listed)["id"]);
            var registered = Assert.Single(listed[0]["eventRecords"].AsArray());
            // The single event has id 106, and its first property holds the task path, the id
            // under the \SureCheck\ folder.
            Assert.Equal((106, "\\SureCheck\\" + task.Id), ((int)registered["id"], (string)registered["properties"][0]["value"]));
        }

        [Fact]
        public async Task GetReadsOneTask()
        {
            var task = await Post("read");

            var read = await client.GetFromJsonAsync<TaskResponse>(task.Url);

            // A later read of the unchanged task yields the same NextRunTime that the POST
            // reported.
            Assert.Equal(("read", task.NextRunTime), (read.Description, read.NextRunTime));
        }

        [Fact]
        public async Task DeleteRemovesTheTaskAndItsCompanion()
        {
            var task = await Post("deleted");

            Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync(task.Url)).StatusCode);
            Assert.Null(TaskScheduler.GetTask(task.Id));
            Assert.Null(TaskScheduler.GetTask("Uninstall-" + task.Id));
            // Deleting again answers 404, so the repeated call differs in status from the first.
            Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync(task.Url)).StatusCode);
        }

        [Fact]
        public async Task BadIdsAndTriggersAreRefused()
        {
            var task = await Post("errors");

            // An id without the HPDIAGS- prefix, like the built-in SmartCheckTest, answers 400,
            // while a prefixed but unknown id answers 404.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/tasks/SmartCheckTest")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/tasks/HPDIAGS-unknown")).StatusCode);
            // PUT to an unknown id answers 404 even with an empty body.
            Assert.Equal(HttpStatusCode.NotFound, (await client.PutAsJsonAsync("/api/tasks/HPDIAGS-unknown", new { })).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/tasks", new { })).StatusCode);
            // A start time not written as hh:mm:ss, such as 8am, makes the PUT answer 400.
            var badTime = new { dailyTriggers = new[] { new { startTime = "8am" } } };
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync(task.Url, badTime)).StatusCode);
        }
    }
}
