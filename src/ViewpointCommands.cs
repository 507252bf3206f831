/*
 * Saved viewpoint and camera commands on the active document, each taking JSON parameters and
 * returning an McpResponse. Listing walks the saved viewpoint tree depth first into a flat array
 * of viewpoints and folders, each with a slash-joined path. Reading the current view reports
 * position, the rotation quaternion, a view direction derived from it and projection details.
 * Setting the view either restores a saved viewpoint found by GUID or by name, or edits a copy of
 * the current viewpoint and writes it back with CopyFrom. Creating stores the current view under a
 * given name, and deleting removes an item by GUID from the top level only.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.DocumentParts;
using Newtonsoft.Json.Linq;
using NavisMCPBridge.Core;
using NavisMCPBridge.Models;
using System;

namespace NavisMCPBridge.Commands
{
    public class ListSavedViewpointsCommand : INavisCommand
    {
        public string Name => "list_saved_viewpoints";

        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            // Folders are added as entries too, so count covers viewpoints and folders together.
            var results = new JArray();
            // An empty parent path marks the root, where an item's path is just its own display
            // name.
            CollectViewpoints(doc.SavedViewpoints.Value, results, "");

            var data = new JObject
            {
                ["count"] = results.Count,
                ["viewpoints"] = results
            };

            return McpResponse.Ok("", $"{results.Count} saved viewpoint(s)", data);
        }

        /// <summary>
        /// Pre-order walk: a folder is added before its contents, so it always precedes them in the
        /// output. Items that are neither a SavedViewpoint nor a FolderItem are skipped, along with
        /// anything under them.
        /// </summary>
        private void CollectViewpoints(SavedItemCollection items, JArray output, string parentPath)
        {
            foreach (SavedItem item in items)
            {
                // Example: viewpoint North inside folder Level 1 gets the path "Level 1 / North",
                // and the folder itself gets "Level 1".
                var currentPath = string.IsNullOrEmpty(parentPath)
                    ? item.DisplayName
                    : $"{parentPath} / {item.DisplayName}";

                var savedViewpoint = item as SavedViewpoint;
                if (savedViewpoint != null)
                {
                    var vpObj = new JObject
                    {
                        ["display_name"] = savedViewpoint.DisplayName,
                        ["guid"] = savedViewpoint.Guid.ToString(),
                        ["path"] = currentPath
                    };

                    // Without a Viewpoint the entry keeps only display_name, guid and path.
                    var viewpoint = savedViewpoint.Viewpoint;
                    if (viewpoint != null)
                    {
                        vpObj["position"] = new JObject
                        {
                            ["x"] = viewpoint.Position.X,
                            ["y"] = viewpoint.Position.Y,
                            ["z"] = viewpoint.Position.Z
                        };
                        vpObj["has_focal_distance"] = viewpoint.HasFocalDistance;
                        vpObj["projection"] = viewpoint.Projection.ToString();
                        // linear_speed appears only when the viewpoint has one, so its absence
                        // means no speed is set rather than a speed of zero.
                        if (viewpoint.HasLinearSpeed)
                            vpObj["linear_speed"] = viewpoint.LinearSpeed;
                    }

                    output.Add(vpObj);
                }
                else
                {
                    var folder = item as FolderItem;
                    if (folder != null)
                    {
                        output.Add(new JObject
                        {
                            ["display_name"] = folder.DisplayName,
                            ["guid"] = folder.Guid.ToString(),
                            ["path"] = currentPath,
                            ["is_folder"] = true
                        });

                        // The folder's path becomes the prefix for its children, adding one
                        // segment per level of nesting.
                        CollectViewpoints(folder.Children, output, currentPath);
                    }
                }
            }
        }
    }

    public class GetCurrentViewpointCommand : INavisCommand
    {
        public string Name => "get_current_viewpoint";

        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            // A null Value is answered with an error before any field is read.
            var viewpoint = doc.CurrentViewpoint.Value;
            if (viewpoint == null)
                return McpResponse.Error("", "No current viewpoint");

            var data = new JObject
            {
                ["position"] = new JObject
                {
                    ["x"] = viewpoint.Position.X,
                    ["y"] = viewpoint.Position.Y,
                    ["z"] = viewpoint.Position.Z
                },
                ["projection"] = viewpoint.Projection.ToString()
            };

            // Rotation as quaternion
            var rot = viewpoint.Rotation;
            // The keys a, b, c, d match those set_current_viewpoint reads. The direction below
            // assumes a unit-length quaternion. For example, a half turn about Y, (0, 1, 0, 0),
            // gives x = 0, y = 0 and z = 2·1 − 1 = 1, so the camera looks along +Z.
            data["rotation"] = new JObject
            {
                ["a"] = rot.A,
                ["b"] = rot.B,
                ["c"] = rot.C,
                ["d"] = rot.D
            };

            // The camera looks along its local -Z axis turned by the rotation (A, B, C the vector
            // part, D the scalar); the identity rotation gives (0, 0, -1).
            data["view_direction"] = new JObject
            {
                ["x"] = -2 * (rot.A * rot.C + rot.B * rot.D),
                ["y"] = 2 * (rot.A * rot.D - rot.B * rot.C),
                ["z"] = 2 * (rot.A * rot.A + rot.B * rot.B) - 1
            };

            // Height field or focal distance
            if (viewpoint.Projection == ViewpointProjection.Perspective)
            {
                // Focal distance is reported only for perspective views that have one.
                // height_field is written in both branches, so it is always present.
                if (viewpoint.HasFocalDistance)
                    data["focal_distance"] = viewpoint.FocalDistance;
                data["height_field"] = viewpoint.HeightField;
            }
            else
            {
                data["height_field"] = viewpoint.HeightField;
            }

            if (viewpoint.HasLinearSpeed)
                data["linear_speed"] = viewpoint.LinearSpeed;

            return McpResponse.Ok("", "Current viewpoint retrieved", data);
        }
    }

    public class SetCurrentViewpointCommand : INavisCommand
    {
        public string Name => "set_current_viewpoint";

        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            // Check for saved viewpoint GUID first
            var viewpointGuid = parameters?.Value<string>("viewpoint_guid");
            // Precedence: a non-empty viewpoint_guid wins and every other parameter is ignored.
            // viewpoint_name comes next. The individual properties are applied only when both are
            // absent or empty.
            if (!string.IsNullOrEmpty(viewpointGuid))
            {
                return RestoreSavedViewpoint(doc, viewpointGuid);
            }

            // Check for saved viewpoint name
            var viewpointName = parameters?.Value<string>("viewpoint_name");
            if (!string.IsNullOrEmpty(viewpointName))
            {
                return RestoreSavedViewpointByName(doc, viewpointName);
            }

            // Otherwise, set current viewpoint properties
            try
            {
                // Edits go to the object returned by CreateCopy and reach the document through
                // CopyFrom only after every parameter has been read. A null current viewpoint
                // makes this line throw, and the catch below turns that into an error.
                var currentVp = doc.CurrentViewpoint.Value.CreateCopy();

                // Set position if provided
                var pos = parameters?.Value<JObject>("position");
                // Position and rotation are each replaced as a whole, never merged axis by axis
                // with the current values.
                if (pos != null)
                {
                    var x = pos.Value<double>("x");
                    var y = pos.Value<double>("y");
                    var z = pos.Value<double>("z");
                    currentVp.Position = new Point3D(x, y, z);
                }

                // Set rotation as quaternion if provided
                var rot = parameters?.Value<JObject>("rotation");
                if (rot != null)
                {
                    var a = rot.Value<double>("a");
                    var b = rot.Value<double>("b");
                    var c = rot.Value<double>("c");
                    var d = rot.Value<double>("d");
                    // The four values go straight to Rotation3D in a, b, c, d order, with no
                    // normalising here.
                    currentVp.Rotation = new Rotation3D(a, b, c, d);
                }

                // Set projection if provided
                var projection = parameters?.Value<string>("projection");
                if (!string.IsNullOrEmpty(projection))
                {
                    // Matching ignores case. Any other value leaves the projection as it was and
                    // raises no error.
                    switch (projection.ToLower())
                    {
                        case "perspective":
                            currentVp.Projection = ViewpointProjection.Perspective;
                            break;
                        case "orthographic":
                            currentVp.Projection = ViewpointProjection.Orthographic;
                            break;
                    }
                }

                // Focal distance if provided
                var focalDist = parameters?.Value<double?>("focal_distance");
                // Read as double? so that an absent value can be told apart from zero. Only a
                // present value is written.
                if (focalDist.HasValue)
                {
                    currentVp.FocalDistance = focalDist.Value;
                }

                // Apply the modified viewpoint
                doc.CurrentViewpoint.CopyFrom(currentVp);

                // Position and projection are echoed from the edited copy, not read again from the
                // document.
                var result = new JObject
                {
                    ["position"] = new JObject
                    {
                        ["x"] = currentVp.Position.X,
                        ["y"] = currentVp.Position.Y,
                        ["z"] = currentVp.Position.Z
                    },
                    ["projection"] = currentVp.Projection.ToString()
                };

                return McpResponse.Ok("", "Viewpoint updated", result);
            }
            catch (Exception ex)
            {
                return McpResponse.Error("", $"Failed to set viewpoint: {ex.Message}");
            }
        }

        private McpResponse RestoreSavedViewpoint(Autodesk.Navisworks.Api.Document doc, string guidStr)
        {
            var found = FindSavedViewpointByGuid(doc.SavedViewpoints.Value, guidStr);
            if (found == null)
                return McpResponse.Error("", $"Saved viewpoint not found with GUID: {guidStr}");

            // The saved view is applied by assigning it as CurrentSavedViewpoint. This reply
            // echoes only the name, while the by-name path also returns the GUID.
            doc.SavedViewpoints.CurrentSavedViewpoint = found;

            return McpResponse.Ok("", $"Restored saved viewpoint: {found.DisplayName}",
                new JObject { ["viewpoint_name"] = found.DisplayName });
        }

        private McpResponse RestoreSavedViewpointByName(Autodesk.Navisworks.Api.Document doc, string name)
        {
            var found = FindSavedViewpointByName(doc.SavedViewpoints.Value, name);
            if (found == null)
                return McpResponse.Error("", $"Saved viewpoint not found with name: {name}");

            doc.SavedViewpoints.CurrentSavedViewpoint = found;

            return McpResponse.Ok("", $"Restored saved viewpoint: {found.DisplayName}",
                new JObject { ["viewpoint_name"] = found.DisplayName, ["viewpoint_guid"] = found.Guid.ToString() });
        }

        /// <summary>
        /// Depth-first search that returns the first match in document order. Comparison is exact
        /// string equality against Guid.ToString(), which yields lowercase hyphenated text, so an
        /// uppercase or braced GUID string does not match.
        /// </summary>
        private SavedViewpoint FindSavedViewpointByGuid(SavedItemCollection items, string guidStr)
        {
            foreach (SavedItem item in items)
            {
                var savedVp = item as SavedViewpoint;
                if (savedVp != null && savedVp.Guid.ToString() == guidStr)
                    return savedVp;

                var folder = item as FolderItem;
                if (folder != null)
                {
                    var found = FindSavedViewpointByGuid(folder.Children, guidStr);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Same walk as the GUID search, but names are compared ordinally, ignoring case. With
        /// duplicate names the first in depth-first order wins. A folder with a matching name is
        /// searched into, never returned.
        /// </summary>
        private SavedViewpoint FindSavedViewpointByName(SavedItemCollection items, string name)
        {
            foreach (SavedItem item in items)
            {
                var savedVp = item as SavedViewpoint;
                if (savedVp != null && savedVp.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return savedVp;

                var folder = item as FolderItem;
                if (folder != null)
                {
                    var found = FindSavedViewpointByName(folder.Children, name);
                    if (found != null) return found;
                }
            }
            return null;
        }
    }

    public class CreateSavedViewpointCommand : INavisCommand
    {
        public string Name => "create_saved_viewpoint";

        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            // Null or empty names are refused. A name already used by another saved viewpoint is
            // not checked, so duplicates can be created, and name lookups then find the first of
            // them.
            var name = parameters?.Value<string>("name");
            if (string.IsNullOrEmpty(name))
                return McpResponse.Error("", "Missing required parameter: name");

            try
            {
                var currentVp = doc.CurrentViewpoint.Value.CreateCopy();
                // The new saved viewpoint is built from a copy of the current view and named
                // before being added.
                var savedVp = new SavedViewpoint(currentVp);
                savedVp.DisplayName = name;

                doc.SavedViewpoints.AddCopy(savedVp);

                return McpResponse.Ok("", $"Saved viewpoint created: {name}",
                    new JObject { ["name"] = name, ["guid"] = savedVp.Guid.ToString() });
            }
            catch (Exception ex)
            {
                return McpResponse.Error("", $"Failed to create saved viewpoint: {ex.Message}");
            }
        }
    }

    public class DeleteSavedViewpointCommand : INavisCommand
    {
        public string Name => "delete_saved_viewpoint";

        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            var guidStr = parameters?.Value<string>("viewpoint_guid");
            if (string.IsNullOrEmpty(guidStr))
                return McpResponse.Error("", "Missing required parameter: viewpoint_guid");

            try
            {
                // Find the item index at root level
                var index = FindSavedViewpointIndex(doc.SavedViewpoints.Value, guidStr);
                if (index < 0)
                    return McpResponse.Error("", $"Saved viewpoint not found with GUID: {guidStr}");

                // RemoveAt takes a position within the top-level collection, so an item inside a
                // folder is reported as not found and nothing is removed.
                doc.SavedViewpoints.RemoveAt(index);

                return McpResponse.Ok("", "Saved viewpoint deleted",
                    new JObject { ["deleted_guid"] = guidStr });
            }
            catch (Exception ex)
            {
                return McpResponse.Error("", $"Failed to delete viewpoint: {ex.Message}");
            }
        }

        /// <summary>
        /// Compares every top-level item, folders included, so a folder's GUID selects that folder.
        /// Returns -1 when nothing matches. Uses the same exact, case-sensitive string comparison
        /// as the GUID lookup in set_current_viewpoint.
        /// </summary>
        private int FindSavedViewpointIndex(SavedItemCollection items, string guidStr)
        {
            int i = 0;
            foreach (SavedItem item in items)
            {
                if (item.Guid.ToString() == guidStr)
                    return i;
                i++;
            }
            return -1;
        }
    }
}
