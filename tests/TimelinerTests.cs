/*
 * Drives the TimeLiner commands through TestDocument's static Ok and Fail helpers, reading Ok's
 * result as response JSON and Fail's as an error message. Every test starts from the fixture's
 * three tasks: Build, its child Pour and Fit-out. The simulation range reads back as 2027-01-01 to
 * 2027-03-31.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static NavisMCPBridge.Tests.TestDocument;

namespace NavisMCPBridge.Tests
{
    /// <summary>TimeLiner tasks, task types and the simulation.</summary>
    public class TimelinerTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own
        /// TestDocument.
        /// </summary>
        private readonly TestDocument test = new TestDocument();

        /// <summary>
        /// The list is queried again on every call, so a read after a change reflects it. Entries
        /// come back with parents before their children.
        /// </summary>
        private static JToken Tasks() => Ok("list_timeliner_tasks")["tasks"];

        [Fact]
        public void TasksListNestedWithDatesAndStatus()
        {
            var tasks = Tasks();
            // Index 1 is the child task, listed right after its parent.
            var pour = tasks[1];

            Assert.Equal(new[] { "Build", "Build / Pour", "Fit-out" }, tasks.Select(t => t.Value<string>("path")));
            Assert.True(tasks[0].Value<bool>("has_children"));
            Assert.Equal("2027-01-04", pour.Value<string>("planned_start"));
            Assert.Equal("2027-01-05", pour.Value<string>("actual_start"));
            Assert.Equal("InProgress", pour.Value<string>("task_status"));
            // max_results caps the list, so only two of the three tasks are counted.
            Assert.Equal(2, Ok("list_timeliner_tasks", new { max_results = 2 }).Value<int>("count"));
        }

        [Fact]
        public void AddedTaskIsListedWithItsDatesAndItems()
        {
            Ok("add_timeliner_task", new
            {
                name = "Paint",
                planned_start = "2027-04-01",
                planned_end = "2027-04-10",
                instance_guids = new[] { test.Slab.InstanceGuid.ToString(), test.Column.InstanceGuid.ToString() }
            });

            // A task added without a parent is appended at the top level, so it is the last entry
            // and its path is just its name.
            var paint = Tasks().Last();
            Assert.Equal("Paint", paint.Value<string>("path"));
            Assert.Equal("2027-04-10", paint.Value<string>("planned_end"));
            Assert.True(paint.Value<bool>("has_selection"));
        }

        [Fact]
        public void AddTaskErrorsAddNothing()
        {
            Assert.Equal("Missing required parameter: name", Fail("add_timeliner_task"));
            // An unparseable planned_start fails the whole add.
            Assert.StartsWith("Failed to add task", Fail("add_timeliner_task", new { name = "Paint", planned_start = "soon" }));
            // This is still the fixture's three tasks, so neither failed call left a partial
            // entry.
            Assert.Equal(3, Tasks().Count());
        }

        [Fact]
        public void SetupTypesUntypedTasksAtEveryLevelOnce()
        {
            var first = Ok("setup_timeliner_simulation");

            Assert.Equal(3, first["created"].Count());
            // Three tasks end up typed but only two count as assigned. So Fit-out already carried
            // Temporary, and setup left it as it was.
            Assert.Equal(2, first.Value<int>("tasks_assigned"));
            Assert.Equal(new[] { "Construct", "Construct", "Temporary" }, Tasks().Select(t => t.Value<string>("simulation_task_type")));

            // A second run finds every task typed, so even a different default_type creates and
            // assigns nothing.
            var second = Ok("setup_timeliner_simulation", new { default_type = "Demolish" });
            Assert.Empty(second["created"]);
            Assert.Equal(0, second.Value<int>("tasks_assigned"));
        }

        /// <summary>
        /// Actions are read back through simulation_time by default. State changes pass the key
        /// "state".
        /// </summary>
        private static string Play(string action, string key = "simulation_time") =>
            Ok("play_timeliner", new { action }).Value<string>(key);

        [Fact]
        public void PlaybackActionsChangeStateAndTime()
        {
            Ok("set_timeliner_date", new { date = "2027-01-10" });

            // Step moves one day, from 2027-01-10 to 01-11, and step_back returns. fast_forward
            // and rewind jump to the range end 2027-03-31 and start 2027-01-01.
            Assert.Equal("2027-01-11 00:00:00", Play("step"));
            Assert.Equal("2027-01-10 00:00:00", Play("step_back"));
            Assert.Equal("2027-03-31 00:00:00", Play("fast_forward"));
            Assert.Equal("2027-01-01 00:00:00", Play("rewind"));
            Assert.Equal("Playing", Play("play", "state"));
            Assert.Equal("Paused", Play("pause", "state"));
            Assert.Equal("PlayingReverse", Play("reverse_play", "state"));
            Assert.Equal("Stopped", Play("reset", "state"));
            Assert.StartsWith("Invalid action", Fail("play_timeliner", new { action = "jump" }));
        }

        [Fact]
        public void SetDateReadsBackTimeAndRange()
        {
            // Playback is stopped first, so the state read back after setting the date is Stopped.
            Ok("play_timeliner", new { action = "stop" });

            var data = Ok("set_timeliner_date", new { date = "2027-02-15" });

            Assert.Equal("2027-02-15 00:00:00", data.Value<string>("simulation_time"));
            Assert.Equal("Stopped", data.Value<string>("state"));
            // start_time and end_time are date-only, while simulation_time carries a clock part.
            Assert.Equal("2027-01-01", data.Value<string>("start_time"));
            Assert.Equal("2027-03-31", data.Value<string>("end_time"));
            Assert.StartsWith("Missing required parameter: date", Fail("set_timeliner_date"));
            Assert.Equal("Invalid date format. Use yyyy-MM-dd.", Fail("set_timeliner_date", new { date = "someday" }));
        }
    }
}
