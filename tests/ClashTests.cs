/*
 * Exercises the clash commands against the clash test that TestDocument adds: Hard 1, with result
 * R1 (Slab against Column, with a centre and creation time) and result R2 (Column against Pipe,
 * status Active). xUnit builds a new class instance per test, so the field gives each test a fresh
 * document, and created tests or status changes do not carry over. Commands go through Ok, which
 * asserts success and returns data, or Fail, which asserts failure and returns the message.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static NavisMCPBridge.Tests.TestDocument;

namespace NavisMCPBridge.Tests
{
    /// <summary>Clash tests: create, run, results, status and report.</summary>
    public class ClashTests
    {
        private readonly TestDocument test = new TestDocument();

        [Fact]
        public void CreatedTestIsFoundByNameAndIndex()
        {
            // The new test lands after Hard 1, so it is index 1. Lookup by test_name matches pipes
            // to Pipes without regard to case, and test_type comes back as Clearance.
            var created = Ok("create_clash_test", new { name = "Pipes", test_type = "clearance", tolerance = 0.05 });

            Assert.Equal("Clearance", created.Value<string>("test_type"));
            Assert.Equal(0.05, created.Value<double>("tolerance"));
            Assert.Equal("Pipes", Ok("run_clash_test", new { test_name = "pipes" }).Value<string>("test_name"));
            Assert.Equal("Pipes", Ok("run_clash_test", new { test_index = 1 }).Value<string>("test_name"));
            Assert.Equal("Missing required parameter: name", Fail("create_clash_test", new { test_type = "hard" }));
        }

        [Fact]
        public void RunCountsResultsAndMarksTheTestRun()
        {
            // Hard 1 holds two results, so result_count is 2.
            var run = Ok("run_clash_test", new { test_index = 0 });

            Assert.Equal(2, run.Value<int>("result_count"));
            Assert.Equal("Done", run.Value<string>("status"));
            Assert.StartsWith("Clash test not found", Fail("run_clash_test", new { test_name = "Walls" }));
        }

        [Fact]
        public void ResultsCarryItemsPointAndTimesAndFilter()
        {
            var all = Ok("get_clash_results", new { test_index = 0 });
            var first = all["results"][0];
            // Only R2 is set to Active, yet total_results stays 2. The total therefore counts
            // results before the status filter, while results holds only the filtered list.
            var active = Ok("get_clash_results", new { test_index = 0, status_filter = "active" });

            Assert.Equal("Slab", first["item_a"].Value<string>("display_name"));
            Assert.Equal(test.Column.InstanceGuid.ToString(), first["item_b"].Value<string>("instance_guid"));
            // Numbers reads x, y, z in order, matching R1's centre.
            Assert.Equal(new[] { 0.5, 1, 0.3 }, Numbers(first["clash_point"]));
            Assert.NotEmpty(first.Value<string>("created_time"));
            Assert.Equal("R2", active["results"].Single().Value<string>("display_name"));
            Assert.Equal(2, active.Value<int>("total_results"));
            // max_results caps what is returned, not the total.
            Assert.Equal(1, Ok("get_clash_results", new { test_index = 0, max_results = 1 }).Value<int>("returned"));
        }

        [Fact]
        public void ApprovedStatusIsReadBack()
        {
            // The first result is R1, whose status TestDocument leaves unset.
            var guid = Ok("get_clash_results", new { test_index = 0 })["results"][0].Value<string>("guid");

            Ok("update_clash_result_status", new { test_index = 0, result_guid = guid, new_status = "approved" });

            var approved = Ok("get_clash_results", new { test_index = 0, status_filter = "approved" })["results"].Single();
            Assert.Equal(guid, approved.Value<string>("guid"));
            // Approving a result also gives it an approved_time, which the approved filter returns
            // along with it.
            Assert.NotNull(approved["approved_time"]);
        }

        [Fact]
        public void StatusUpdateErrors()
        {
            // Here only result_guid is absent, yet the message still lists both required names.
            Assert.Equal("Missing required parameters: result_guid, new_status", Fail("update_clash_result_status", new { test_index = 0, new_status = "new" }));
            // done is rejected as a status even though g would also fail lookup, so the status is
            // checked first; new is accepted, and the unknown GUID g then fails.
            Assert.StartsWith("Invalid status", Fail("update_clash_result_status", new { test_index = 0, result_guid = "g", new_status = "done" }));
            Assert.Equal("Clash result not found with GUID: g", Fail("update_clash_result_status", new { test_index = 0, result_guid = "g", new_status = "new" }));
        }

        [Fact]
        public void ReportIsWrittenAsHtmlOrJson()
        {
            // Both reports go to a fixed folder under the temp directory, created if needed, so
            // repeated runs overwrite the same files.
            var folder = Path.Combine(Path.GetTempPath(), "navis-bridge-tests");
            Directory.CreateDirectory(folder);
            var html = Path.Combine(folder, "clashes.html");
            var json = Path.Combine(folder, "clashes.json");

            // Without format, the file read back is HTML with a table cell per result name. With
            // json, the results array keeps the order R1, R2.
            Ok("export_clash_report", new { test_index = 0, output_path = html });
            Ok("export_clash_report", new { test_index = 0, output_path = json, format = "json" });

            Assert.Contains("<td>R2</td>", File.ReadAllText(html));
            Assert.Equal(new[] { "R1", "R2" }, JObject.Parse(File.ReadAllText(json))["results"].Select(r => r.Value<string>("name")));
            Assert.Equal("Missing required parameter: output_path", Fail("export_clash_report", new { test_index = 0 }));
        }
    }
}
