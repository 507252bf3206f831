// Stand-in for the Navisworks API (Navisworks is not on these machines): clash tests and their
// results as the document holds them. No clash engine is rebuilt: running a test marks it as
// run, and its results are those the document holds. A result the document holds is read-only;
// its status changes through TestsEditResultStatus.
using System;
using System.Linq;

namespace Autodesk.Navisworks.Api.Clash
{
    public static class ClashDocumentExtensions
    {
        public static DocumentClash GetClash(this Document document) => document.Clash;
    }

    public class DocumentClash
    {
        public DocumentClashTests TestsData { get; } = new DocumentClashTests();
    }

    public class DocumentClashTests
    {
        public ClashTests Value { get; } = new ClashTests();

        public void TestsRunTest(ClashTest test) => test.Status = ClashTestStatus.Done;

        public void TestsAddCopy(GroupItem parent, ClashTest test)
        {
            var copy = (ClashTest)test.CreateCopy();
            foreach (var result in copy.Children.OfType<ClashResult>()) result.IsReadOnly = true;
            parent.Children.Add(copy);
        }

        public void TestsEditResultStatus(ClashResult result, ClashResultStatus status) => result.SetStatus(status);
    }

    public class ClashTests
    {
        public GroupItem TestsRoot { get; } = new FolderItem();
    }

    public enum ClashTestType { Hard, Clearance, Duplicates }

    public enum ClashTestStatus { New, Done }

    /// <summary>A test; its children are its results.</summary>
    public class ClashTest : GroupItem
    {
        public ClashTestType TestType { get; set; }
        public double Tolerance { get; set; }
        public ClashTestStatus Status { get; set; }
    }

    public enum ClashResultStatus { New, Active, Approved, Resolved }

    public class ClashResult : SavedItem
    {
        private ClashResultStatus status;

        /// <summary>Set while a result is built; the document's results refuse it.</summary>
        public ClashResultStatus Status
        {
            get => status;
            set
            {
                if (IsReadOnly) throw new InvalidOperationException("The clash result is read-only");
                SetStatus(value);
            }
        }

        internal bool IsReadOnly { get; set; }

        /// <summary>Approving records who approved the result and when.</summary>
        internal void SetStatus(ClashResultStatus value)
        {
            status = value;
            if (value != ClashResultStatus.Approved) return;
            ApprovedBy = Environment.UserName;
            ApprovedTime = DateTime.Now;
        }

        public double Distance { get; set; }
        public string Description { get; set; }
        public Point3D Center { get; set; }
        public ModelItem Item1 { get; set; }
        public ModelItem Item2 { get; set; }

        /// <summary>The stand-in's items are whole objects, so the composite item is the item itself.</summary>
        public ModelItem CompositeItem1 => Item1;
        public ModelItem CompositeItem2 => Item2;

        public DateTime? CreatedTime { get; set; }
        public string ApprovedBy { get; private set; }
        public DateTime? ApprovedTime { get; private set; }
    }
}
