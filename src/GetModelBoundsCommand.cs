/*
 * Computes one axis-aligned box enclosing every loaded model. It takes the per-axis minimum of
 * each root item's Min corner and the per-axis maximum of its Max corner, then derives size and
 * center from the result. Models with no root item, or with a null or empty box, are skipped. If
 * none is left, the command returns an error instead of reporting the sentinel values. Coordinates
 * are reported together with the document's units as a string.
 */
using Autodesk.Navisworks.Api;
using Newtonsoft.Json.Linq;
using NavisMCPBridge.Models;

namespace NavisMCPBridge.Commands
{
    /// <summary>
    /// Gets the overall bounding box of all loaded models.
    /// </summary>
    public class GetModelBoundsCommand : INavisCommand
    {
        public string Name => "get_model_bounds";

        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            if (doc.Models.Count == 0)
                return McpResponse.Error("", "No models loaded");

            // The mins start at double.MaxValue and the maxes at double.MinValue (the most
            // negative finite double), so the first valid box replaces all six values.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

            foreach (Model model in doc.Models)
            {
                if (model.RootItem == null)
                    continue;

                var bounds = model.RootItem.BoundingBox();
                if (bounds == null || bounds.IsEmpty)
                    continue;

                // Each axis is merged independently. For example, boxes spanning x 0..10 and x
                // 5..20 give minX 0 and maxX 20.
                if (bounds.Min.X < minX) minX = bounds.Min.X;
                if (bounds.Min.Y < minY) minY = bounds.Min.Y;
                if (bounds.Min.Z < minZ) minZ = bounds.Min.Z;
                if (bounds.Max.X > maxX) maxX = bounds.Max.X;
                if (bounds.Max.Y > maxY) maxY = bounds.Max.Y;
                if (bounds.Max.Z > maxZ) maxZ = bounds.Max.Z;
            }

            // No model contributed a valid bounding box
            if (minX == double.MaxValue)
                return McpResponse.Error("", "No valid model bounds found");

            // Continuing the example, size.x is 20 - 0 = 20 and center.x is (0 + 20) / 2 = 10.
            // model_count counts every model, including those skipped for having no bounds.
            var data = new JObject
            {
                ["min"] = new JObject { ["x"] = minX, ["y"] = minY, ["z"] = minZ },
                ["max"] = new JObject { ["x"] = maxX, ["y"] = maxY, ["z"] = maxZ },
                ["size"] = new JObject
                {
                    ["x"] = maxX - minX,
                    ["y"] = maxY - minY,
                    ["z"] = maxZ - minZ
                },
                ["center"] = new JObject
                {
                    ["x"] = (minX + maxX) / 2.0,
                    ["y"] = (minY + maxY) / 2.0,
                    ["z"] = (minZ + maxZ) / 2.0
                },
                ["units"] = doc.Units.ToString(),
                ["model_count"] = doc.Models.Count
            };

            return McpResponse.Ok("", "Model bounds computed", data);
        }
    }
}
