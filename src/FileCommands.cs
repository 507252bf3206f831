/*
 * Implements three commands on the active Navisworks document: opening a file in place of the
 * current model, appending models from another file, and saving. Each command reads an optional
 * "path" from the JSON parameters and checks both the input and the active document before calling
 * the document API inside a try/catch. Every outcome, including exceptions, comes back as an
 * McpResponse Ok or Error value, so nothing is thrown to the caller. Open and append need the path
 * to exist on disk. Save takes a new path or falls back to the document's current file name.
 */
using System;
using System.IO;
using Autodesk.Navisworks.Api;
using Newtonsoft.Json.Linq;
using NavisMCPBridge.Models;

namespace NavisMCPBridge.Commands
{
    // ================================================================
    //  OpenFileCommand — Open an NWD/NWC file
    // ================================================================

    public class OpenFileCommand : INavisCommand
    {
        public string Name => "open_file";

        public McpResponse Execute(JObject parameters)
        {
            // A null parameters object yields a null path, which the next check turns into a
            // missing-parameter error.
            string path = parameters?.Value<string>("path");

            if (string.IsNullOrEmpty(path))
                return McpResponse.Error("", "Missing required parameter: path");

            // File.Exists also returns false for directories and for paths the process cannot
            // access, so all of these report "File not found" before the document is touched.
            if (!File.Exists(path))
                return McpResponse.Error("", $"File not found: {path}");

            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document context");

            try
            {
                // TryOpenFile signals failure through its bool result, and the catch below handles
                // any exception it throws instead.
                if (!doc.TryOpenFile(path))
                    return McpResponse.Error("", $"Failed to open file: {path}");

                // These values are read after the open, so they describe the newly loaded file
                // rather than the previous one.
                var data = new JObject
                {
                    ["file_name"] = doc.FileName,
                    ["model_count"] = doc.Models.Count
                };

                return McpResponse.Ok("", $"File opened: {path}", data);
            }
            catch (Exception ex)
            {
                return McpResponse.Error("", $"Failed to open file: {ex.Message}");
            }
        }
    }

    // ================================================================
    //  AppendFileCommand — Append models from another file
    // ================================================================

    public class AppendFileCommand : INavisCommand
    {
        public string Name => "append_file";

        public McpResponse Execute(JObject parameters)
        {
            string path = parameters?.Value<string>("path");

            if (string.IsNullOrEmpty(path))
                return McpResponse.Error("", "Missing required parameter: path");

            if (!File.Exists(path))
                return McpResponse.Error("", $"File not found: {path}");

            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            try
            {
                // AppendFile returns nothing here, so a failure shows up only as an exception
                // caught below.
                doc.AppendFile(path);

                // model_count is the document's total after the append, not the number of models
                // just added.
                var data = new JObject
                {
                    ["model_count"] = doc.Models.Count
                };

                return McpResponse.Ok("", $"File appended: {path}", data);
            }
            catch (Exception ex)
            {
                return McpResponse.Error("", $"Failed to append file: {ex.Message}");
            }
        }
    }

    // ================================================================
    //  SaveFileCommand — Save the current document
    // ================================================================

    public class SaveFileCommand : INavisCommand
    {
        public string Name => "save_file";

        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            // Unlike open and append, path is optional here and is not checked for existence,
            // because the target may be a new file.
            string path = parameters?.Value<string>("path");

            try
            {
                // An explicit path takes precedence even when the document already has a file
                // name, so passing "a.nwd" to a document loaded from "b.nwd" writes a.nwd and
                // leaves b.nwd untouched.
                if (!string.IsNullOrEmpty(path))
                {
                    // Save to a new path
                    doc.SaveFile(path);
                    return McpResponse.Ok("", $"Document saved to: {path}");
                }
                else if (!string.IsNullOrEmpty(doc.FileName))
                {
                    // Save to the current path (overwrite)
                    doc.SaveFile(doc.FileName);
                    return McpResponse.Ok("", $"Document saved: {doc.FileName}");
                }
                else
                {
                    // A document that has never been saved and gets no path fails here without
                    // calling SaveFile.
                    return McpResponse.Error("", "No file name set — provide a 'path' parameter");
                }
            }
            catch (Exception ex)
            {
                return McpResponse.Error("", $"Failed to save: {ex.Message}");
            }
        }
    }
}
