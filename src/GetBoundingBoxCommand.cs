/*
 * Computes one axis-aligned box that encloses either the current selection or a single item found
 * by NavisHelper.FindModelItem from the parameters. Each item's box is folded into running minimum
 * and maximum coordinates. The result reports min, max, size, center and item count, or an error
 * response when nothing usable is found.
 */
using Autodesk.Navisworks.Api;
using NavisMCPBridge.Models;
using Newtonsoft.Json.Linq;

namespace NavisMCPBridge.Commands
{
    /// <summary>
    /// 指定ModelItemまたは現在の選択アイテム群のバウンディングボックスを返す。
    /// </summary>
    public class GetBoundingBoxCommand : INavisCommand
    {
        public string Name => "get_bounding_box";

        public McpResponse Execute(JObject? parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            // A missing or null use_selection counts as false, so looking up one item from the
            // parameters is the default.
            bool useSelection = parameters?.Value<bool?>("use_selection") ?? false;
            ModelItemCollection items;

            if (useSelection)
            {
                items = doc.CurrentSelection.SelectedItems;
                if (items.Count == 0)
                    return McpResponse.Error("", "No items selected");
            }
            else
            {
                var item = NavisHelper.FindModelItem(doc, parameters);
                if (item == null)
                    return McpResponse.Error("", "Model item not found");
                items = new ModelItemCollection();
                items.Add(item);
            }

            // Minimums start at the largest double and maximums at the smallest, so the first
            // valid box replaces every value. For example, boxes (0,0,0)-(2,2,2) and
            // (1,-1,0)-(3,1,4) give min (0,-1,0), max (3,2,4), size (3,3,4) and center
            // (1.5,0.5,2).
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

            foreach (ModelItem item in items)
            {
                var bbox = item.BoundingBox();
                if (bbox == null || bbox.IsEmpty) continue;

                if (bbox.Min.X < minX) minX = bbox.Min.X;
                if (bbox.Min.Y < minY) minY = bbox.Min.Y;
                if (bbox.Min.Z < minZ) minZ = bbox.Min.Z;
                if (bbox.Max.X > maxX) maxX = bbox.Max.X;
                if (bbox.Max.Y > maxY) maxY = bbox.Max.Y;
                if (bbox.Max.Z > maxZ) maxZ = bbox.Max.Z;
            }

            // minX keeps its start value only when every box was null or empty.
            if (minX == double.MaxValue)
                return McpResponse.Error("", "No valid bounding boxes found");

            // item_count is the size of the input collection, so it also counts items whose box
            // was skipped.
            var result = new JObject
            {
                ["min"] = new JObject { ["x"] = minX, ["y"] = minY, ["z"] = minZ },
                ["max"] = new JObject { ["x"] = maxX, ["y"] = maxY, ["z"] = maxZ },
                ["size"] = new JObject { ["x"] = maxX - minX, ["y"] = maxY - minY, ["z"] = maxZ - minZ },
                ["center"] = new JObject
                {
                    ["x"] = (minX + maxX) / 2.0,
                    ["y"] = (minY + maxY) / 2.0,
                    ["z"] = (minZ + maxZ) / 2.0
                },
                ["item_count"] = items.Count
            };

            return McpResponse.Ok("", "Bounding box computed", result);
        }
    }
}
