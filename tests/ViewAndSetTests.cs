/*
 * Exercises the selection-set, saved-viewpoint, current-viewpoint and section-plane commands
 * through TestDocument's Ok and Fail helpers. Clip planes are checked on the document's current
 * viewpoint as well as in the JSON. The fixture holds a Sets folder containing Slabs, a top-level
 * All set of three items, and a Views folder containing North beside a top-level Top viewpoint.
 * Listings flatten these trees with each folder before its contents and paths joined by " / ".
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static NavisMCPBridge.Tests.TestDocument;

namespace NavisMCPBridge.Tests
{
    /// <summary>Selection sets, saved and current viewpoints, and section planes.</summary>
    public class ViewAndSetTests
    {
        /// <summary>
        /// xUnit creates the class once for each test, so objects made by one test never reach
        /// another.
        /// </summary>
        private readonly TestDocument test = new TestDocument();

        /// <summary>
        /// Reduces listing entries to their path strings for order-sensitive comparison.
        /// </summary>
        private static string[] Paths(JToken entries) => entries.Select(e => e.Value<string>("path")).ToArray();

        [Fact]
        public void SelectionSetsListWithFolderPathsAndCounts()
        {
            var sets = Ok("list_selection_sets")["selection_sets"];

            Assert.Equal(new[] { "Sets", "Sets / Slabs", "All" }, Paths(sets));
            Assert.True(sets[0].Value<bool>("is_folder"));
            Assert.Equal(3, sets[2].Value<int>("item_count"));
        }

        [Fact]
        public void CreatedSetIsListedAndDeletedByItsGuid()
        {
            // create_selection_set builds the set from the current selection, so one item is
            // selected first and item_count comes back as 1.
            test.Doc.CurrentSelection.CopyFrom(new[] { test.Column });

            var guid = Ok("create_selection_set", new { name = "Columns" }).Value<string>("guid");
            var listed = Ok("list_selection_sets")["selection_sets"].Single(s => s.Value<string>("guid") == guid);
            Assert.Equal(1, listed.Value<int>("item_count"));

            // Deleting by GUID echoes that GUID and leaves only the fixture's three entries.
            Assert.Equal(guid, Ok("delete_selection_set", new { set_guid = guid }).Value<string>("deleted_guid"));
            Assert.Equal(new[] { "Sets", "Sets / Slabs", "All" }, Paths(Ok("list_selection_sets")["selection_sets"]));
        }

        [Fact]
        public void SelectionSetErrorsAndDeleteByTopLevelName()
        {
            Assert.Equal("Missing required parameter: name", Fail("create_selection_set"));
            // With nothing selected, the create fails instead of making an empty set.
            Assert.StartsWith("No items currently selected", Fail("create_selection_set", new { name = "Empty" }));
            Assert.Equal("Missing required parameter: set_guid or name", Fail("delete_selection_set"));
            // Slabs lives inside the Sets folder, and deleting it by name is not found. The
            // top-level All below is deleted by name.
            Assert.Equal("Selection set not found", Fail("delete_selection_set", new { name = "Slabs" }));

            Ok("delete_selection_set", new { name = "All" });
            Assert.Equal(new[] { "Sets", "Sets / Slabs" }, Paths(Ok("list_selection_sets")["selection_sets"]));
        }

        [Fact]
        public void SavedViewpointsListFoldersBeforeTheirViews()
        {
            var views = Ok("list_saved_viewpoints")["viewpoints"];

            Assert.Equal(new[] { "Views", "Views / North", "Top" }, Paths(views));
            Assert.True(views[0].Value<bool>("is_folder"));
            // North is stored at y = -20, the same position later restored from it by GUID.
            Assert.Equal(-20, views[1]["position"].Value<double>("y"));
        }

        [Fact]
        public void SavedViewpointIsRestoredByNameAndByGuid()
        {
            Ok("set_current_viewpoint", new { position = new { x = 1, y = 2, z = 3 } });
            Ok("create_saved_viewpoint", new { name = "Mine" });
            // Projection and focal distance are changed after saving, so the restore below can
            // show they revert.
            Ok("set_current_viewpoint", new { position = new { x = 9, y = 9, z = 9 }, projection = "orthographic", focal_distance = 4 });
            Assert.Equal("Orthographic", Ok("get_current_viewpoint").Value<string>("projection"));

            // The lowercase "mine" restores the saved "Mine", so name lookup ignores case. The
            // restore brings back position 1, 2, 3 and Perspective projection.
            Ok("set_current_viewpoint", new { viewpoint_name = "mine" });
            var restored = Ok("get_current_viewpoint");
            Assert.Equal(new[] { 1.0, 2, 3 }, Numbers(restored["position"]));
            Assert.Equal("Perspective", restored.Value<string>("projection"));

            // Index 1 of the listing is North, right after its Views folder.
            var north = Ok("list_saved_viewpoints")["viewpoints"][1].Value<string>("guid");
            Ok("set_current_viewpoint", new { viewpoint_guid = north });
            Assert.Equal(new[] { 0.0, -20, 5 }, Numbers(Ok("get_current_viewpoint")["position"]));
        }

        [Fact]
        public void DeletedViewpointIsNoLongerListed()
        {
            var guid = Ok("create_saved_viewpoint", new { name = "Temp" }).Value<string>("guid");
            // A newly saved viewpoint goes to the end of the top level.
            Assert.Equal("Temp", Paths(Ok("list_saved_viewpoints")["viewpoints"]).Last());

            Ok("delete_saved_viewpoint", new { viewpoint_guid = guid });
            Assert.Equal(new[] { "Views", "Views / North", "Top" }, Paths(Ok("list_saved_viewpoints")["viewpoints"]));
        }

        [Fact]
        public void ViewpointErrors()
        {
            Assert.Equal("Missing required parameter: name", Fail("create_saved_viewpoint"));
            Assert.Equal("Missing required parameter: viewpoint_guid", Fail("delete_saved_viewpoint"));
            // Errors quote the value searched for. The same unknown GUID gives one message for
            // delete and for restore.
            Assert.Equal("Saved viewpoint not found with GUID: x", Fail("delete_saved_viewpoint", new { viewpoint_guid = "x" }));
            Assert.Equal("Saved viewpoint not found with GUID: x", Fail("set_current_viewpoint", new { viewpoint_guid = "x" }));
            Assert.Equal("Saved viewpoint not found with name: Side", Fail("set_current_viewpoint", new { viewpoint_name = "Side" }));
        }

        [Fact]
        public void ViewDirectionFollowsTheRotation()
        {
            // With no rotation set, the view looks down -Z.
            Assert.Equal(new[] { 0.0, 0, -1 }, Numbers(Ok("get_current_viewpoint")["view_direction"]));

            var half = Math.Sqrt(0.5);
            // a = d = sqrt(0.5) with b = c = 0 is a quarter turn that carries -Z to +Y. Rounding
            // to nine places below removes the floating-point residue.
            Ok("set_current_viewpoint", new { rotation = new { a = half, b = 0, c = 0, d = half } });

            var direction = Numbers(Ok("get_current_viewpoint")["view_direction"]);
            Assert.Equal(new[] { 0.0, 1, 0 }, direction.Select(v => Math.Round(v, 9)));
        }

        [Fact]
        public void EnabledPlaneReachesTheDocumentsViewpoint()
        {
            // Alignment xz gives normal (0, 1, 0). The distance is the normal's dot product with
            // the point: 0*5 + 1*4 + 0*1 = 4.
            Ok("enable_section_plane", new { plane_index = 2, alignment = "xz", point = new { x = 5, y = 4, z = 1 } });
            // No plane_index is given, and the plane is read back from slot 0. Normal (1, 0, 0)
            // through (3, 7, 7) gives distance 3.
            Ok("enable_section_plane", new { normal = new { x = 1, y = 0, z = 0 }, point = new { x = 3, y = 7, z = 7 } });

            // The planes are read from the document's viewpoint, not the response, showing the
            // command writes through to it.
            var planes = test.Doc.CurrentViewpoint.Value.ClipPlanes;
            var xz = planes.GetClipPlane(2);
            var yz = planes.GetClipPlane(0);
            Assert.True(planes.IsClipPlaneEnabled(2) && planes.IsClipPlaneEnabled(0));
            Assert.Equal(new[] { 0.0, 1, 0, 4 }, new[] { xz.NormalX, xz.NormalY, xz.NormalZ, xz.Distance });
            Assert.Equal(new[] { 1.0, 0, 0, 3 }, new[] { yz.NormalX, yz.NormalY, yz.NormalZ, yz.Distance });
        }

        [Fact]
        public void DisableOnePlaneOrAll()
        {
            Ok("enable_section_plane", new { plane_index = 1 });
            Ok("enable_section_plane", new { plane_index = 3 });

            // With plane_index, only that slot is disabled, and plane 3 stays enabled.
            Ok("disable_section_plane", new { plane_index = 1 });
            var planes = test.Doc.CurrentViewpoint.Value.ClipPlanes;
            Assert.False(planes.IsClipPlaneEnabled(1));
            Assert.True(planes.IsClipPlaneEnabled(3));

            // Without plane_index, every slot is disabled, checked over all planes.Count indices.
            Ok("disable_section_plane");
            // The viewpoint's ClipPlanes is fetched again after the call rather than reusing the
            // earlier value.
            planes = test.Doc.CurrentViewpoint.Value.ClipPlanes;
            Assert.DoesNotContain(Enumerable.Range(0, planes.Count), planes.IsClipPlaneEnabled);
        }
    }
}
