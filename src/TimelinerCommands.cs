/*
 * Commands for the document's TimeLiner: listing tasks as a flat, capped list with paths, adding a
 * task with optional dates and attached model items, and moving the simulation to a date. The
 * first two get the TimeLiner through TimelinerHelper and return an error when it gives null. The
 * date command instead goes through the LcTlSimulationHelper singleton. It switches the TimeLiner
 * GUI on if it is off, sets the time, and reads back the time, state and overall range for the
 * response.
 */
using System;
using System.Collections;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Timeliner;
using Autodesk.Navisworks.Api.Interop;
using NavisMCPBridge.Models;
using Newtonsoft.Json.Linq;

namespace NavisMCPBridge.Commands
{
    /// <summary>
    /// Helper to get the DocumentTimeliner from the document.
    /// </summary>
    internal static class TimelinerHelper
    {
        public static DocumentTimeliner Get(Document doc)
        {
            // The "as" cast gives null when the document's TimeLiner is not a DocumentTimeliner,
            // and callers treat that as "not available".
            return doc.Timeliner as DocumentTimeliner;
        }
    }

    /// <summary>
    /// List all TimeLiner tasks.
    /// Parameters: max_results (optional, default 100)
    /// </summary>
    public class ListTimelinerTasksCommand : INavisCommand
    {
        public string Name { get { return "list_timeliner_tasks"; } }

        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null) return McpResponse.Error("", "No active document");

            var timeliner = TimelinerHelper.Get(doc);
            if (timeliner == null)
                return McpResponse.Error("", "TimeLiner plugin not available");

            // A max_results of zero or less yields an empty list, because the cap is checked
            // before the first task is added.
            int maxResults = parameters?.Value<int?>("max_results") ?? 100;
            var results = new JArray();

            CollectTasks(timeliner.Tasks, results, "", maxResults);

            var data = new JObject
            {
                ["count"] = results.Count,
                ["tasks"] = results,
            };
            return McpResponse.Ok("", $"{results.Count} TimeLiner task(s)", data);
        }

        /// <summary>
        /// Depth-first, pre-order collection into one shared array, so the cap counts tasks at
        /// every level together. Example: with max_results 2 and a parent that has three children,
        /// the output holds the parent and its first child. Once the cap is reached, each level
        /// returns at its next loop check.
        /// </summary>
        private void CollectTasks(IEnumerable taskList, JArray output, string parentPath, int maxResults)
        {
            // The null guard lets callers pass a child list that may be missing.
            if (taskList == null) return;
            foreach (var item in taskList)
            {
                if (output.Count >= maxResults) return;
                if (item == null) continue;

                // Non-task items are skipped, and their children are never visited.
                if (item is TimelinerTask task)
                {
                    string path = string.IsNullOrEmpty(parentPath)
                        ? task.DisplayName
                        : $"{parentPath} / {task.DisplayName}";

                    var entry = new JObject
                    {
                        ["display_name"] = task.DisplayName,
                        ["guid"] = task.Guid.ToString(),
                        ["path"] = path,
                        ["simulation_task_type"] = task.SimulationTaskTypeName,
                    };

                    // Each date is written as yyyy-MM-dd with the time of day dropped. An unset
                    // date leaves its key out rather than writing null.
                    if (task.PlannedStartDate.HasValue)
                        entry["planned_start"] = task.PlannedStartDate.Value.ToString("yyyy-MM-dd");
                    if (task.PlannedEndDate.HasValue)
                        entry["planned_end"] = task.PlannedEndDate.Value.ToString("yyyy-MM-dd");
                    if (task.ActualStartDate.HasValue)
                        entry["actual_start"] = task.ActualStartDate.Value.ToString("yyyy-MM-dd");
                    if (task.ActualEndDate.HasValue)
                        entry["actual_end"] = task.ActualEndDate.Value.ToString("yyyy-MM-dd");

                    // The status is always written, unlike the optional dates, progress and cost.
                    entry["task_status"] = task.TaskStatus.ToString();
                    if (task.ProgressPercent.HasValue)
                        entry["progress_percent"] = task.ProgressPercent.Value;
                    if (task.TotalCost.HasValue)
                        entry["total_cost"] = task.TotalCost.Value;

                    var sel = task.Selection;
                    // A missing selection counts as false, not as an error.
                    entry["has_selection"] = sel != null && sel.HasExplicitSelection;
                    entry["has_children"] = task.Children.Any();

                    output.Add(entry);

                    // Recurse into children
                    if (task.Children.Any())
                    {
                        // The child's path extends the parent's, for example "Phase 1 /
                        // Foundations".
                        CollectTasks(task.Children, output, path, maxResults);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Add a new TimeLiner task.
    /// Parameters: name (required), planned_start (optional), planned_end (optional),
    ///  actual_start (optional), actual_end (optional),
    ///  instance_guids (optional array of model item GUIDs to attach)
    /// </summary>
    public class AddTimelinerTaskCommand : INavisCommand
    {
        public string Name { get { return "add_timeliner_task"; } }

        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null) return McpResponse.Error("", "No active document");

            var timeliner = TimelinerHelper.Get(doc);
            if (timeliner == null)
                return McpResponse.Error("", "TimeLiner plugin not available");

            string name = parameters?.Value<string>("name");
            if (string.IsNullOrEmpty(name))
                return McpResponse.Error("", "Missing required parameter: name");

            try
            {
                var task = new TimelinerTask();
                task.DisplayName = name;

                // SimulationTaskTypeName default handling
                try { task.SimulationTaskTypeName = null; } catch { }
                try { task.SimulationTaskTypeName = ""; } catch { }

                // Dates
                var plannedStart = parameters?.Value<string>("planned_start");
                var plannedEnd = parameters?.Value<string>("planned_end");
                var actualStart = parameters?.Value<string>("actual_start");
                var actualEnd = parameters?.Value<string>("actual_end");

                // DateTime.Parse uses the current culture. Unparseable text throws and reaches the
                // outer catch, so the command returns an error and adds no task.
                if (!string.IsNullOrEmpty(plannedStart))
                    task.PlannedStartDate = DateTime.Parse(plannedStart);
                if (!string.IsNullOrEmpty(plannedEnd))
                    task.PlannedEndDate = DateTime.Parse(plannedEnd);
                if (!string.IsNullOrEmpty(actualStart))
                    task.ActualStartDate = DateTime.Parse(actualStart);
                if (!string.IsNullOrEmpty(actualEnd))
                    task.ActualEndDate = DateTime.Parse(actualEnd);

                // Attach model items if provided
                var instanceGuids = parameters?.Value<JArray>("instance_guids");
                if (instanceGuids != null && instanceGuids.Any())
                {
                    // Each array element is read as a string. Non-string elements give whatever
                    // Value<string> yields for them.
                    var guids = instanceGuids.Select(g => g.Value<string>());
                    var itemsFound = NavisHelper.FindByGuids(doc, guids);
                    // GUIDs that match no item are ignored without a message. If none match, the
                    // task is still added, just with no items attached.
                    if (itemsFound.Count > 0)
                    {
                        task.Selection.CopyFrom(itemsFound);
                    }
                }

                // This is the only step that touches the document's TimeLiner. Any failure earlier
                // in the try leaves the document's TimeLiner unchanged.
                timeliner.TaskAddCopy(task);

                // Only the name is returned. The new task's GUID is not reported.
                return McpResponse.Ok("", $"TimeLiner task added: {name}", new JObject
                {
                    ["name"] = name,
                });
            }
            catch (Exception ex)
            {
                return McpResponse.Error("", $"Failed to add task: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Set the simulation date in TimeLiner.
    /// Parameters: date (required, format "yyyy-MM-dd")
    /// </summary>
    public class SetTimelinerDateCommand : INavisCommand
    {
        public string Name { get { return "set_timeliner_date"; } }

        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null) return McpResponse.Error("", "No active document");

            string dateStr = parameters?.Value<string>("date");
            if (string.IsNullOrEmpty(dateStr))
                return McpResponse.Error("", "Missing required parameter: date (format: yyyy-MM-dd)");

            // TryParse accepts any culture-parseable date or time, not only yyyy-MM-dd. A time
            // part is kept here, although the response shows only the date.
            if (!DateTime.TryParse(dateStr, out var simDate))
                return McpResponse.Error("", "Invalid date format. Use yyyy-MM-dd.");

            try
            {
                // Drive the simulation via LcTlSimulationHelper
                var simHelper = LcTlSimulationHelper.Instance;
                if (simHelper == null)
                    return McpResponse.Error("", "SimulationHelper not available. Open TimeLiner panel first.");

                // Ensure GUI is active
                bool wasActive = false;
                // Failures in both GUI calls are ignored, so a helper that cannot report or change
                // GUI state still reaches SetSimulationTime.
                try { wasActive = simHelper.IsGUIActive(); } catch { }
                if (!wasActive) { try { simHelper.SetGUIActive(true); } catch { } }

                // An exception here, unlike in the calls around it, goes to the outer catch and
                // returns an error.
                simHelper.SetSimulationTime(simDate);

                // Get current state so we can also verify
                var state = simHelper.GetSimulationState();

                // Verify the simulation time was set by reading it back
                string timeStr;
                try
                {
                    // The time read back may differ from the requested date. If reading it throws,
                    // the response shows "unknown".
                    timeStr = simHelper.GetSimulationTime().ToString("yyyy-MM-dd HH:mm:ss");
                }
                catch
                {
                    timeStr = "unknown";
                }

                // Also get start/end time of the overall simulation range
                DateTime startTime = DateTime.MinValue;
                // DateTime.MinValue marks "not obtained", so a call that throws or returns
                // MinValue leaves its key out of the response.
                DateTime endTime = DateTime.MinValue;
                try { startTime = simHelper.GetStartTime(); } catch { }
                try { endTime = simHelper.GetEndTime(); } catch { }

                // gui_active reports the GUI state before this command, not after it may have
                // switched the GUI on.
                var resultData = new JObject
                {
                    ["date"] = simDate.ToString("yyyy-MM-dd"),
                    ["simulation_time"] = timeStr,
                    ["state"] = state.ToString(),
                    ["gui_active"] = wasActive,
                };
                if (startTime != DateTime.MinValue)
                    resultData["start_time"] = startTime.ToString("yyyy-MM-dd");
                if (endTime != DateTime.MinValue)
                    resultData["end_time"] = endTime.ToString("yyyy-MM-dd");

                // The message repeats the requested date. Only simulation_time reflects what the
                // helper reported back.
                return McpResponse.Ok("", $"Simulation set to {simDate.ToString("yyyy-MM-dd")}", resultData);
            }
            catch (Exception ex)
            {
                return McpResponse.Error("", $"Failed to set simulation date: {ex.Message}");
            }
        }
    }
}
