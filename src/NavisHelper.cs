/*
 * Shared lookups that turn request parameters into model items. An instance GUID or a name path
 * picks one item, and a set of GUIDs picks many. Each lookup walks the models in document order
 * and compares GUIDs by their string form.
 */
using System.Linq;
using Autodesk.Navisworks.Api;
using Newtonsoft.Json.Linq;

namespace NavisMCPBridge.Commands
{
    /// <summary>ModelItem検索の共通ヘルパー</summary>
    internal static class NavisHelper
    {
        /// <summary>
        /// パラメータからModelItemを特定する。
        /// 対応パラメータ: instance_guid (文字列), path (文字列配列)
        /// </summary>
        public static ModelItem? FindModelItem(Document doc, JObject? parameters)
        {
            if (parameters == null) return null;

            // GUID指定
            var guidStr = parameters.Value<string>("instance_guid");
            // A non-empty instance_guid takes priority, so path is not consulted even when the
            // GUID finds nothing.
            if (!string.IsNullOrEmpty(guidStr))
            {
                return FindByGuid(doc, guidStr);
            }

            // パス指定 (["ModelName", "RootItem", "Child", ...])
            var pathArray = parameters.Value<JArray>("path");
            if (pathArray != null && pathArray.Count > 0)
            {
                return FindByPath(doc, pathArray.Select(t => t.Value<string>()).ToArray());
            }

            return null;
        }

        /// <summary>GUIDでModelItemを検索(ツリー全体を走査)</summary>
        public static ModelItem? FindByGuid(Document doc, string guidStr)
        {
            foreach (Model model in doc.Models)
            {
                if (model.RootItem == null) continue;
                foreach (var item in model.RootItem.DescendantsAndSelf)
                {
                    // Matching is an exact string comparison against Guid.ToString(), which is
                    // lowercase with hyphens, so a GUID sent in another format or case does not
                    // match. The first match in traversal order wins.
                    if (item.InstanceGuid.ToString() == guidStr)
                        return item;
                }
            }
            return null;
        }

        /// <summary>パス(名前の配列)でModelItemを検索</summary>
        public static ModelItem? FindByPath(Document doc, string[] path)
        {
            if (path == null || path.Length == 0) return null;

            foreach (Model model in doc.Models)
            {
                if (model.RootItem == null) continue;

                // A model whose root name differs is skipped, and a path that breaks partway also
                // moves on to the next model.
                var current = model.RootItem;
                // 最初の要素はルート名に一致すること
                if (current.DisplayName != path[0]) continue;

                bool found = true;
                for (int i = 1; i < path.Length; i++)
                {
                    // Only direct children are searched, and among siblings with the same name the
                    // first one is taken. A one-element path returns the root itself.
                    var next = current.Children.FirstOrDefault(c => c.DisplayName == path[i]);
                    if (next == null)
                    {
                        found = false;
                        break;
                    }
                    current = next;
                }

                if (found) return current;
            }

            return null;
        }

        /// <summary>GUIDリストからModelItemCollectionを構築</summary>
        public static ModelItemCollection FindByGuids(Document doc, System.Collections.Generic.IEnumerable<string> guids)
        {
            // The set drops duplicate GUIDs, and the collection is filled in tree order, not in
            // the order the GUIDs were given.
            var guidSet = new System.Collections.Generic.HashSet<string>(guids);
            var collection = new ModelItemCollection();

            foreach (Model model in doc.Models)
            {
                if (model.RootItem == null) continue;
                foreach (var item in model.RootItem.DescendantsAndSelf)
                {
                    if (guidSet.Contains(item.InstanceGuid.ToString()))
                        collection.Add(item);
                }
            }

            return collection;
        }
    }
}
