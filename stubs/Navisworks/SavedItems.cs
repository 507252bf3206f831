// Stand-in for the Navisworks API (Navisworks is not on these machines): saved items, folders,
// saved viewpoints and selection sets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public abstract class SavedItem
    {
        public string DisplayName { get; set; }
        public Guid Guid { get; private set; } = Guid.NewGuid();

        /// <summary>A deep copy that keeps the item's Guid.</summary>
        public SavedItem CreateCopy()
        {
            var copy = (SavedItem)MemberwiseClone();
            copy.CopyParts();
            return copy;
        }

        /// <summary>Gives a fresh copy its own copies of the parts it must not share.</summary>
        internal virtual void CopyParts() { }
    }

    public class GroupItem : SavedItem
    {
        public SavedItemCollection Children { get; private set; } = new SavedItemCollection();

        internal override void CopyParts() => Children = Children.CopyItems();
    }

    public class FolderItem : GroupItem { }

    /// <summary>Enumerates a snapshot, so the document can be edited while it is walked.</summary>
    public class SavedItemCollection : IEnumerable<SavedItem>
    {
        private readonly List<SavedItem> items = new List<SavedItem>();

        public SavedItem this[int index]
        {
            get => items[index];
            internal set => items[index] = value;
        }

        public void Add(SavedItem item) => items.Add(item);
        internal void RemoveAt(int index) => items.RemoveAt(index);

        internal SavedItemCollection CopyItems()
        {
            var copy = new SavedItemCollection();
            foreach (var item in items) copy.Add(item.CreateCopy());
            return copy;
        }

        public IEnumerator<SavedItem> GetEnumerator() => items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SavedViewpoint : SavedItem
    {
        public SavedViewpoint(Viewpoint viewpoint)
        {
            Viewpoint = viewpoint;
        }

        public Viewpoint Viewpoint { get; private set; }

        internal override void CopyParts() => Viewpoint = Viewpoint.CreateCopy();
    }

    /// <summary>A set of explicit items; the stand-in holds no search-based sets.</summary>
    public class SelectionSet : SavedItem
    {
        public SelectionSet(IEnumerable<ModelItem> items)
        {
            ExplicitModelItems = new ModelItemCollection(items);
        }

        public ModelItemCollection ExplicitModelItems { get; private set; }
        public bool HasExplicitModelItems => ExplicitModelItems != null;
        public bool HasSearch => false;

        internal override void CopyParts() => ExplicitModelItems = new ModelItemCollection(ExplicitModelItems);
    }
}
