/*
 * Builds one JSON entry per model in the active document. Each entry holds a running index, the
 * file name, the root item's display and class names, the number of items in its hierarchy, and
 * its bounding box when that box is non-empty. A model without a root item still gets an entry,
 * with null names and total_items 0.
 */
using System;
using System.Linq;
using Autodesk.Navisworks.Api;
using Newtonsoft.Json.Linq;
using NavisMCPBridge.Models;

namespace NavisMCPBridge.Commands
{
    /// <summary>
    /// Lists all loaded models with basic metadata.
    /// </summary>
    public class ListModelsCommand : INavisCommand
    {
        public string Name => "list_models";

        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            var models = new JArray();
            // The index counts up from 0 in the order the foreach enumerates doc.Models.
            int index = 0;

            foreach (Model model in doc.Models)
            {
                var entry = new JObject
                {
                    ["index"] = index++,
                    ["file_name"] = model.FileName,
                    ["root_display_name"] = model.RootItem?.DisplayName,
                    ["class_display_name"] = model.RootItem?.ClassDisplayName
                };

                var descendants = model.RootItem?.DescendantsAndSelf;
                // Count() walks the entire sequence, so the cost of this line grows with the size
                // of each model's hierarchy.
                entry["total_items"] = descendants != null ? descendants.Count() : 0;

                var bounds = model.RootItem?.BoundingBox();
                // The bounding_box key is left out entirely, rather than set to null, when there
                // is no usable box.
                if (bounds != null && !bounds.IsEmpty)
                {
                    entry["bounding_box"] = new JObject
                    {
                        ["min_x"] = bounds.Min.X,
                        ["min_y"] = bounds.Min.Y,
                        ["min_z"] = bounds.Min.Z,
                        ["max_x"] = bounds.Max.X,
                        ["max_y"] = bounds.Max.Y,
                        ["max_z"] = bounds.Max.Z
                    };
                }

                models.Add(entry);
            }

            var data = new JObject
            {
                ["count"] = doc.Models.Count,
                ["models"] = models
            };

            // This count equals the number of entries added above, because every model gets an
            // entry.
            return McpResponse.Ok("", $"{doc.Models.Count} model(s) loaded", data);
        }
    }
}
