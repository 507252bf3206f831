/*
 * Three commands that work on the document's saved selection sets. Listing walks the saved-item
 * tree depth-first and flattens it into one JSON array, where each entry carries a " / "-joined
 * path from the top. Creating turns the current selection into a new named set. Deleting looks up
 * a set's position by GUID string, falls back to display name, and removes the set at that
 * position. Both lookups scan only the top level of the collection, so a set inside a folder
 * cannot be found there.
 */
using Autodesk.Navisworks.Api;
using Newtonsoft.Json.Linq;
using NavisMCPBridge.Models;
using System;

namespace NavisMCPBridge.Commands
{
    /// <summary>
    /// List all saved selection sets in the document.
    /// </summary>
    public class ListSelectionSetsCommand : INavisCommand
    {
        public string Name { get { return "list_selection_sets"; } }

        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null) return McpResponse.Error("", "No active document");

            var sets = new JArray();
            // An empty parent path makes each top-level entry's path its bare display name.
            CollectSelectionSets(doc.SelectionSets.Value, sets, "");

            var data = new JObject
            {
                ["count"] = sets.Count,
                ["selection_sets"] = sets,
            };

            return McpResponse.Ok("", $"{sets.Count} selection set(s)", data);
        }

        /// <summary>
        /// Pre-order walk: a folder's own entry is added before the entries of its children, and
        /// all of them go into the same output array. Items that are neither a SelectionSet nor a
        /// FolderItem are skipped, along with anything beneath them.
        /// </summary>
        private void CollectSelectionSets(SavedItemCollection items, JArray output, string parentPath)
        {
            foreach (var item in items)
            {
                // Example: set "Pipes" inside folder "Level 1" gets the path "Level 1 / Pipes".
                string path = string.IsNullOrEmpty(parentPath) ? item.DisplayName : $"{parentPath} / {item.DisplayName}";

                if (item is SelectionSet set)
                {
                    var entry = new JObject
                    {
                        ["display_name"] = set.DisplayName,
                        ["guid"] = set.Guid.ToString(),
                        ["path"] = path,
                        ["is_folder"] = false,
                    };

                    // Explicit items are tested before a search, so a set that has both is
                    // reported as "selection". Only that kind gets an item_count.
                    if (set.HasExplicitModelItems)
                    {
                        entry["type"] = "selection";
                        entry["item_count"] = set.ExplicitModelItems.Count;
                    }
                    else if (set.HasSearch)
                    {
                        entry["type"] = "search";
                    }
                    else
                    {
                        entry["type"] = "unknown";
                    }

                    output.Add(entry);
                }
                else if (item is FolderItem folder)
                {
                    output.Add(new JObject
                    {
                        ["display_name"] = folder.DisplayName,
                        ["guid"] = folder.Guid.ToString(),
                        ["path"] = path,
                        ["is_folder"] = true,
                    });
                    // Recursion has no depth limit. The folder's path becomes the prefix for
                    // everything below it.
                    CollectSelectionSets(folder.Children, output, path);
                }
            }
        }
    }

    /// <summary>
    /// Create a new selection set from current selection.
    /// Parameters: name (required)
    /// </summary>
    public class CreateSelectionSetCommand : INavisCommand
    {
        public string Name { get { return "create_selection_set"; } }

        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null) return McpResponse.Error("", "No active document");

            string name = parameters?.Value<string>("name");
            if (string.IsNullOrEmpty(name))
                return McpResponse.Error("", "Missing required parameter: name");

            // An empty selection is rejected before anything is built, so no empty set is ever
            // created.
            var currentSelection = doc.CurrentSelection.SelectedItems;
            if (currentSelection.Count == 0)
                return McpResponse.Error("", "No items currently selected. Select items first.");

            try
            {
                var selectionSet = new SelectionSet(currentSelection);
                selectionSet.DisplayName = name;
                doc.SelectionSets.AddCopy(selectionSet);

                return McpResponse.Ok("", $"Selection set '{name}' created with {currentSelection.Count} items", new JObject
                {
                    ["name"] = name,
                    ["item_count"] = currentSelection.Count,
                    ["guid"] = selectionSet.Guid.ToString(),
                });
            }
            catch (Exception ex)
            {
                return McpResponse.Error("", $"Failed to create selection set: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Delete a saved selection set.
    /// Parameters: set_guid (required: GUID string of the set to delete), or name (first match)
    /// </summary>
    public class DeleteSelectionSetCommand : INavisCommand
    {
        public string Name { get { return "delete_selection_set"; } }

        public McpResponse Execute(JObject parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null) return McpResponse.Error("", "No active document");

            string setGuid = parameters?.Value<string>("set_guid");
            string name = parameters?.Value<string>("name");

            if (string.IsNullOrEmpty(setGuid) && string.IsNullOrEmpty(name))
                return McpResponse.Error("", "Missing required parameter: set_guid or name");

            try
            {
                int index = -1;

                if (!string.IsNullOrEmpty(setGuid))
                {
                    // This is an exact comparison with Guid.ToString(), which gives lowercase,
                    // hyphenated text without braces. An uppercase or braced GUID therefore finds
                    // nothing here.
                    index = FindSetIndex(doc.SelectionSets.Value, setGuid);
                }

                // The name is also tried when a GUID was given but matched nothing.
                if (index < 0 && !string.IsNullOrEmpty(name))
                {
                    index = FindSetIndexByName(doc.SelectionSets.Value, name);
                }

                if (index < 0)
                    return McpResponse.Error("", "Selection set not found");

                // The index counts top-level items in the same order the lookup enumerated them,
                // so it points at the matched item.
                doc.SelectionSets.RemoveAt(index);

                // This echoes the set_guid parameter, not the found set's GUID, so it has no value
                // when the set was found by name.
                return McpResponse.Ok("", "Selection set deleted", new JObject
                {
                    ["deleted_guid"] = setGuid,
                });
            }
            catch (Exception ex)
            {
                return McpResponse.Error("", $"Failed to delete selection set: {ex.Message}");
            }
        }

        /// <summary>
        /// Linear scan that returns the position of the first top-level item whose GUID text
        /// matches, or -1 if none does.
        /// </summary>
        private int FindSetIndex(SavedItemCollection items, string guidStr)
        {
            int i = 0;
            foreach (var item in items)
            {
                if (item.Guid.ToString() == guidStr)
                    return i;
                i++;
            }
            return -1;
        }

        /// <summary>
        /// Same scan as FindSetIndex, matched on display name. The comparison is case-sensitive and
        /// the first duplicate wins.
        /// </summary>
        private int FindSetIndexByName(SavedItemCollection items, string name)
        {
            int i = 0;
            foreach (var item in items)
            {
                if (item.DisplayName == name)
                    return i;
                i++;
            }
            return -1;
        }
    }
}
