/*
 * Reports each item in the current selection with its names, instance GUID, geometry and hidden
 * flags, and, when available, its bounding box corners. An empty selection is not an error: it
 * returns a count of zero and an empty list.
 */
using System;
using System.Linq;
using Autodesk.Navisworks.Api;
using NavisMCPBridge.Models;
using Newtonsoft.Json.Linq;

namespace NavisMCPBridge.Commands
{
    /// <summary>
    /// 現在Navisworks上で選択されているアイテムを返す。
    /// </summary>
    public class GetSelectedItemsCommand : INavisCommand
    {
        public string Name => "get_selected_items";

        public McpResponse Execute(JObject? parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            var selected = doc.CurrentSelection.SelectedItems;
            var items = new JArray();

            // Output order follows the order of the selection collection.
            foreach (ModelItem item in selected)
            {
                var info = new JObject
                {
                    ["display_name"] = item.DisplayName,
                    ["class_display_name"] = item.ClassDisplayName,
                    ["instance_guid"] = item.InstanceGuid.ToString(),
                    ["has_geometry"] = item.HasGeometry,
                    ["is_hidden"] = item.IsHidden
                };

                // bounding boxも付ける
                var bbox = item.BoundingBox();
                // A null or empty box leaves out the bounding_box field, so clients must treat
                // that field as optional.
                if (bbox != null && !bbox.IsEmpty)
                {
                    // Corners are given as flat min and max fields, unlike the nested objects of
                    // get_bounding_box.
                    info["bounding_box"] = new JObject
                    {
                        ["min_x"] = bbox.Min.X,
                        ["min_y"] = bbox.Min.Y,
                        ["min_z"] = bbox.Min.Z,
                        ["max_x"] = bbox.Max.X,
                        ["max_y"] = bbox.Max.Y,
                        ["max_z"] = bbox.Max.Z
                    };
                }

                items.Add(info);
            }

            var data = new JObject
            {
                ["count"] = items.Count,
                ["items"] = items
            };

            return McpResponse.Ok("", $"{items.Count} item(s) selected", data);
        }
    }
}
