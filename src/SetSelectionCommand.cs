/*
 * Replaces the Navisworks selection with the items whose instance GUIDs appear in the request,
 * found by walking every model's tree. It reports how many items were selected against how many
 * were requested.
 */
using System;
using System.Linq;
using Autodesk.Navisworks.Api;
using NavisMCPBridge.Models;
using Newtonsoft.Json.Linq;

namespace NavisMCPBridge.Commands
{
    /// <summary>
    /// GUIDの配列を指定してNavisworksの選択を設定する。
    /// </summary>
    public class SetSelectionCommand : INavisCommand
    {
        public string Name => "set_selection";

        public McpResponse Execute(JObject? parameters)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null)
                return McpResponse.Error("", "No active document");

            var guidsArray = parameters?.Value<JArray>("instance_guids");
            if (guidsArray == null || !guidsArray.Any())
                return McpResponse.Error("", "Missing required parameter: instance_guids (array of strings)");

            // Duplicates collapse in the set, while requested_count below counts raw array
            // entries, so the two counts can differ even when every GUID matches.
            var guidSet = new System.Collections.Generic.HashSet<string>(guidsArray.Select(t => t.Value<string>()));

            // ツリー全体を走査してGUIDが一致するアイテムを収集
            var collection = new ModelItemCollection();
            foreach (Model model in doc.Models)
            {
                if (model.RootItem == null) continue;
                foreach (var item in model.RootItem.DescendantsAndSelf)
                {
                    // GUIDs compare as exact strings against Guid.ToString(), the same rule
                    // NavisHelper.FindByGuids uses.
                    if (guidSet.Contains(item.InstanceGuid.ToString()))
                    {
                        collection.Add(item);
                    }
                }
            }

            // Unmatched GUIDs are ignored rather than reported, and the selection is replaced by
            // whatever was found.
            doc.CurrentSelection.CopyFrom(collection);

            return McpResponse.Ok("", $"Selected {collection.Count} item(s)", new JObject
            {
                ["selected_count"] = collection.Count,
                ["requested_count"] = guidsArray.Count
            });
        }
    }
}
