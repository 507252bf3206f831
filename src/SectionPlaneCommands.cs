using Autodesk.Navisworks.Api;
using Newtonsoft.Json.Linq;
using NavisMCPBridge.Models;
using System;
using System.Reflection;

namespace NavisMCPBridge.Commands
{
    /// <summary>
    /// Enable a section plane in Navisworks.
    /// Parameters: plane_index (optional, default 0), normal (optional {x,y,z}), alignment (optional: xy, xz, yz), point (optional {x,y,z})
    /// </summary>
    public class EnableSectionPlaneCommand : INavisCommand
    {
        public string Name { get { return "enable_section_plane"; } }

        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null) return McpResponse.Error("", "No active document");

            try
            {
                // A missing or null plane_index selects plane 0. The value goes to the clip plane
                // calls without any range check.
                int planeIndex = parameters?.Value<int?>("plane_index") ?? 0;

                // The edits go to a copy, and they reach the document only through CopyFrom at the
                // end. Every early return before that leaves the view untouched.
                var viewpoint = doc.CurrentViewpoint.Value.CreateCopy();

                // Set up default top-down plane if no normal/point provided
                double nx = 0, ny = 0, nz = 1; // Default: Z-up horizontal plane
                // An explicit normal takes precedence over alignment. Each missing component reads
                // as 0, so {} gives a zero normal.
                var normalObj = parameters?.Value<JObject>("normal");
                if (normalObj != null)
                {
                    nx = normalObj.Value<double>("x");
                    ny = normalObj.Value<double>("y");
                    nz = normalObj.Value<double>("z");
                }
                else
                {
                    // Orthogonal plane shortcuts: xy, xz, yz
                    var alignment = parameters?.Value<string>("alignment") ?? "xy";
                    // An unknown alignment matches no case and keeps the default 0,0,1. An empty
                    // alignment does the same.
                    switch (alignment.ToLower())
                    {
                        case "xy": nx = 0; ny = 0; nz = 1; break;
                        case "xz": nx = 0; ny = 1; nz = 0; break;
                        case "yz": nx = 1; ny = 0; nz = 0; break;
                    }
                }

                // Without a point, the plane passes through the origin, so the distance is 0.
                double px = 0, py = 0, pz = 0;
                var pointObj = parameters?.Value<JObject>("point");
                if (pointObj != null)
                {
                    px = pointObj.Value<double>("x");
                    py = pointObj.Value<double>("y");
                    pz = pointObj.Value<double>("z");
                }

                // Compute the distance from point along the normal
                // Distance = dot(normal, point)
                double distance = px * nx + py * ny + pz * nz;

                // Use reflection to access ClipPlanes since API version may differ
                var clipPlanesProperty = viewpoint.GetType().GetProperty("ClipPlanes");
                // The clip plane members are found by name at run time. A missing member becomes
                // an error response or a skipped step instead of a build failure.
                if (clipPlanesProperty == null)
                    return McpResponse.Error("", "ClipPlanes property not found on Viewpoint. Section planes must be set manually in Navisworks.");

                var clipPlanes = clipPlanesProperty.GetValue(viewpoint);
                if (clipPlanes == null)
                    return McpResponse.Error("", "ClipPlanes returned null.");

                var type = clipPlanes.GetType();

                // Try to call SetClipPlaneEnabled
                bool planeSet = false;
                var enableMethod = type.GetMethod("SetClipPlaneEnabled");
                if (enableMethod != null)
                {
                    // The plane is enabled before its equation is set. If SetClipPlane or a
                    // four-double constructor is missing, the equation is not set, and the
                    // command answers with an error below.
                    enableMethod.Invoke(clipPlanes, new object[] { planeIndex, true });

                    // Try to set plane equation via SetClipPlane (needs ClipPlane param)
                    var setPlaneMethod = type.GetMethod("SetClipPlane");
                    if (setPlaneMethod != null)
                    {
                        var parms = setPlaneMethod.GetParameters();
                        if (parms.Length >= 2)
                        {
                            // Try to construct a ClipPlane from normal and distance
                            var clipPlaneType = parms[1].ParameterType;
                            // Only a constructor taking exactly four doubles is used, as (nx, ny,
                            // nz, distance). For example, normal (0,0,1) through point (5,2,3)
                            // gives distance 3, the plane z = 3.
                            var ctor = clipPlaneType.GetConstructor(new Type[] { typeof(double), typeof(double), typeof(double), typeof(double) });
                            if (ctor != null)
                            {
                                var plane = ctor.Invoke(new object[] { nx, ny, nz, distance });
                                setPlaneMethod.Invoke(clipPlanes, new object[] { planeIndex, plane });
                                planeSet = true;
                            }
                        }
                    }
                }
                else
                {
                    // Last resort: try InvokeMember
                    try
                    {
                        // This branch enables the plane but never sets its equation, so the command
                        // answers with an error below.
                        type.InvokeMember("SetClipPlaneEnabled",
                            BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod,
                            null, clipPlanes, new object[] { planeIndex, true });
                    }
                    catch
                    {
                        return McpResponse.Error("",
                            $"Section plane API not accessible via reflection. " +
                            $"Please enable section planes manually in Navisworks Sectioning Tools. " +
                            $"Plane parameters: normal=({nx},{ny},{nz}), distance={distance}");
                    }
                }

                // A plane whose equation was not set is not reported as the requested one.
                if (!planeSet)
                    return McpResponse.Error("",
                        $"Section plane {planeIndex} could not be set. " +
                        $"Plane parameters: normal=({nx},{ny},{nz}), distance={distance}");

                doc.CurrentViewpoint.CopyFrom(viewpoint);

                return McpResponse.Ok("", $"Section plane {planeIndex} enabled", new JObject
                {
                    ["plane_index"] = planeIndex,
                    ["normal"] = new JObject { ["x"] = nx, ["y"] = ny, ["z"] = nz },
                    ["point"] = new JObject { ["x"] = px, ["y"] = py, ["z"] = pz },
                    ["distance"] = distance,
                });
            }
            catch (Exception ex)
            {
                return McpResponse.Error("", $"Failed to enable section plane: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Disable a section plane in Navisworks.
    /// Parameters: plane_index (optional; omitted to disable all)
    /// </summary>
    public class DisableSectionPlaneCommand : INavisCommand
    {
        public string Name { get { return "disable_section_plane"; } }

        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null) return McpResponse.Error("", "No active document");

            try
            {
                var viewpoint = doc.CurrentViewpoint.Value.CreateCopy();

                var clipPlanesProperty = viewpoint.GetType().GetProperty("ClipPlanes");
                if (clipPlanesProperty == null)
                    return McpResponse.Error("", "ClipPlanes property not found on Viewpoint.");

                var clipPlanes = clipPlanesProperty.GetValue(viewpoint);
                if (clipPlanes == null)
                    return McpResponse.Error("", "ClipPlanes returned null.");

                var type = clipPlanes.GetType();
                int? planeIndex = parameters?.Value<int?>("plane_index");

                // A present plane_index disables one plane. An absent one disables them all.
                if (planeIndex != null)
                {
                    var disableMethod = type.GetMethod("SetClipPlaneEnabled");
                    if (disableMethod != null)
                    {
                        disableMethod.Invoke(clipPlanes, new object[] { planeIndex.Value, false });
                    }
                    else
                    {
                        // If no such method exists, InvokeMember throws, and the outer catch turns
                        // that into an error response.
                        type.InvokeMember("SetClipPlaneEnabled",
                            BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod,
                            null, clipPlanes, new object[] { planeIndex.Value, false });
                    }
                }
                else
                {
                    // Disable all - iterate
                    var setAllMethod = type.GetMethod("SetAllEnabled");
                    if (setAllMethod != null)
                    {
                        setAllMethod.Invoke(clipPlanes, new object[] { false });
                    }
                    else
                    {
                        // Fallback: disable each plane up to Count
                        var countProperty = type.GetProperty("Count");
                        var disableMethod = type.GetMethod("SetClipPlaneEnabled");
                        // If neither SetAllEnabled nor Count with SetClipPlaneEnabled exists,
                        // nothing can be disabled, and the command answers with an error.
                        if (countProperty == null || disableMethod == null)
                            return McpResponse.Error("", "Section plane API not accessible via reflection.");

                        // The loop covers planes 0 through Count-1.
                        int count = (int)countProperty.GetValue(clipPlanes);
                        for (int i = 0; i < count; i++)
                        {
                            disableMethod.Invoke(clipPlanes, new object[] { i, false });
                        }
                    }
                }

                doc.CurrentViewpoint.CopyFrom(viewpoint);

                return McpResponse.Ok("", planeIndex != null
                    ? $"Section plane {planeIndex.Value} disabled"
                    : "All section planes disabled", null);
            }
            catch (Exception ex)
            {
                return McpResponse.Error("", $"Failed to disable section plane: {ex.Message}");
            }
        }
    }
}
