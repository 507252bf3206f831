/*
 * Two TimeLiner commands, each reading JSON parameters and returning an McpResponse for the active
 * document. Playback goes through the LcTlSimulationHelper singleton: it tries to switch the
 * simulation GUI on, maps an action word to one helper call, then reports the resulting state and,
 * when it can be read, the simulation time. Setup works on the DocumentTimeliner supplied by
 * TimelinerHelper. It adds whichever of the Construct, Demolish and Temporary task types are
 * missing by display name. It then walks the whole task tree and gives each untyped task a default
 * type, replacing the task in place with an edited copy. Both commands wrap their work in try
 * blocks that turn exceptions into error responses.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Interop;
using Autodesk.Navisworks.Api.Timeliner;
using Newtonsoft.Json.Linq;
using NavisMCPBridge.Core;
using NavisMCPBridge.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace NavisMCPBridge.Commands
{
    /// <summary>
    /// Playback control for TimeLiner simulation.
    /// Uses LcTlSimulationHelper API for interop-level control.
    /// </summary>
    public class PlayTimelinerCommand : INavisCommand
    {
        public string Name => "play_timeliner";

        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            // A missing action, or null parameters, means play. The raw value is echoed in the
            // response's action field, while matching below uses its lowercase form, so "Pause"
            // both works and comes back as "Pause".
            var action = parameters?.Value<string>("action") ?? "play";

            try
            {
                // Use the LcTlSimulationHelper for playback control
                var simHelper = LcTlSimulationHelper.Instance;
                if (simHelper == null)
                    return McpResponse.Error("", "SimulationHelper not available. Open TimeLiner panel first.");

                // Ensure GUI is active for the simulation
                try
                {
                    // Switching the GUI on is best effort: any exception here is swallowed and the
                    // playback call is still attempted.
                    if (!simHelper.IsGUIActive())
                    {
                        simHelper.SetGUIActive(true);
                    }
                }
                catch
                {
                    // May not be supported in all versions
                }

                string message;
                // Each case makes exactly one helper call. The pairs stop/reset,
                // wind/fast_forward, step/step_forward and reverse_step/step_back are aliases for
                // the same call. ToLower uses the current culture.
                switch (action.ToLower())
                {
                    case "play":
                        simHelper.Play();
                        message = "TimeLiner simulation playing";
                        break;
                    case "pause":
                        simHelper.Pause();
                        message = "TimeLiner simulation paused";
                        break;
                    case "stop":
                    case "reset":
                        simHelper.Stop();
                        message = "TimeLiner simulation stopped";
                        break;
                    case "rewind":
                        simHelper.ReverseWind();
                        message = "TimeLiner simulation rewound";
                        break;
                    case "wind":
                    case "fast_forward":
                        simHelper.Wind();
                        message = "TimeLiner simulation fast-forwarding";
                        break;
                    case "step":
                    case "step_forward":
                        simHelper.Step();
                        message = "TimeLiner stepped forward";
                        break;
                    case "reverse_step":
                    case "step_back":
                        simHelper.ReverseStep();
                        message = "TimeLiner stepped back";
                        break;
                    case "reverse_play":
                        simHelper.ReversePlay();
                        message = "TimeLiner playing in reverse";
                        break;
                    default:
                        // An unrecognised action returns from here, so no helper call is made and
                        // no state is read.
                        return McpResponse.Error("", $"Invalid action. Use: play, pause, stop, rewind, wind, step, step_back, reverse_play");
                }

                // Get current simulation state
                var state = simHelper.GetSimulationState();
                // State is read after the call above and sent as its ToString text, next to the
                // action exactly as it was received.
                var stateResult = new JObject
                {
                    ["action"] = action,
                    ["state"] = state.ToString()
                };

                // Get simulation time if available
                try
                {
                    // Time is written as 24-hour text, so 2:05 pm appears as 14:05:00. If reading
                    // the time throws, the field is simply left out and the call still succeeds.
                    var simTime = simHelper.GetSimulationTime();
                    stateResult["simulation_time"] = simTime.ToString("yyyy-MM-dd HH:mm:ss");
                }
                catch
                {
                    // May not be available
                }

                return McpResponse.Ok("", message, stateResult);
            }
            catch (Exception ex)
            {
                // Any other failure, including one thrown by the playback call itself, becomes an
                // error response carrying the exception message.
                return McpResponse.Error("", $"Failed to control simulation: {ex.Message}. Make sure TimeLiner panel is open.");
            }
        }
    }

    /// <summary>
    /// Sets up a basic simulation with task types and default assignments.
    /// Creates standard Construct/Demolish/Temporary task types and assigns them to tasks.
    /// </summary>
    public class SetupTimelinerSimulationCommand : INavisCommand
    {
        public string Name => "setup_timeliner_simulation";

        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            // A null result stops the command before any parameter is read.
            var timeliner = TimelinerHelper.Get(doc);
            if (timeliner == null)
                return McpResponse.Error("", "TimeLiner not available");

            // Any string is accepted as the default type and is written to tasks exactly as given.
            var defaultType = parameters?.Value<string>("default_type") ?? "Construct";

            try
            {
                // Holds one entry per task type added by this call, so a second run on the same
                // document reports zero created.
                var created = new JArray();

                // Create task types if they don't exist
                bool hasConstruct = timeliner.SimulationTaskTypeFindByDisplayName("Construct") != null;
                bool hasDemolish = timeliner.SimulationTaskTypeFindByDisplayName("Demolish") != null;
                bool hasTemporary = timeliner.SimulationTaskTypeFindByDisplayName("Temporary") != null;

                // Lookups are by display name only, so an existing type with the same name is kept
                // as it is, even if its appearance settings differ from those below.
                if (!hasConstruct)
                {
                    // Construct: hidden at simulation start, default appearance at task start and
                    // at task end.
                    var constructType = new SimulationTaskType
                    {
                        DisplayName = "Construct",
                        SimulationStartStatus = new SimulationStatus { AppearanceMode = SimulationAppearanceMode.Hidden },
                        StartStatus = new SimulationStatus { AppearanceMode = SimulationAppearanceMode.Default },
                        EndStatus = new SimulationStatus { AppearanceMode = SimulationAppearanceMode.Default }
                    };
                    timeliner.SimulationTaskTypeAddCopy(constructType);
                    created.Add("TaskType: Construct");
                }

                if (!hasDemolish)
                {
                    // Demolish is the reverse: default appearance at simulation start and task
                    // start, hidden at task end.
                    var demolishType = new SimulationTaskType
                    {
                        DisplayName = "Demolish",
                        SimulationStartStatus = new SimulationStatus { AppearanceMode = SimulationAppearanceMode.Default },
                        StartStatus = new SimulationStatus { AppearanceMode = SimulationAppearanceMode.Default },
                        EndStatus = new SimulationStatus { AppearanceMode = SimulationAppearanceMode.Hidden }
                    };
                    timeliner.SimulationTaskTypeAddCopy(demolishType);
                    created.Add("TaskType: Demolish");
                }

                if (!hasTemporary)
                {
                    // Temporary: hidden at simulation start, shown at task start, hidden again at
                    // task end.
                    var tempType = new SimulationTaskType
                    {
                        DisplayName = "Temporary",
                        SimulationStartStatus = new SimulationStatus { AppearanceMode = SimulationAppearanceMode.Hidden },
                        StartStatus = new SimulationStatus { AppearanceMode = SimulationAppearanceMode.Default },
                        EndStatus = new SimulationStatus { AppearanceMode = SimulationAppearanceMode.Hidden }
                    };
                    timeliner.SimulationTaskTypeAddCopy(tempType);
                    created.Add("TaskType: Temporary");
                }

                // Assign task types to tasks
                int assigned = 0;
                // The walk starts at the root task list with no parent group. assigned is passed
                // by ref so counts from every depth add up to one total.
                AssignTaskTypes(timeliner, timeliner.Tasks, null, defaultType, ref assigned);

                return McpResponse.Ok("",
                    $"Simulation setup complete. Created: {created.Count}, Assigned '{defaultType}' to {assigned} task(s)",
                    new JObject
                    {
                        ["created"] = created,
                        ["default_type"] = defaultType,
                        ["tasks_assigned"] = assigned
                    });
            }
            catch (Exception ex)
            {
                return McpResponse.Error("", $"Failed to setup simulation: {ex.Message}");
            }
        }

        /// <summary>
        /// Walks taskList depth first, giving typeName to each task whose type name is null or
        /// empty and counting those replacements in assigned. Tasks that already carry a type keep
        /// it, but their children are still visited. Example: root [A untyped, B typed with child C
        /// untyped] replaces A at root index 0 and C at index 0 under B, leaving assigned at 2.
        /// </summary>
        private void AssignTaskTypes(DocumentTimeliner timeliner, System.Collections.IEnumerable taskList, GroupItem parent, string typeName, ref int assigned)
        {
            if (taskList == null) return;

            // index tracks the item's position in taskList, counting non-task items too, because
            // TaskReplaceWithCopy addresses a slot by its position within the parent.
            var index = 0;
            foreach (var item in taskList)
            {
                var task = item as TimelinerTask;
                if (task == null)
                {
                    index++;
                    continue;
                }

                // Only assign if not already assigned
                if (string.IsNullOrEmpty(task.SimulationTaskTypeName))
                {
                    // The task is not edited directly. A copy gets the type name and is put back
                    // into the same slot.
                    var copy = task.CreateCopy();
                    if (copy != null)
                    {
                        copy.SimulationTaskTypeName = typeName;
                        // A null parent means the task sits at the root, which uses the overload
                        // without a group.
                        if (parent != null)
                        {
                            timeliner.TaskReplaceWithCopy(parent, index, copy);
                        }
                        else
                        {
                            timeliner.TaskReplaceWithCopy(index, copy);
                        }
                        // Counted only when CreateCopy returned a copy. A null copy leaves both
                        // the task and the count unchanged.
                        assigned++;
                    }
                }

                // Recurse into child tasks
                if (task.Children.Any())
                {
                    // Children are read from the task as it now stands in the document (the stored
                    // copy after a replace), and that task is passed as the parent.
                    task = (TimelinerTask)(parent != null ? parent.Children : timeliner.Tasks)[index];
                    AssignTaskTypes(timeliner, task.Children, task, typeName, ref assigned);
                }

                // Reached for every task item, whether or not it was replaced or recursed into,
                // keeping index in step with the list.
                index++;
            }
        }
    }
}
