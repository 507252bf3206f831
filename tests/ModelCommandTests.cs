/*
 * Runs model, selection, geometry, search and quantity commands against TestDocument's two models.
 * A.nwc holds Level with Slab and Column, and B.nwc holds Pipe; each leaf has a box, and only Slab
 * and Column have an Element category. The expected numbers below are traced from those boxes and
 * property values. Items are named by their InstanceGuid strings, and a fresh document per test
 * keeps selection changes from leaking between tests.
 */
using System;
using System.Linq;
using Autodesk.Navisworks.Api;
using Newtonsoft.Json.Linq;
using Xunit;
using static NavisMCPBridge.Tests.TestDocument;

namespace NavisMCPBridge.Tests
{
    /// <summary>Model, selection, geometry, search and quantity jobs.</summary>
    public class ModelCommandTests
    {
        private readonly TestDocument test = new TestDocument();

        private string Guid(ModelItem item) => item.InstanceGuid.ToString();

        [Fact]
        public void ListModelsGivesEachModelItsItemsAndBox()
        {
            var models = Ok("list_models")["models"];

            Assert.Equal("B.nwc", models[1].Value<string>("file_name"));
            Assert.Equal("A.nwc", models[0].Value<string>("root_display_name"));
            // total_items counts A.nwc's root and Level as well as Slab and Column. max_z 3.5 is
            // the top of Column, and max_x 21 is the far edge of Pipe.
            Assert.Equal(4, models[0].Value<int>("total_items"));
            Assert.Equal(3.5, models[0]["bounding_box"].Value<double>("max_z"));
            Assert.Equal(21, models[1]["bounding_box"].Value<double>("max_x"));
        }

        [Fact]
        public void ModelTreeStopsAtDepthAndPicksTheModel()
        {
            // At depth 1, the root's children are listed with a children_count but without their
            // own children array.
            var root = Ok("get_model_tree", new { depth = 1 })["tree"][0];
            var level = root["children"][0];
            var onlyB = Ok("get_model_tree", new { model_index = 1 })["tree"];

            Assert.Equal("Level", level.Value<string>("display_name"));
            Assert.Equal(2, level.Value<int>("children_count"));
            Assert.Null(level["children"]);
            Assert.Equal("B.nwc", onlyB.Single().Value<string>("display_name"));
            // With two models, the valid indices are 0 and 1.
            Assert.Equal("Invalid model_index: 2. Range: 0-1", Fail("get_model_tree", new { model_index = 2 }));
        }

        [Fact]
        public void PropertiesFormatEveryValueType()
        {
            var data = new PropertyCategory("Data", "Data");
            // Each property uses its name as both internal and display name, so the dictionary
            // below is keyed by the same names.
            void Add(string name, VariantDataType type, object value) =>
                data.Properties.Add(new DataProperty(name, name, new VariantData(type, value)));
            Add("double", VariantDataType.Double, 1.5);
            Add("int", VariantDataType.Int32, 7);
            Add("bool", VariantDataType.Boolean, true);
            Add("text", VariantDataType.DisplayString, "red");
            Add("date", VariantDataType.DateTime, new DateTime(2027, 1, 2, 3, 4, 5));
            Add("length", VariantDataType.DoubleLength, 2.5);
            Add("area", VariantDataType.DoubleArea, 6.25);
            Add("volume", VariantDataType.DoubleVolume, 0.125);
            Add("angle", VariantDataType.DoubleAngle, 0.5);
            Add("constant", VariantDataType.NamedConstant, new NamedConstant("Grade A"));
            Add("identifier", VariantDataType.IdentifierString, "ID-9");
            Add("point", VariantDataType.Point3D, new Point3D(1, 2, 3));
            Add("none", VariantDataType.None, null);
            // Pipe has no other category, so Data is the first one returned.
            test.Pipe.PropertyCategories.Add(data);

            var values = Ok("get_model_item_properties", new { instance_guid = Guid(test.Pipe) })["property_categories"][0]["properties"]
                .ToDictionary(p => p.Value<string>("name"), p => p.Value<string>("value"));

            // In insertion order: numbers print in their shortest form and a Boolean as True. The
            // date is year-month-day with 24-hour time, a named constant shows its display name, a
            // point is a bracketed triple, and None gives a null value.
            Assert.Equal(new[] { "1.5", "7", "True", "red", "2027-01-02 03:04:05", "2.5", "6.25", "0.125", "0.5", "Grade A", "ID-9", "(1, 2, 3)", null },
                values.Values);
        }

        [Fact]
        public void PropertiesFindAnItemByPathOrSayNotFound()
        {
            // The path is display names from the model root down.
            var column = Ok("get_model_item_properties", new { path = new[] { "A.nwc", "Level", "Column" } });

            Assert.Equal(Guid(test.Column), column.Value<string>("instance_guid"));
            // Material is the first Element property added to Column.
            Assert.Equal("Steel", column["property_categories"][0]["properties"][0].Value<string>("value"));
            Assert.StartsWith("Model item not found", Fail("get_model_item_properties", new { path = new[] { "A.nwc", "Roof" } }));
        }

        [Fact]
        public void SetSelectionReplacesWhatGetSelectedItemsReads()
        {
            Ok("set_selection", new { instance_guids = new[] { Guid(test.Slab), Guid(test.Pipe) } });
            var first = Ok("get_selected_items")["items"].Select(i => i.Value<string>("display_name"));
            Assert.Equal(new[] { "Slab", "Pipe" }, first);

            // A second set_selection replaces the first rather than adding to it, leaving only
            // Column.
            Assert.Equal(1, Ok("set_selection", new { instance_guids = new[] { Guid(test.Column) } }).Value<int>("selected_count"));
            var second = Ok("get_selected_items")["items"].Single();
            Assert.Equal(Guid(test.Column), second.Value<string>("instance_guid"));
        }

        [Fact]
        public void BoundingBoxOfAnItemOrOfTheSelection()
        {
            var column = Ok("get_bounding_box", new { instance_guid = Guid(test.Column) });
            // Column spans z 0.5 to 3.5, so its centre z is 2.
            Assert.Equal(2, column["center"].Value<double>("z"));

            // Nothing is selected on a fresh document.
            Assert.Equal("No items selected", Fail("get_bounding_box", new { use_selection = true }));
            test.Doc.CurrentSelection.CopyFrom(new[] { test.Column, test.Pipe });
            var selection = Ok("get_bounding_box", new { use_selection = true });
            // This is the union of Column (0,0,0.5)-(1,2,3.5) and Pipe (20,0,0)-(21,4,1): min
            // 0,0,0 and max 21,4,3.5, read min first, then max.
            Assert.Equal(new[] { 0.0, 0, 0, 21, 4, 3.5 }, Numbers(selection["min"]).Concat(Numbers(selection["max"])));
        }

        [Fact]
        public void ModelBoundsAreTheUnionOfAllItemBoxes()
        {
            var bounds = Ok("get_model_bounds");

            Assert.Equal(new[] { 0.0, 0, 0 }, Numbers(bounds["min"]));
            // Adding Slab's box to the union raises max y to 10.
            Assert.Equal(new[] { 21.0, 10, 3.5 }, Numbers(bounds["max"]));
            Assert.Equal(2, bounds.Value<int>("model_count"));
        }

        [Fact]
        public void MeasureDistanceBetweenPointsOrItemCentres()
        {
            var points = Ok("measure_distance", new { point_a = new { x = 0, y = 0, z = 0 }, point_b = new { x = 3, y = 4, z = 12 } });
            var items = Ok("measure_distance", new { guid_a = Guid(test.Slab), guid_b = Guid(test.Pipe) });

            // The 3, 4, 12 offsets give 13 in 3D. Dropping z leaves the 3-4-5 triangle, so the 2D
            // distance is 5.
            Assert.Equal(13, points.Value<double>("distance_3d"));
            Assert.Equal(5, points.Value<double>("distance_2d"));
            // Centres are Slab (5,5,0.25) and Pipe (20.5,2,0.5), and delta is b minus a.
            Assert.Equal(new[] { 15.5, -3, 0.25 }, Numbers(items["delta"]));
            // A lone guid_a completes neither pair.
            Assert.Equal("Provide either point_a/point_b or guid_a/guid_b", Fail("measure_distance", new { guid_a = Guid(test.Slab) }));
        }

        /// <summary>
        /// Searches the Element category and returns the display names of the matches in the order
        /// the command lists them.
        /// </summary>
        private static string[] Found(string property, string condition, string value) =>
            Ok("search_model_items", new { category = "Element", property, condition, value })["items"]
                .Select(i => i.Value<string>("display_name")).ToArray();

        [Fact]
        public void SearchAppliesEachCondition()
        {
            // contains ignores case, so ncr finds Concrete.
            Assert.Equal(new[] { "Slab" }, Found("Material", "contains", "ncr"));
            Assert.Equal(new[] { "Column" }, Found("Material", "equals", "Steel"));
            // Pipe has no Element category, so even the negated test leaves it out: the property
            // must exist.
            Assert.Equal(new[] { "Slab" }, Found("Material", "not_equals", "Steel"));
            // Length is 3.0 on Column and 0.3 on Slab.
            Assert.Equal(new[] { "Column" }, Found("Length", "greater_than", "1"));
            Assert.Equal(new[] { "Slab" }, Found("Length", "less_than", "1"));
            Assert.Equal(new[] { "Column" }, Found("Material", "wildcard", "S?ee*"));
            // A wildcard must match the whole value, so Conc alone does not match Concrete.
            Assert.Empty(Found("Material", "wildcard", "Conc"));
        }

        [Fact]
        public void SearchCapsResultsAndNeedsCategoryAndProperty()
        {
            // Count exists on Slab and Column. total_found reports both, though only one item is
            // returned.
            var capped = Ok("search_model_items", new { category = "Element", property = "Count", max_results = 1 });

            Assert.Equal(2, capped.Value<int>("total_found"));
            Assert.Single(capped["items"]);
            Assert.Equal("Missing required parameters: category, property", Fail("search_model_items", new { category = "Element" }));
        }

        [Fact]
        public void QuantificationGivesNumbersAndSortedDimensions()
        {
            var items = Ok("get_quantification_items")["items"];
            var column = items[1];

            // Items come in tree order, and Pipe is included although it has no properties; Level
            // and the file roots are not listed.
            Assert.Equal(new[] { "Slab", "Column", "Pipe" }, items.Select(i => i.Value<string>("display_name")));
            // Keys join category and property with a spaced slash. Values keep their JSON types:
            // Volume is a float and Count an integer.
            Assert.Equal(JTokenType.Float, column["properties"]["Element / Volume"].Type);
            Assert.Equal(1, column["properties"].Value<int>("Element / Count"));
            Assert.Equal("Steel", column["properties"].Value<string>("Element / Material"));
            // Column's box is 1 by 2 by 3, so the sides come largest first, followed by their
            // product, 6.
            Assert.Equal(new[] { 3.0, 2, 1, 6 }, Numbers(column["bbox_dimensions"]));
        }

        [Fact]
        public void QuantificationFiltersBySelectionCategoryAndCount()
        {
            Assert.Equal("No items selected", Fail("get_quantification_items", new { use_selection = true }));
            test.Doc.CurrentSelection.CopyFrom(new[] { test.Column, test.Slab });

            // Column is returned first although Slab precedes it in the tree, and max_items keeps
            // only that one. A category_filter matching no category empties the properties without
            // dropping the item.
            var filtered = Ok("get_quantification_items", new { use_selection = true, category_filter = "other", max_items = 1 });

            Assert.Equal(1, filtered.Value<int>("item_count"));
            Assert.Equal("Column", filtered["items"][0].Value<string>("display_name"));
            Assert.Empty(filtered["items"][0]["properties"]);
        }
    }
}
