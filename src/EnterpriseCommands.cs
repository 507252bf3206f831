/*
 * Implements a set of named commands that each take a JSON parameter object and return an
 * McpResponse built from the active Navisworks document. Most commands start from
 * Application.ActiveDocument and its clash data from GetClash(), and stop with an error response
 * at the first missing piece. RunClashTestCommand.FindClashTest is the shared lookup that the run,
 * list, status-update and export commands use to pick one clash test by zero-based index or by
 * name. The clash commands run a test, list its results with a filter and cap, change one result's
 * status, add a new test, or write a report file. PingCommand and GetDocInfoCommand report
 * connection and document state; ping still answers when no document is open.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Timeliner;
using Newtonsoft.Json.Linq;
using NavisMCPBridge.Models;

namespace NavisMCPBridge.Commands
{
    // ============================================================
    // Run Clash Test
    // ============================================================
    public class RunClashTestCommand : INavisCommand
    {
        public string Name => "run_clash_test";

        /// <summary>
        /// Guards run in a fixed order: no document, then no clash plugin, then no matching test.
        /// Each returns its own error before anything is run.
        /// </summary>
        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            var clashPlugin = doc.GetClash();
            if (clashPlugin == null)
                return McpResponse.Error("", "Clash detection plugin not available");

            var test = FindClashTest(clashPlugin, parameters);
            if (test == null)
                return McpResponse.Error("", "Clash test not found. Provide test_index or test_name.");

            try
            {
                // Run the clash test
                clashPlugin.TestsData.TestsRunTest(test);

                // Count results
                int resultCount = 0;
                // Only direct children of the test that are ClashResult are counted; children of
                // any other type are skipped.
                foreach (var item in test.Children)
                {
                    if (item is ClashResult) resultCount++;
                }

                // Status is read after the run call returns, so it reflects the state the run left
                // the test in.
                return McpResponse.Ok("",
                    $"Clash test '{test.DisplayName}' completed with {resultCount} results",
                    new JObject
                    {
                        ["test_name"] = test.DisplayName,
                        ["result_count"] = resultCount,
                        ["status"] = test.Status.ToString()
                    });
            }
            catch (Exception ex)
            {
                return McpResponse.Error("", $"Failed to run clash test: {ex.Message}");
            }
        }

        /// <summary>
        /// Walks TestsRoot children in order and returns the first ClashTest matching either
        /// criterion. Index is checked before name on each test, so if both are given, whichever
        /// matches earlier wins. For example, with test_index 2 and a test_name equal to the first
        /// test's name, the first test is returned. Name matching ignores case, and among duplicate
        /// names the first wins. Null parameters, an unmatched name or an out-of-range or negative
        /// index all yield null.
        /// </summary>
        internal static ClashTest FindClashTest(DocumentClash clashPlugin, JObject parameters)
        {
            string testName = parameters?.Value<string>("test_name");
            int? testIndex = parameters?.Value<int?>("test_index");

            int idx = 0;
            foreach (var item in clashPlugin.TestsData.Value.TestsRoot.Children)
            {
                if (item is ClashTest ct)
                {
                    if (testIndex.HasValue && idx == testIndex.Value)
                        return ct;
                    if (!string.IsNullOrEmpty(testName) &&
                        ct.DisplayName.Equals(testName, StringComparison.OrdinalIgnoreCase))
                        return ct;
                    // The counter advances only for ClashTest children, so test_index counts tests
                    // alone and ignores any other item kinds under the root.
                    idx++;
                }
            }
            return null;
        }
    }

    // ============================================================
    // Get Clash Results
    // ============================================================
    public class GetClashResultsCommand : INavisCommand
    {
        public string Name => "get_clash_results";

        /// <summary>
        /// Finds the test, then walks its direct ClashResult children once. It counts every result,
        /// applies the optional status filter and serializes matches until the cap is reached.
        /// </summary>
        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            var clashPlugin = doc.GetClash();
            if (clashPlugin == null)
                return McpResponse.Error("", "Clash detection plugin not available");

            var test = RunClashTestCommand.FindClashTest(clashPlugin, parameters);
            if (test == null)
                return McpResponse.Error("", "Clash test not found");

            string statusFilter = parameters?.Value<string>("status_filter");
            // Defaults to 50 when absent; a zero or negative value returns no entries while the
            // total is still counted.
            int maxResults = parameters?.Value<int?>("max_results") ?? 50;

            var results = new JArray();
            int total = 0;

            foreach (var item in test.Children)
            {
                if (item is ClashResult result)
                {
                    // Counting happens before filtering, so total_results is the unfiltered count.
                    // For example, with 120 results, 30 of them Active, a status_filter of
                    // "active" and the default cap, the response reports returned 30 of total 120.
                    total++;
                    if (!string.IsNullOrEmpty(statusFilter))
                    {
                        // The filter is compared with the enum's name ignoring case, so "active"
                        // and "ACTIVE" both match Active.
                        if (!result.Status.ToString().Equals(statusFilter, StringComparison.OrdinalIgnoreCase))
                            continue;
                    }

                    // The loop does not break at the cap, because it must keep going to finish the
                    // total count.
                    if (results.Count < maxResults)
                    {
                        var obj = new JObject
                        {
                            ["display_name"] = result.DisplayName,
                            ["guid"] = result.Guid.ToString(),
                            ["status"] = result.Status.ToString(),
                            ["distance"] = result.Distance,
                            ["description"] = result.Description
                        };

                        if (result.Center != null)
                        {
                            obj["clash_point"] = new JObject
                            {
                                ["x"] = result.Center.X,
                                ["y"] = result.Center.Y,
                                ["z"] = result.Center.Z
                            };
                        }

                        // Item1 is checked, but the output comes from CompositeItem1, so both must
                        // be non-null for item_a to appear. The same holds for item_b below.
                        if (result.Item1 != null)
                        {
                            var item1 = result.CompositeItem1;
                            if (item1 != null)
                            {
                                obj["item_a"] = new JObject
                                {
                                    ["display_name"] = item1.DisplayName,
                                    ["class_display_name"] = item1.ClassDisplayName,
                                    ["instance_guid"] = item1.InstanceGuid.ToString()
                                };
                            }
                        }
                        if (result.Item2 != null)
                        {
                            var item2 = result.CompositeItem2;
                            if (item2 != null)
                            {
                                obj["item_b"] = new JObject
                                {
                                    ["display_name"] = item2.DisplayName,
                                    ["class_display_name"] = item2.ClassDisplayName,
                                    ["instance_guid"] = item2.InstanceGuid.ToString()
                                };
                            }
                        }

                        obj["created_time"] = result.CreatedTime.ToString();
                        if (result.ApprovedBy != null)
                            obj["approved_by"] = result.ApprovedBy.ToString();
                        // approved_time is added only when the nullable value is set; approved_by
                        // is added only when non-null, so either can be absent.
                        if (result.ApprovedTime.HasValue)
                            obj["approved_time"] = result.ApprovedTime.ToString();

                        results.Add(obj);
                    }
                }
            }

            // status_filter is echoed as "all" when no filter was given.
            return McpResponse.Ok("", $"Retrieved {results.Count} of {total} clash results",
                new JObject
                {
                    ["test_name"] = test.DisplayName,
                    ["total_results"] = total,
                    ["returned"] = results.Count,
                    ["status_filter"] = statusFilter ?? "all",
                    ["results"] = results
                });
        }
    }

    // ============================================================
    // Update Clash Result Status
    // ============================================================
    public class UpdateClashResultStatusCommand : INavisCommand
    {
        public string Name => "update_clash_result_status";

        /// <summary>
        /// Validation order is: document, plugin, test, required parameters, status name, then
        /// result lookup. A bad test therefore reports "not found" even when result_guid is also
        /// missing.
        /// </summary>
        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            var clashPlugin = doc.GetClash();
            if (clashPlugin == null)
                return McpResponse.Error("", "Clash detection plugin not available");

            var test = RunClashTestCommand.FindClashTest(clashPlugin, parameters);
            if (test == null)
                return McpResponse.Error("", "Clash test not found");

            string resultGuid = parameters?.Value<string>("result_guid");
            string newStatus = parameters?.Value<string>("new_status");

            if (string.IsNullOrEmpty(resultGuid) || string.IsNullOrEmpty(newStatus))
                return McpResponse.Error("", "Missing required parameters: result_guid, new_status");

            // Map string to ClashResultStatus
            ClashResultStatus status;
            // Status names are lowercased before matching, so case does not matter. Only these
            // four names are accepted; any other value is rejected before the results are
            // searched.
            switch (newStatus.ToLower())
            {
                case "active":   status = ClashResultStatus.Active; break;
                case "approved": status = ClashResultStatus.Approved; break;
                case "resolved": status = ClashResultStatus.Resolved; break;
                case "new":      status = ClashResultStatus.New; break;
                default:
                    return McpResponse.Error("", "Invalid status. Use: active, approved, resolved, new");
            }

            // Find the result
            ClashResult target = null;
            foreach (var item in test.Children)
            {
                // Matching compares against Guid.ToString(), which yields lowercase, hyphenated
                // text without braces. An uppercase or braced GUID string will not match. Only
                // direct children of the chosen test are searched, and the first match is taken.
                if (item is ClashResult r && r.Guid.ToString() == resultGuid)
                {
                    target = r;
                    break;
                }
            }

            if (target == null)
                return McpResponse.Error("", $"Clash result not found with GUID: {resultGuid}");

            try
            {
                // The status change goes through TestsData, and any exception it throws is turned
                // into an error response.
                clashPlugin.TestsData.TestsEditResultStatus(target, status);
                return McpResponse.Ok("",
                    $"Status updated to '{status}' for result '{target.DisplayName}'",
                    new JObject
                    {
                        ["result_name"] = target.DisplayName,
                        ["new_status"] = status.ToString()
                    });
            }
            catch (Exception ex)
            {
                return McpResponse.Error("", $"Failed to update status: {ex.Message}");
            }
        }
    }

    // ============================================================
    // Create Clash Test
    // ============================================================
    public class CreateClashTestCommand : INavisCommand
    {
        public string Name => "create_clash_test";

        /// <summary>
        /// Requires a non-empty name. test_type defaults to "hard" and tolerance defaults to 0.01.
        /// </summary>
        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            var clashPlugin = doc.GetClash();
            if (clashPlugin == null)
                return McpResponse.Error("", "Clash detection plugin not available");

            string name = parameters?.Value<string>("name");
            if (string.IsNullOrEmpty(name))
                return McpResponse.Error("", "Missing required parameter: name");

            string testType = parameters?.Value<string>("test_type") ?? "hard";
            double tolerance = parameters?.Value<double?>("tolerance") ?? 0.01;

            try
            {
                var test = new ClashTest();
                test.DisplayName = name;

                // Unknown type names such as "soft" silently fall back to Hard. Tolerance is set
                // only for clearance and duplicate tests, so a hard test reports the default
                // Tolerance of a new ClashTest.
                switch (testType.ToLower())
                {
                    case "hard":
                        test.TestType = ClashTestType.Hard;
                        break;
                    case "clearance":
                        test.TestType = ClashTestType.Clearance;
                        test.Tolerance = tolerance;
                        break;
                    case "duplicate":
                        test.TestType = ClashTestType.Duplicates;
                        test.Tolerance = tolerance;
                        break;
                    default:
                        test.TestType = ClashTestType.Hard;
                        break;
                }

                // The test is added directly under TestsRoot, with no check for an existing test
                // of the same name. A duplicate name makes FindClashTest's name lookup return the
                // earlier one. The response below is read from the local object passed in here.
                clashPlugin.TestsData.TestsAddCopy(clashPlugin.TestsData.Value.TestsRoot, test);

                return McpResponse.Ok("", $"Clash test created: {name}",
                    new JObject
                    {
                        ["name"] = name,
                        ["test_type"] = test.TestType.ToString(),
                        ["tolerance"] = test.Tolerance
                    });
            }
            catch (Exception ex)
            {
                return McpResponse.Error("", $"Failed to create clash test: {ex.Message}");
            }
        }
    }

    // ============================================================
    // Export Clash Report
    // ============================================================
    public class ExportClashReportCommand : INavisCommand
    {
        public string Name => "export_clash_report";

        /// <summary>
        /// Collects every direct ClashResult of the chosen test into one JObject, then writes it as
        /// HTML or as indented JSON. File errors, such as a missing directory, are caught and
        /// returned as an error response.
        /// </summary>
        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            var clashPlugin = doc.GetClash();
            if (clashPlugin == null)
                return McpResponse.Error("", "Clash detection plugin not available");

            var test = RunClashTestCommand.FindClashTest(clashPlugin, parameters);
            if (test == null)
                return McpResponse.Error("", "Clash test not found");

            string outputPath = parameters?.Value<string>("output_path");
            if (string.IsNullOrEmpty(outputPath))
                return McpResponse.Error("", "Missing required parameter: output_path");

            // Only "html" (any case) selects HTML; any other value, for example "csv", writes JSON
            // to the given path unchanged. The path is used as given, and File.WriteAllText
            // replaces an existing file.
            string format = parameters?.Value<string>("format") ?? "html";

            try
            {
                // Build report data
                var reportData = new JObject
                {
                    ["test_name"] = test.DisplayName,
                    ["test_type"] = test.TestType.ToString(),
                    ["exported_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };

                var results = new JArray();
                foreach (var item in test.Children)
                {
                    if (item is ClashResult result)
                    {
                        // Report rows carry fewer fields than get_clash_results: there is no GUID,
                        // no involved items and no approval data.
                        var r = new JObject
                        {
                            ["name"] = result.DisplayName,
                            ["status"] = result.Status.ToString(),
                            ["distance"] = result.Distance,
                            ["created"] = result.CreatedTime.ToString()
                        };

                        if (result.Center != null)
                            r["point"] = $"({result.Center.X:F3}, {result.Center.Y:F3}, {result.Center.Z:F3})";

                        results.Add(r);
                    }
                }

                reportData["results"] = results;
                // Unlike get_clash_results, the export has no cap or filter, so total_count equals
                // the number of rows written.
                reportData["total_count"] = results.Count;

                if (format.ToLower() == "html")
                {
                    WriteHtmlReport(outputPath, reportData);
                }
                else
                {
                    // JSON format
                    File.WriteAllText(outputPath, reportData.ToString(Newtonsoft.Json.Formatting.Indented));
                }

                return McpResponse.Ok("", $"Report exported to: {outputPath}",
                    new JObject
                    {
                        ["output_path"] = outputPath,
                        ["format"] = format,
                        ["result_count"] = results.Count
                    });
            }
            catch (Exception ex)
            {
                return McpResponse.Error("", $"Failed to export report: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads back the keys that Execute stored in reportData, so renaming a key there requires
        /// the same change here. Text fields are HTML-encoded, and the whole page is built in
        /// memory before a single write.
        /// </summary>
        private void WriteHtmlReport(string path, JObject reportData)
        {
            var htmlBuilder = new System.Text.StringBuilder();
            htmlBuilder.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'>");
            htmlBuilder.AppendLine("<title>Clash Report - " + System.Net.WebUtility.HtmlEncode(reportData.Value<string>("test_name")) + "</title>");
            htmlBuilder.AppendLine("<style>body{font-family:Arial,sans-serif;margin:20px;}table{border-collapse:collapse;width:100%;}th,td{border:1px solid #ddd;padding:8px;text-align:left;}th{background-color:#4472C4;color:white;}.status-active{color:red;}.status-approved{color:green;}.status-resolved{color:blue;}</style>");
            htmlBuilder.AppendLine("</head><body>");
            htmlBuilder.AppendFormat("<h1>Clash Report: {0}</h1>", System.Net.WebUtility.HtmlEncode(reportData.Value<string>("test_name")));
            htmlBuilder.AppendFormat("<p>Type: {0} | Exported: {1} | Total: {2}</p>",
                System.Net.WebUtility.HtmlEncode(reportData.Value<string>("test_type")),
                System.Net.WebUtility.HtmlEncode(reportData.Value<string>("exported_at")),
                reportData.Value<int>("total_count"));

            htmlBuilder.AppendLine("<table><tr><th>#</th><th>Name</th><th>Status</th><th>Distance</th><th>Point</th><th>Created</th></tr>");

            var results = reportData.Value<JArray>("results");
            int i = 1;
            foreach (var r in results)
            {
                // The lowercased status becomes the CSS class suffix. Only active, approved and
                // resolved have style rules, so other statuses such as New render unstyled.
                string statusClass = r.Value<string>("status").ToLower();
                // Rows are numbered from 1, and distance is shown with four decimals.
                htmlBuilder.AppendFormat("<tr><td>{0}</td><td>{1}</td><td class='status-{2}'>{3}</td><td>{4:F4}</td><td>{5}</td><td>{6}</td></tr>",
                    i++,
                    System.Net.WebUtility.HtmlEncode(r.Value<string>("name")),
                    System.Net.WebUtility.HtmlEncode(statusClass),
                    System.Net.WebUtility.HtmlEncode(r.Value<string>("status")),
                    r.Value<double>("distance"),
                    System.Net.WebUtility.HtmlEncode(r.Value<string>("point") ?? "-"),
                    System.Net.WebUtility.HtmlEncode(r.Value<string>("created")));
            }

            htmlBuilder.AppendLine("</table></body></html>");
            // Encoding.UTF8 writes a byte-order mark at the start of the file, matching the
            // charset declared in the page head.
            File.WriteAllText(path, htmlBuilder.ToString(), System.Text.Encoding.UTF8);
        }
    }

    // ============================================================
    // Ping (connection test)
    // ============================================================
    public class PingCommand : INavisCommand
    {
        public string Name => "ping";

        /// <summary>
        /// Deliberately does not fail without a document: has_document is false and a placeholder
        /// title is returned instead. bridge_version is a fixed string.
        /// </summary>
        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            var info = new JObject
            {
                ["navisworks_version"] = Autodesk.Navisworks.Api.Application.Version.RuntimeProductName,
                ["has_document"] = doc != null,
                ["document_title"] = doc?.Title ?? "(no document open)",
                ["bridge_version"] = "1.0.0"
            };

            return McpResponse.Ok("", "Navisworks MCP Bridge connection OK", info);
        }
    }

    // ============================================================
    // Get Document Info
    // ============================================================
    public class GetDocInfoCommand : INavisCommand
    {
        public string Name => "get_doc_info";

        public McpResponse Execute(JObject parameters)
        {
            // Reports document-level fields, one entry per loaded model, and the current selection
            // size.
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active Navisworks document");

            var info = new JObject
            {
                ["title"] = doc.Title,
                ["file_name"] = doc.FileName,
                ["current_file_name"] = doc.CurrentFileName,
                ["units"] = doc.Units.ToString(),
                ["model_count"] = doc.Models.Count,
                ["is_cleared"] = doc.IsClear
            };

            // Models info
            var models = new JArray();
            foreach (var model in doc.Models)
            {
                var modelInfo = new JObject
                {
                    ["file_name"] = model.FileName,
                    ["root_item_display_name"] = model.RootItem != null ? model.RootItem.DisplayName : null,
                    ["item_count"] = model.RootItem != null ? model.RootItem.DescendantsAndSelf.Count() : 0
                };

                // Get bounding box
                var bbox = model.RootItem?.BoundingBox();
                // The bounding box is omitted for models without a root item or whose box is
                // empty.
                if (bbox != null && !bbox.IsEmpty)
                {
                    modelInfo["bounding_box"] = new JObject
                    {
                        ["min"] = new JObject { ["x"] = bbox.Min.X, ["y"] = bbox.Min.Y, ["z"] = bbox.Min.Z },
                        ["max"] = new JObject { ["x"] = bbox.Max.X, ["y"] = bbox.Max.Y, ["z"] = bbox.Max.Z }
                    };
                }

                models.Add(modelInfo);
            }
            info["models"] = models;

            // Active selection count
            info["selected_count"] = doc.CurrentSelection.SelectedItems.Count;

            return McpResponse.Ok("", "Document info retrieved", info);
        }
    }
}
