/*
 * Finds items that have a given property, optionally restricted by a value test, using the
 * Navisworks Search API over the whole document. The condition name picks how value is compared,
 * and the matches are capped at max_results. The response reports both the full match count and
 * the returned entries.
 */
using System;
using System.Linq;
using Autodesk.Navisworks.Api;
using NavisMCPBridge.Models;
using Newtonsoft.Json.Linq;

namespace NavisMCPBridge.Commands
{
    /// <summary>
    /// 属性条件でModelItemを検索。Navisworks Search APIを使用。
    /// </summary>
    public class SearchModelItemsCommand : INavisCommand
    {
        public string Name => "search_model_items";

        public McpResponse Execute(JObject? parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            string category = parameters?.Value<string>("category");
            string property = parameters?.Value<string>("property");
            string value = parameters?.Value<string>("value");
            // condition defaults to contains and is matched below after ToLower, so case does not
            // matter, and unknown names also fall back to contains.
            string condition = parameters?.Value<string>("condition") ?? "contains";
            int maxResults = parameters?.Value<int?>("max_results") ?? 100;

            // value is optional, but category and property must both be non-empty.
            if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(property))
                return McpResponse.Error("", "Missing required parameters: category, property");

            try
            {
                var search = new Search();
                // The search scope is set to every item before conditions are added.
                search.Selection.SelectAll();
                // With pruning off, items below a match are still tested and can also match.
                search.PruneBelowMatch = false;

                // Category and property are matched by display name, and without a value, having
                // the property is the whole test.
                var cond = SearchCondition.HasPropertyByDisplayName(category, property);

                if (!string.IsNullOrEmpty(value))
                {
                    switch (condition.ToLower())
                    {
                        case "equals":
                            cond = cond.EqualValue(VariantData.FromDisplayString(value));
                            break;
                        case "not_equals":
                            // not_equals is the equality condition negated.
                            cond = cond.EqualValue(VariantData.FromDisplayString(value)).Negate();
                            break;
                        case "greater_than":
                            // Comparisons need a number: the value "5" compares as 5.0, while a
                            // non-numeric value becomes a contains test.
                            if (double.TryParse(value, out double gt))
                                cond = cond.CompareWith(SearchConditionComparison.GreaterThan, VariantData.FromDouble(gt));
                            else
                                cond = cond.DisplayStringContains(value);
                            break;
                        case "less_than":
                            if (double.TryParse(value, out double lt))
                                cond = cond.CompareWith(SearchConditionComparison.LessThan, VariantData.FromDouble(lt));
                            else
                                cond = cond.DisplayStringContains(value);
                            break;
                        case "wildcard":
                            // wildcard passes value straight to the API's wildcard matching on the
                            // display string.
                            cond = cond.DisplayStringWildcard(value);
                            break;
                        case "contains":
                        default:
                            cond = cond.DisplayStringContains(value);
                            break;
                    }
                }

                search.SearchConditions.Add(cond);
                var results = search.FindAll(doc, false);

                // Only the first max_results matches are turned into JSON, while total_found still
                // counts all matches.
                var items = results.Take(maxResults).ToList();
                var arr = new JArray();
                foreach (var item in items)
                {
                    arr.Add(new JObject
                    {
                        ["display_name"] = item.DisplayName,
                        ["class_display_name"] = item.ClassDisplayName,
                        ["instance_guid"] = item.InstanceGuid.ToString(),
                        ["has_geometry"] = item.HasGeometry
                    });
                }

                var data = new JObject
                {
                    ["total_found"] = results.Count(),
                    ["returned"] = arr.Count,
                    ["max_results"] = maxResults,
                    ["items"] = arr
                };

                return McpResponse.Ok("", $"Found {results.Count()} items", data);
            }
            catch (Exception ex)
            {
                return McpResponse.Error("", $"Search failed: {ex.Message}");
            }
        }
    }
}
