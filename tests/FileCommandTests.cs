/*
 * Checks the file commands against the stub document, whose saved file lists one model file name
 * per line. Each test gets a fresh two-model TestDocument. TempFile writes non-empty placeholder
 * files under a shared temp folder, because an empty file is one that open_file fails on.
 */
using System.IO;
using Autodesk.Navisworks.Api;
using Xunit;
using static NavisMCPBridge.Tests.TestDocument;

namespace NavisMCPBridge.Tests
{
    /// <summary>open_file, append_file and save_file.</summary>
    public class FileCommandTests
    {
        private readonly TestDocument test = new TestDocument();

        private static string TempFile(string name)
        {
            var path = Path.Combine(Path.GetTempPath(), "navis-bridge-tests", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The text only makes the file non-empty; the empty.nwd case below shows why that
            // matters.
            File.WriteAllText(path, "model");
            return path;
        }

        [Fact]
        public void SaveWritesThePathThenTheDocumentsFile()
        {
            // A fresh document has no file name, so save_file without a path fails.
            Assert.StartsWith("No file name set", Fail("save_file"));
            var path = TempFile("saved.nwd");

            // Saving with a path writes the model names, A.nwc then B.nwc, and makes that path the
            // document's file name.
            Ok("save_file", new { path });
            Assert.Equal(new[] { "A.nwc", "B.nwc" }, File.ReadAllLines(path));
            Assert.Equal(path, test.Doc.FileName);

            test.Doc.AppendFile("C.nwc");
            // With no path, the stored file name is reused, and the model appended directly on the
            // document adds a third line.
            Ok("save_file");
            Assert.Equal(3, File.ReadAllLines(path).Length);
        }

        [Fact]
        public void OpenLeavesOneModelForTheFile()
        {
            var path = TempFile("open.nwd");

            // Opening replaces both models with one whose root is named after the file.
            var data = Ok("open_file", new { path });

            Assert.Equal(path, data.Value<string>("file_name"));
            Assert.Equal(1, data.Value<int>("model_count"));
            Assert.Equal("open.nwd", Application.ActiveDocument.Models[0].RootItem.DisplayName);

            var empty = TempFile("empty.nwd");
            File.WriteAllText(empty, "");
            // A failed open leaves the file name from the earlier successful open.
            Assert.Equal($"Failed to open file: {empty}", Fail("open_file", new { path = empty }));
            Assert.Equal(path, test.Doc.FileName);
        }

        [Fact]
        public void AppendAddsOneModel()
        {
            // Two models from TestDocument plus the appended one.
            Assert.Equal(3, Ok("append_file", new { path = TempFile("more.nwc") }).Value<int>("model_count"));
        }

        [Fact]
        public void OpenAndAppendNeedAnExistingPath()
        {
            var missing = Path.Combine(Path.GetTempPath(), "no-such-file.nwd");
            foreach (var command in new[] { "open_file", "append_file" })
            {
                Assert.Equal("Missing required parameter: path", Fail(command));
                Assert.Equal($"File not found: {missing}", Fail(command, new { path = missing }));
            }
            // After all four failures, the two original models are still there.
            Assert.Equal(2, test.Doc.Models.Count);
        }
    }
}
