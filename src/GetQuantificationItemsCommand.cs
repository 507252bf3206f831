/*
 * Lists model items with their property values and sorted box dimensions. Items come from the
 * current selection or from every geometry-bearing item in all models, and the list is capped at
 * max_items. Each item's properties are flattened into "Category / Property" keys, optionally
 * limited to categories whose name contains category_filter. Any exception in the outer block
 * becomes an error response instead of escaping.
 */
using System;
using System.Linq;
using Autodesk.Navisworks.Api;
using NavisMCPBridge.Models;
using Newtonsoft.Json.Linq;

namespace NavisMCPBridge.Commands
{
    /// <summary>
    /// モデル内のアイテムと数量関連プロパティを返す。
    /// use_selection=trueで現在の選択アイテム、falseで全ジオメトリ付きアイテム。
    /// category_filterでプロパティカテゴリ名をフィルタ可能。
    /// </summary>
    public class GetQuantificationItemsCommand : INavisCommand
    {
        public string Name => "get_quantification_items";

        public McpResponse Execute(JObject? parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            try
            {
                // The defaults are 100 items, all geometry items and no category filter. A
                // max_items of zero or less yields an empty list.
                int maxItems = parameters?.Value<int?>("max_items") ?? 100;
                bool useSelection = parameters?.Value<bool?>("use_selection") ?? false;
                string? categoryFilter = parameters?.Value<string>("category_filter");

                System.Collections.Generic.IEnumerable<ModelItem> items;

                if (useSelection)
                {
                    items = doc.CurrentSelection.SelectedItems;
                    if (!items.Any())
                        return McpResponse.Error("", "No items selected");
                }
                else
                {
                    // Every model's tree is walked in full and collected before the max_items cap
                    // is applied below.
                    var all = new System.Collections.Generic.List<ModelItem>();
                    foreach (Model model in doc.Models)
                    {
                        if (model.RootItem == null) continue;
                        foreach (var item in model.RootItem.DescendantsAndSelf)
                        {
                            if (item.HasGeometry)
                                all.Add(item);
                        }
                    }
                    items = all;
                }

                var result = new JArray();
                int count = 0;

                foreach (ModelItem item in items)
                {
                    // The cap is checked before each entry is built, so at most maxItems entries
                    // are produced.
                    if (count >= maxItems) break;

                    var itemData = new JObject
                    {
                        ["display_name"] = item.DisplayName,
                        ["class_display_name"] = item.ClassDisplayName,
                        ["instance_guid"] = item.InstanceGuid.ToString()
                    };

                    var props = new JObject();
                    foreach (PropertyCategory cat in item.PropertyCategories)
                    {
                        // The filter is a case-insensitive substring test on the category name,
                        // and an empty filter keeps all categories.
                        if (!string.IsNullOrEmpty(categoryFilter) &&
                            cat.DisplayName.IndexOf(categoryFilter, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;

                        foreach (DataProperty prop in cat.Properties)
                        {
                            // Properties with no value are left out rather than written as null.
                            if (prop.Value == null || prop.Value.IsNone) continue;

                            // Keys join the category and property display names, so a repeated
                            // pair within one item overwrites the earlier value.
                            string key = $"{cat.DisplayName} / {prop.DisplayName}";
                            try
                            {
                                // Numeric types keep their numeric form in JSON, and every other
                                // type is written as its string form.
                                switch (prop.Value.DataType)
                                {
                                    case VariantDataType.Double:
                                        props[key] = prop.Value.ToDouble();
                                        break;
                                    case VariantDataType.DoubleLength:
                                        props[key] = prop.Value.ToDoubleLength();
                                        break;
                                    case VariantDataType.DoubleArea:
                                        props[key] = prop.Value.ToDoubleArea();
                                        break;
                                    case VariantDataType.DoubleVolume:
                                        props[key] = prop.Value.ToDoubleVolume();
                                        break;
                                    case VariantDataType.Int32:
                                        props[key] = prop.Value.ToInt32();
                                        break;
                                    default:
                                        props[key] = prop.Value.ToString();
                                        break;
                                }
                            }
                            catch
                            {
                                // If a typed conversion throws, the value still appears, as its
                                // string form.
                                props[key] = prop.Value.ToString();
                            }
                        }
                    }
                    itemData["properties"] = props;

                    // バウンディングボックス情報
                    var bbox = item.BoundingBox();
                    // Items with no usable box simply lack the bbox_dimensions field.
                    if (bbox != null && !bbox.IsEmpty)
                    {
                        double dimX = bbox.Max.X - bbox.Min.X;
                        double dimY = bbox.Max.Y - bbox.Min.Y;
                        double dimZ = bbox.Max.Z - bbox.Min.Z;

                        // The three extents are sorted by size, and width is the middle one, found
                        // by taking the largest and smallest out of the sum. Extents 2, 5 and 3
                        // give length 5, width 3, height 2 and bbox_volume 30.
                        itemData["bbox_dimensions"] = new JObject
                        {
                            ["length"] = Math.Max(dimX, Math.Max(dimY, dimZ)),
                            ["width"] = dimX + dimY + dimZ - Math.Max(dimX, Math.Max(dimY, dimZ)) - Math.Min(dimX, Math.Min(dimY, dimZ)),
                            ["height"] = Math.Min(dimX, Math.Min(dimY, dimZ)),
                            ["bbox_volume"] = dimX * dimY * dimZ
                        };
                    }

                    // count and result.Count grow together, so item_count equals the number of
                    // entries returned.
                    result.Add(itemData);
                    count++;
                }

                // units is the document's unit setting as text.
                var data = new JObject
                {
                    ["item_count"] = result.Count,
                    ["items"] = result,
                    ["units"] = doc.Units.ToString()
                };

                return McpResponse.Ok("", $"{result.Count} quantification item(s) retrieved", data);
            }
            catch (Exception ex)
            {
                return McpResponse.Error("", $"Failed to get quantification data: {ex.Message}");
            }
        }
    }
}
