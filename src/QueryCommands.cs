/*
 * Implements two read-only queries on the active document. GetModelTreeCommand turns one model, or
 * all of them, into nested JSON by recursing through BuildTreeNode down to a depth limit.
 * GetModelItemPropertiesCommand resolves a single item through NavisHelper.FindModelItem and
 * reports its flags and bounding box. It also lists every property category with each property,
 * turning values into strings through FormatVariant.
 */
using System;
using System.Linq;
using Autodesk.Navisworks.Api;
using Newtonsoft.Json.Linq;
using NavisMCPBridge.Models;

namespace NavisMCPBridge.Commands
{
    // ================================================================
    //  GetModelTreeCommand — Returns the model hierarchy tree
    // ================================================================

    public class GetModelTreeCommand : INavisCommand
    {
        public string Name => "get_model_tree";

        /// <summary>
        /// Optional parameters:
        ///   depth        int   — max recursion depth (default: 3)
        ///   model_index  int?  — filter to a specific model (default: all)
        /// </summary>
        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            // A missing or null depth falls back to 3. A depth of 0 or less still returns each
            // root node, but with no children array.
            int maxDepth = parameters?.Value<int?>("depth") ?? 3;
            int? modelIndex = parameters?.Value<int?>("model_index");

            var tree = new JArray();

            // With model_index set, only that model is walked. Otherwise every model with a root
            // item contributes one top-level node in enumeration order.
            if (modelIndex.HasValue)
            {
                // The range check runs before the indexer, so an out-of-range index returns an
                // error instead of failing on the collection access.
                if (modelIndex.Value < 0 || modelIndex.Value >= doc.Models.Count)
                    return McpResponse.Error("", $"Invalid model_index: {modelIndex.Value}. Range: 0-{doc.Models.Count - 1}");

                var model = doc.Models[modelIndex.Value];
                // A model whose root item is null adds nothing, so the response can be Ok with an
                // empty tree.
                if (model.RootItem != null)
                {
                    tree.Add(BuildTreeNode(model.RootItem, 0, maxDepth));
                }
            }
            else
            {
                foreach (Model model in doc.Models)
                {
                    if (model.RootItem != null)
                    {
                        tree.Add(BuildTreeNode(model.RootItem, 0, maxDepth));
                    }
                }
            }

            var data = new JObject
            {
                ["tree"] = tree,
                ["depth_limit"] = maxDepth
            };

            return McpResponse.Ok("", "Model tree retrieved", data);
        }

        /// <summary>
        /// Builds one node and recurses into its children while currentDepth is below maxDepth.
        /// With maxDepth 1, the root at depth 0 gets a children array, but its children at depth 1
        /// do not.
        /// </summary>
        private JObject BuildTreeNode(ModelItem item, int currentDepth, int maxDepth)
        {
            var node = new JObject
            {
                ["display_name"] = item.DisplayName,
                ["class_display_name"] = item.ClassDisplayName,
                ["instance_guid"] = item.InstanceGuid.ToString(),
                ["has_geometry"] = item.HasGeometry,
                ["is_hidden"] = item.IsHidden,
                ["children_count"] = item.Children.Count()
            };

            if (currentDepth < maxDepth && item.Children.Any())
            {
                var children = new JArray();
                foreach (ModelItem child in item.Children)
                {
                    // Depth is bounded, but breadth is not: at each level within the limit, every
                    // child is included.
                    children.Add(BuildTreeNode(child, currentDepth + 1, maxDepth));
                }
                node["children"] = children;
            }

            return node;
        }
    }

    // ================================================================
    //  GetModelItemPropertiesCommand — Get properties of a model item
    // ================================================================

    public class GetModelItemPropertiesCommand : INavisCommand
    {
        public string Name => "get_model_item_properties";

        /// <summary>
        /// Parameters:
        ///   instance_guid   string  — GUID of the model item
        ///   path            string  — Scene path (alternative to GUID)
        /// </summary>
        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            // The whole parameters object goes to NavisHelper.FindModelItem, which decides between
            // instance_guid and path.
            ModelItem item = NavisHelper.FindModelItem(doc, parameters);
            if (item == null)
                return McpResponse.Error("", "Model item not found. Provide instance_guid or path.");

            var data = new JObject
            {
                ["display_name"] = item.DisplayName,
                ["class_display_name"] = item.ClassDisplayName,
                ["instance_guid"] = item.InstanceGuid.ToString(),
                ["has_geometry"] = item.HasGeometry,
                ["is_hidden"] = item.IsHidden,
                ["is_required"] = item.IsRequired
            };

            // As in the other commands, bounding_box is left out when the box is null or empty.
            var bounds = item.BoundingBox();
            if (bounds != null && !bounds.IsEmpty)
            {
                data["bounding_box"] = new JObject
                {
                    ["min"] = new JObject { ["x"] = bounds.Min.X, ["y"] = bounds.Min.Y, ["z"] = bounds.Min.Z },
                    ["max"] = new JObject { ["x"] = bounds.Max.X, ["y"] = bounds.Max.Y, ["z"] = bounds.Max.Z }
                };
            }

            // Build property categories with properties
            var categories = new JArray();
            // Categories and their properties are emitted in enumeration order, each with both its
            // display name and its internal name.
            foreach (PropertyCategory category in item.PropertyCategories)
            {
                var catObj = new JObject
                {
                    ["category_name"] = category.DisplayName,
                    ["internal_name"] = category.Name
                };

                var properties = new JArray();
                foreach (DataProperty prop in category.Properties)
                {
                    var propObj = new JObject
                    {
                        ["name"] = prop.DisplayName,
                        ["internal_name"] = prop.Name,
                        ["value"] = FormatVariant(prop.Value),
                        ["value_type"] = prop.Value != null ? prop.Value.DataType.ToString() : "None"
                    };
                    properties.Add(propObj);
                }
                catObj["properties"] = properties;
                categories.Add(catObj);
            }

            data["property_categories"] = categories;

            return McpResponse.Ok("", $"Properties retrieved for: {item.DisplayName}", data);
        }

        /// <summary>
        /// Formats a VariantData value into a readable string.
        /// </summary>
        private string FormatVariant(VariantData variant)
        {
            // A null or "none" variant returns null rather than an empty string, so the JSON value
            // is null.
            if (variant == null || variant.IsNone)
                return null;

            // If any conversion throws, the catch falls back to the variant's own ToString instead
            // of failing the whole property listing.
            try
            {
                switch (variant.DataType)
                {
                    case VariantDataType.Double:
                        // The "G" format uses the current culture, so the decimal separator
                        // follows the thread's culture settings.
                        return variant.ToDouble().ToString("G");
                    case VariantDataType.Int32:
                        return variant.ToInt32().ToString();
                    case VariantDataType.Boolean:
                        return variant.ToBoolean().ToString();
                    case VariantDataType.DisplayString:
                        return variant.ToDisplayString();
                    case VariantDataType.DateTime:
                        // Dates use a fixed 24-hour format with no time-zone information.
                        return variant.ToDateTime().ToString("yyyy-MM-dd HH:mm:ss");
                    case VariantDataType.DoubleLength:
                        return variant.ToDoubleLength().ToString("G");
                    case VariantDataType.DoubleArea:
                        return variant.ToDoubleArea().ToString("G");
                    case VariantDataType.DoubleVolume:
                        return variant.ToDoubleVolume().ToString("G");
                    case VariantDataType.DoubleAngle:
                        return variant.ToDoubleAngle().ToString("G");
                    case VariantDataType.NamedConstant:
                        // A named constant is reported by its display name rather than by its
                        // underlying value.
                        return variant.ToNamedConstant().DisplayName;
                    case VariantDataType.IdentifierString:
                        return variant.ToIdentifierString();
                    case VariantDataType.Point3D:
                        var p = variant.ToPoint3D();
                        return $"({p.X:G}, {p.Y:G}, {p.Z:G})";
                    default:
                        // Any data type not listed above falls back to VariantData's own ToString.
                        return variant.ToString();
                }
            }
            catch
            {
                return variant.ToString();
            }
        }
    }
}
