// Stand-in for the Navisworks API (Navisworks is not on these machines): the application, the
// document and its models. It holds the document's state; it renders and reads no real files.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Timeliner;

namespace Autodesk.Navisworks.Api
{
    public static class Application
    {
        /// <summary>The open document; the host (here the example or a test) gives it.</summary>
        public static Document ActiveDocument { get; set; }

        public static ProductVersion Version { get; } = new ProductVersion();
    }

    public class ProductVersion
    {
        public string RuntimeProductName => "Navisworks API stand-in";
    }

    public enum Units { Meters, Millimeters, Feet }

    public class Document
    {
        public Document()
        {
            SavedViewpoints = new DocumentSavedViewpoints(CurrentViewpoint);
        }

        public ModelCollection Models { get; } = new ModelCollection();
        public DocumentCurrentSelection CurrentSelection { get; } = new DocumentCurrentSelection();
        public DocumentCurrentViewpoint CurrentViewpoint { get; } = new DocumentCurrentViewpoint();
        public DocumentSelectionSets SelectionSets { get; } = new DocumentSelectionSets();
        public DocumentSavedViewpoints SavedViewpoints { get; }
        public DocumentTimeliner Timeliner { get; } = new DocumentTimeliner();
        internal DocumentClash Clash { get; } = new DocumentClash();

        public Units Units { get; set; }
        public string FileName { get; set; }
        public string CurrentFileName => FileName;
        public string Title => string.IsNullOrEmpty(FileName) ? "Untitled" : Path.GetFileName(FileName);
        public bool IsClear => Models.Count == 0;

        /// <summary>
        /// Replaces the models with one model for the file; false, with the document left as it
        /// was, when the file does not exist or cannot be loaded (an empty file).
        /// </summary>
        public bool TryOpenFile(string path)
        {
            if (!File.Exists(path) || new FileInfo(path).Length == 0) return false;
            Models.Clear();
            CurrentSelection.CopyFrom(new ModelItem[0]);
            AppendFile(path);
            FileName = path;
            return true;
        }

        /// <summary>Adds one model for the file, its root item named after the file.</summary>
        public void AppendFile(string path)
        {
            Models.Add(new Model(path, new ModelItem(Path.GetFileName(path), "File")));
        }

        /// <summary>Writes the models' file names, a line each, and makes path the document's file.</summary>
        public void SaveFile(string path)
        {
            File.WriteAllLines(path, Models.Select(m => m.FileName));
            FileName = path;
        }
    }

    public class Model
    {
        public Model(string fileName, ModelItem rootItem)
        {
            FileName = fileName;
            RootItem = rootItem;
        }

        public string FileName { get; }
        public ModelItem RootItem { get; }
    }

    public class ModelCollection : List<Model> { }
}
