// Stand-in for the Navisworks API (Navisworks is not on these machines): the parts of a document
// that the add-in reads and edits. Each stores what it is given as a copy and hands out what it stores.
using System.Collections.Generic;

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public class DocumentCurrentSelection
    {
        public ModelItemCollection SelectedItems { get; private set; } = new ModelItemCollection();

        /// <summary>Replaces the selection with the given items.</summary>
        public void CopyFrom(IEnumerable<ModelItem> items) => SelectedItems = new ModelItemCollection(items);
    }

    public class DocumentCurrentViewpoint
    {
        public Viewpoint Value { get; private set; } = new Viewpoint();

        public void CopyFrom(Viewpoint viewpoint) => Value = viewpoint.CreateCopy();
    }

    /// <summary>A document's tree of saved items: its top level and the folders below it.</summary>
    public abstract class DocumentSavedItems
    {
        public SavedItemCollection Value { get; } = new SavedItemCollection();

        public void AddCopy(SavedItem item) => Value.Add(item.CreateCopy());
        public void RemoveAt(int index) => Value.RemoveAt(index);
    }

    public class DocumentSelectionSets : DocumentSavedItems { }

    public class DocumentSavedViewpoints : DocumentSavedItems
    {
        private readonly DocumentCurrentViewpoint currentViewpoint;
        private SavedItem currentSavedViewpoint;

        internal DocumentSavedViewpoints(DocumentCurrentViewpoint currentViewpoint)
        {
            this.currentViewpoint = currentViewpoint;
        }

        /// <summary>Setting a saved viewpoint moves the current viewpoint to it.</summary>
        public SavedItem CurrentSavedViewpoint
        {
            get => currentSavedViewpoint;
            set
            {
                currentSavedViewpoint = value;
                if (value is SavedViewpoint saved) currentViewpoint.CopyFrom(saved.Viewpoint);
            }
        }
    }
}
