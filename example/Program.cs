// Does Navisworks' part for the add-in, and no more: gives the stand-in API (stubs/Navisworks)
// an active document like one Navisworks holds after opening a project, then calls the add-in's
// Execute as Navisworks would, and runs until stopped.
using System;
using System.IO;
using System.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Timeliner;
using NavisMCPBridge;

var folder = Path.GetTempPath();
var doc = new Document { Units = Units.Meters, FileName = Path.Combine(folder, "Tower.nwd") };

var column1 = Item("Column C1", "Structural Column", Box(0, 0, 0, 0.4, 0.4, 3),
    Element("Concrete", 3.0, 0.48, 0.48, 1));
var column2 = Item("Column C2", "Structural Column", Box(6, 0, 0, 6.4, 0.4, 3),
    Element("Concrete", 3.0, 0.48, 0.48, 2));
var beam = Item("Beam B1", "Structural Framing", Box(0, 0, 3, 6.4, 0.3, 3.5),
    Element("Steel", 6.4, 0.96, 0.15, 3));
// The wall's box spans x -0.1 to 7 and y 0.2 to 0.4, so it overlaps both columns (x 0–0.4 and
// 6–6.4), which the two clash results below pair it with.
var wall = Item("Wall W1", "Basic Wall", Box(-0.1, 0.2, 0, 7, 0.4, 3),
    Element("Brick", 7.1, 21.3, 4.26, 4));
var door = Item("Door D1", "Door", Box(2, 0.2, 0, 3, 0.4, 2.1),
    Element("Timber", 1.0, 2.1, 0.42, 5));

doc.Models.Add(new Model(Path.Combine(folder, "Structure.nwc"),
    Item("Structure.nwc", "File", null, null, Item("Level 1", "Layer", null, null, column1, column2, beam))));
doc.Models.Add(new Model(Path.Combine(folder, "Architecture.nwc"),
    Item("Architecture.nwc", "File", null, null, Item("Level 1", "Layer", null, null, wall, door))));

doc.CurrentViewpoint.CopyFrom(new Viewpoint { Position = new Point3D(-10, -10, 8), HeightField = 0.785 });
var views = new FolderItem { DisplayName = "Level 1" };
views.Children.Add(new SavedViewpoint(new Viewpoint { Position = new Point3D(3, -15, 1.7), HeightField = 0.785 })
    { DisplayName = "South elevation" });
// The document stores a deep copy that keeps the Guid, so later edits to views do not reach it.
doc.SavedViewpoints.AddCopy(views);
// The set's copy gets its own item list, but it holds the same ModelItem objects as the models.
doc.SelectionSets.AddCopy(new SelectionSet(new[] { column1, column2 }) { DisplayName = "Columns" });

var frame = new TimelinerTask { DisplayName = "Frame", PlannedStartDate = new DateTime(2027, 3, 1), PlannedEndDate = new DateTime(2027, 4, 30) };
frame.Children.Add(new TimelinerTask { DisplayName = "Columns", PlannedStartDate = new DateTime(2027, 3, 1), PlannedEndDate = new DateTime(2027, 3, 31) });
doc.Timeliner.TaskAddCopy(frame);
// Across nested tasks the simulation helper finds start 2027-03-01 (Frame and Columns) and end
// 2027-06-11 (Walls).
doc.Timeliner.TaskAddCopy(new TimelinerTask { DisplayName = "Walls", PlannedStartDate = new DateTime(2027, 5, 3), PlannedEndDate = new DateTime(2027, 6, 11) });

var clashes = new ClashTest { DisplayName = "Structure vs Architecture", TestType = ClashTestType.Hard };
clashes.Children.Add(new ClashResult { DisplayName = "Clash1", Status = ClashResultStatus.New, Distance = -0.2,
    Description = "Hard", Center = new Point3D(0.15, 0.3, 1.5), Item1 = column1, Item2 = wall, CreatedTime = new DateTime(2027, 2, 1, 9, 0, 0) });
clashes.Children.Add(new ClashResult { DisplayName = "Clash2", Status = ClashResultStatus.New, Distance = -0.2,
    Description = "Hard", Center = new Point3D(6.2, 0.3, 1.5), Item1 = column2, Item2 = wall, CreatedTime = new DateTime(2027, 2, 1, 9, 0, 0) });
// The stored copy's results are marked read-only, so their Status setter throws from now on;
// status changes go through TestsEditResultStatus.
doc.GetClash().TestsData.TestsAddCopy(doc.GetClash().TestsData.Value.TestsRoot, clashes);

Application.ActiveDocument = doc;
// A console app has no SynchronizationContext, so the server dispatches commands inline on its
// worker threads.
new NavisMCPBridgeAddIn().Execute();
// Server is null until Execute has run, so the port can only be read after it.
Console.WriteLine($"NavisMCPBridge listening on 127.0.0.1:{NavisMCPBridgeAddIn.Server.Port} (Ctrl+C stops it)");
// The server runs on thread-pool background threads, which would not keep the process alive once
// this thread returned.
Thread.Sleep(Timeout.Infinite);

// Groups pass null box and properties; their BoundingBox is the union of their children's, e.g.
// the Structure level gives (0,0,0) to (6.4,0.4,3.5).
static ModelItem Item(string name, string type, BoundingBox3D box, PropertyCategory properties, params ModelItem[] children)
{
    var item = new ModelItem(name, type, box);
    if (properties != null) item.PropertyCategories.Add(properties);
    item.Children.AddRange(children);
    return item;
}

static BoundingBox3D Box(double x1, double y1, double z1, double x2, double y2, double z2) =>
    new BoundingBox3D(new Point3D(x1, y1, z1), new Point3D(x2, y2, z2));

static PropertyCategory Element(string material, double length, double area, double volume, int mark)
{
    var category = new PropertyCategory("Element", "Element");
    category.Properties.Add(new DataProperty("Material", "Material", VariantData.FromDisplayString(material)));
    category.Properties.Add(new DataProperty("Length", "Length", new VariantData(VariantDataType.DoubleLength, length)));
    category.Properties.Add(new DataProperty("Area", "Area", new VariantData(VariantDataType.DoubleArea, area)));
    category.Properties.Add(new DataProperty("Volume", "Volume", new VariantData(VariantDataType.DoubleVolume, volume)));
    category.Properties.Add(new DataProperty("Mark", "Mark", new VariantData(VariantDataType.Int32, mark)));
    return category;
}
