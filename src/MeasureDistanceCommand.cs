/*
 * Measures the straight-line distance between two points. The points are either given as
 * coordinates or taken as the centers of the bounding boxes of two items looked up by GUID. The
 * result holds the 3D Euclidean distance, the distance projected onto the XY plane, and the
 * per-axis deltas from A to B, all in the document's units. Point mode wins whenever both point
 * objects are present, and the GUID parameters are then ignored.
 */
using System;
using Autodesk.Navisworks.Api;
using Newtonsoft.Json.Linq;
using NavisMCPBridge.Models;

namespace NavisMCPBridge.Commands
{
    /// <summary>
    /// Calculates 3D distance between two points or two model items.
    /// </summary>
    public class MeasureDistanceCommand : INavisCommand
    {
        public string Name => "measure_distance";

        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            // measure_distance supports two modes:
            // 1) From arbitrary points: { point_a: {x,y,z}, point_b: {x,y,z} }
            // 2) Between two items by GUID: { guid_a: "...", guid_b: "..." }

            Point3D pointA, pointB;

            // Both point objects must be present for point mode. Supplying only one falls through
            // to GUID mode, which fails if no GUIDs are given.
            var pa = parameters?.Value<JObject>("point_a");
            var pb = parameters?.Value<JObject>("point_b");

            if (pa != null && pb != null)
            {
                // Mode 1: raw points
                pointA = new Point3D(
                    pa.Value<double>("x"),
                    pa.Value<double>("y"),
                    pa.Value<double>("z"));
                pointB = new Point3D(
                    pb.Value<double>("x"),
                    pb.Value<double>("y"),
                    pb.Value<double>("z"));
            }
            else
            {
                // Mode 2: by GUID
                string guidA = parameters?.Value<string>("guid_a");
                string guidB = parameters?.Value<string>("guid_b");

                if (string.IsNullOrEmpty(guidA) || string.IsNullOrEmpty(guidB))
                    return McpResponse.Error("", "Provide either point_a/point_b or guid_a/guid_b");

                // Both lookups run before either result is checked. If both fail, the error
                // reports item A.
                ModelItem itemA = NavisHelper.FindByGuid(doc, guidA);
                ModelItem itemB = NavisHelper.FindByGuid(doc, guidB);

                if (itemA == null)
                    return McpResponse.Error("", "Item A not found: " + guidA);
                if (itemB == null)
                    return McpResponse.Error("", "Item B not found: " + guidB);

                // Compute bounding boxes and use center points
                var boundsA = itemA.BoundingBox();
                var boundsB = itemB.BoundingBox();

                if (boundsA == null || boundsA.IsEmpty ||
                    boundsB == null || boundsB.IsEmpty)
                    return McpResponse.Error("", "One or both items have no bounding box");

                // The center is the midpoint of each axis. For example, Min (0,0,0) and Max
                // (2,4,6) give (1,2,3).
                pointA = new Point3D(
                    (boundsA.Min.X + boundsA.Max.X) / 2.0,
                    (boundsA.Min.Y + boundsA.Max.Y) / 2.0,
                    (boundsA.Min.Z + boundsA.Max.Z) / 2.0);
                pointB = new Point3D(
                    (boundsB.Min.X + boundsB.Max.X) / 2.0,
                    (boundsB.Min.Y + boundsB.Max.Y) / 2.0,
                    (boundsB.Min.Z + boundsB.Max.Z) / 2.0);
            }

            // Calculate distances
            double dx = pointB.X - pointA.X;
            double dy = pointB.Y - pointA.Y;
            double dz = pointB.Z - pointA.Z;

            // For example, A (0,0,0) and B (3,4,12) give dx 3, dy 4, dz 12, so dist3D = sqrt(9 +
            // 16 + 144) = 13. dist2D drops dz, giving sqrt(25) = 5.
            double dist3D = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            double dist2D = Math.Sqrt(dx * dx + dy * dy);

            var data = new JObject
            {
                ["point_a"] = new JObject { ["x"] = pointA.X, ["y"] = pointA.Y, ["z"] = pointA.Z },
                ["point_b"] = new JObject { ["x"] = pointB.X, ["y"] = pointB.Y, ["z"] = pointB.Z },
                ["distance_3d"] = dist3D,
                ["distance_2d"] = dist2D,
                ["delta"] = new JObject { ["dx"] = dx, ["dy"] = dy, ["dz"] = dz },
                ["units"] = doc.Units.ToString()
            };

            // The message rounds to four decimals, while the data object keeps the full double
            // values.
            return McpResponse.Ok("", $"3D distance: {dist3D:F4} {doc.Units}", data);
        }
    }
}
