/*
 * Builds a small fixed document, makes it the active document, and offers helpers that send a
 * command through the same CommandDispatcher the server uses and unpack the reply. Each
 * construction replaces Application.ActiveDocument, so the latest TestDocument is the one commands
 * act on. Ok and Fail assert the success flag and return data or message, and Numbers turns a JSON
 * object of coordinates into an array.
 */
using System;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Timeliner;
using NavisMCPBridge.Core;
using Newtonsoft.Json.Linq;
using Xunit;

// Application.ActiveDocument is static, so tests that set it do not run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NavisMCPBridge.Tests
{
    /// <summary>
    /// A small document, made the stand-in's active document, and requests run through the
    /// dispatcher as the server runs them.
    /// </summary>
    internal class TestDocument
    {
        /// <summary>
        /// Shared by all instances and never handed Doc, so commands reach the document through
        /// Application.ActiveDocument, set at the end of the constructor.
        /// </summary>
        private static readonly CommandDispatcher Dispatcher = new CommandDispatcher();

        public readonly Document Doc = new Document { Units = Units.Meters };
        /// <summary>
        /// Boxes run from the min corner to the max corner. Slab's top at 0.5 is Column's base, and
        /// Pipe sits apart at x 20 to 21 in the second model.
        /// </summary>
        public readonly ModelItem Slab = new ModelItem("Slab", "Floor", Box(0, 0, 0, 10, 10, 0.5));
        public readonly ModelItem Column = new ModelItem("Column", "Column", Box(0, 0, 0.5, 1, 2, 3.5));
        public readonly ModelItem Pipe = new ModelItem("Pipe", "Pipe", Box(20, 0, 0, 21, 4, 1));

        public TestDocument()
        {
            // The arguments are material, length, area, volume and count. Pipe gets none, so it
            // has no Element category.
            Properties(Slab, "Concrete", 0.3, 100.0, 30.0, 4);
            Properties(Column, "Steel", 3.0, 2.0, 6.0, 1);
            var level = new ModelItem("Level", "Layer");
            level.Children.AddRange(new[] { Slab, Column });
            var rootA = new ModelItem("A.nwc", "File");
            rootA.Children.Add(level);
            var rootB = new ModelItem("B.nwc", "File");
            rootB.Children.Add(Pipe);
            // Insertion order makes A.nwc model index 0 and B.nwc index 1.
            Doc.Models.Add(new Model("A.nwc", rootA));
            Doc.Models.Add(new Model("B.nwc", rootB));

            // Viewpoints and selection sets each get one folder and one top-level entry, so
            // commands that walk saved items meet both shapes.
            var views = new FolderItem { DisplayName = "Views" };
            views.Children.Add(new SavedViewpoint(new Viewpoint { Position = new Point3D(0, -20, 5) }) { DisplayName = "North" });
            Doc.SavedViewpoints.AddCopy(views);
            Doc.SavedViewpoints.AddCopy(new SavedViewpoint(new Viewpoint { Position = new Point3D(0, 0, 50) }) { DisplayName = "Top" });

            var sets = new FolderItem { DisplayName = "Sets" };
            sets.Children.Add(new SelectionSet(new[] { Slab }) { DisplayName = "Slabs" });
            Doc.SelectionSets.AddCopy(sets);
            Doc.SelectionSets.AddCopy(new SelectionSet(new[] { Slab, Column, Pipe }) { DisplayName = "All" });

            // Pour, Build's child, has only an actual start, so it is in progress while Build and
            // Fit-out are not started. Fit-out names the task type Temporary, which is never added
            // to the document's task types.
            var build = new TimelinerTask { DisplayName = "Build", PlannedStartDate = new DateTime(2027, 1, 1), PlannedEndDate = new DateTime(2027, 2, 28) };
            build.Children.Add(new TimelinerTask { DisplayName = "Pour", PlannedStartDate = new DateTime(2027, 1, 4), PlannedEndDate = new DateTime(2027, 1, 29), ActualStartDate = new DateTime(2027, 1, 5) });
            Doc.Timeliner.TaskAddCopy(build);
            Doc.Timeliner.TaskAddCopy(new TimelinerTask { DisplayName = "Fit-out", SimulationTaskTypeName = "Temporary", PlannedStartDate = new DateTime(2027, 3, 1), PlannedEndDate = new DateTime(2027, 3, 31) });

            var test = new ClashTest { DisplayName = "Hard 1" };
            // R1 has a centre and a creation time. R2 alone has an explicit Active status, and it
            // has no centre.
            test.Children.Add(new ClashResult { DisplayName = "R1", Item1 = Slab, Item2 = Column, Center = new Point3D(0.5, 1, 0.3), Distance = -0.1, CreatedTime = new DateTime(2027, 1, 1) });
            test.Children.Add(new ClashResult { DisplayName = "R2", Item1 = Column, Item2 = Pipe, Status = ClashResultStatus.Active, Distance = -0.2 });
            Doc.GetClash().TestsData.TestsAddCopy(Doc.GetClash().TestsData.Value.TestsRoot, test);

            // This comes last, so the document is complete when it becomes active.
            Application.ActiveDocument = Doc;
        }

        /// <summary>Runs a command and returns its data, failing when the command fails.</summary>
        public static JObject Ok(string command, object parameters = null)
        {
            var response = Run(command, parameters);
            // The reply's message becomes the assertion text, so a failing command shows its
            // reason.
            Assert.True(response.Value<bool>("success"), response.Value<string>("message"));
            // This is null when data is missing or is not a JSON object.
            return response["data"] as JObject;
        }

        /// <summary>Runs a command that must fail and returns its message.</summary>
        public static string Fail(string command, object parameters = null)
        {
            var response = Run(command, parameters);
            Assert.False(response.Value<bool>("success"));
            return response.Value<string>("message");
        }

        /// <summary>The values of an object such as {"x":…,"y":…,"z":…}, in order.</summary>
        public static double[] Numbers(JToken values) =>
            ((JObject)values).Properties().Select(p => (double)p.Value).ToArray();

        /// <summary>
        /// Wraps the command in a request like a client line, with id t and params null when none
        /// are given. The dispatcher's reply is turned into a JObject whatever its type.
        /// </summary>
        private static JObject Run(string command, object parameters) =>
            JObject.FromObject(Dispatcher.Dispatch(new JObject
            {
                ["id"] = "t",
                ["command"] = command,
                ["params"] = parameters == null ? null : JObject.FromObject(parameters)
            }));

        private static BoundingBox3D Box(double x1, double y1, double z1, double x2, double y2, double z2) =>
            new BoundingBox3D(new Point3D(x1, y1, z1), new Point3D(x2, y2, z2));

        /// <summary>
        /// Adds an Element category whose property names equal their display names, which is what
        /// the search and quantification tests look up.
        /// </summary>
        private static void Properties(ModelItem item, string material, double length, double area, double volume, int count)
        {
            var element = new PropertyCategory("Element", "Element");
            element.Properties.Add(new DataProperty("Material", "Material", VariantData.FromDisplayString(material)));
            element.Properties.Add(new DataProperty("Length", "Length", new VariantData(VariantDataType.DoubleLength, length)));
            element.Properties.Add(new DataProperty("Area", "Area", new VariantData(VariantDataType.DoubleArea, area)));
            element.Properties.Add(new DataProperty("Volume", "Volume", new VariantData(VariantDataType.DoubleVolume, volume)));
            element.Properties.Add(new DataProperty("Count", "Count", new VariantData(VariantDataType.Int32, count)));
            item.PropertyCategories.Add(element);
        }
    }
}
