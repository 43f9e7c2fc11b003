/*
 * Saves a comet definition into a config file and removes it again, changing only the comet nodes
 * for the same body so that other nodes and patch-style entries in the file survive. Save loads
 * the existing file or starts an empty root. It then merges the new values into the first matching
 * node, or appends a fresh node when none matches. Delete strips every matching node and removes
 * the file once nothing is left. Matching goes through BaseName and MatchesBody, which read plain
 * node names as well as names carrying @ or % prefixes, bracketed filters and colon suffixes.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace StellarEffects.Comets
{
    internal static class CometConfigWriter
    {
        /// <summary>
        /// Relative to the application root, and used only when the comet has no source path yet.
        /// </summary>
        private const string ConfigFolder = "GameData/StellarEffects/Configs";

        /// <summary>
        /// Writes to the comet's own file when it was loaded from one, otherwise to a per-body file
        /// under ConfigFolder; body "Sun" gives .../Configs/Sun_Comet.cfg. After saving, the path
        /// is stored on the comet and Commit makes the saved values the new Revert point.
        /// </summary>
        public static string Save(CometDefinition comet)
        {
            string path = comet.SourcePath;
            if (string.IsNullOrEmpty(path))
            {
                string directory = Path.Combine(KSPUtil.ApplicationRootPath,
                    ConfigFolder);
                path = Path.Combine(directory, FileName(comet.Body));
            }

            // Creates the folder on the first save and does nothing when it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var root = File.Exists(path) ? ConfigNode.Load(path) : null;
            if (root == null) root = new ConfigNode();

            var node = FindNode(root, comet.Body);
            if (node == null)
            {
                node = root.AddNode(CometDefinition.NodeName);
                comet.WriteTo(node);
            }
            else
            {
                // Merging into the existing node, rather than replacing it, keeps keys written
                // with @ or % prefixes and any extra keys in place while their values are updated.
                var updated = new ConfigNode();
                comet.WriteTo(updated);
                Merge(node, updated);
            }
            root.Save(path);
            comet.SourcePath = path;
            comet.Commit();
            return path;
        }

        /// <summary>
        /// Removes every node for this body, not just the first, then deletes the file if the root
        /// is left with no nodes and no values. SourcePath is cleared only after the file was read,
        /// so a missing file or a failed load leaves it set.
        /// </summary>
        public static void Delete(CometDefinition comet)
        {
            string path = comet.SourcePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            var root = ConfigNode.Load(path);
            if (root == null) return;

            foreach (var node in FindNodes(root, comet.Body))
            {
                root.RemoveNode(node);
            }
            if (root.CountNodes == 0 && root.CountValues == 0)
            {
                File.Delete(path);
            }
            else
            {
                root.Save(path);
            }
            comet.SourcePath = null;
        }

        private static ConfigNode FindNode(ConfigNode root, string body)
        {
            var nodes = FindNodes(root, body);
            return nodes.Count > 0 ? nodes[0] : null;
        }

        /// <summary>
        /// Scans only the root's direct children. A node counts when its base name is the comet
        /// node name and MatchesBody accepts its body.
        /// </summary>
        private static List<ConfigNode> FindNodes(ConfigNode root, string body)
        {
            var result = new List<ConfigNode>();
            for (int index = 0; index < root.nodes.Count; index++)
            {
                var node = root.nodes[index];
                if (BaseName(node.name) == CometDefinition.NodeName &&
                    MatchesBody(node, body))
                {
                    result.Add(node);
                }
            }
            return result;
        }

        private static string BaseName(string name)
        {
            int cut = name.IndexOfAny(new[] { ':', '[', ',', ' ' });
            if (cut >= 0) name = name.Substring(0, cut);
            return name.Trim().TrimStart('@', '%');
        }

        /// <summary>
        /// A body value in plain, @ or % form decides first. Only when there is none does a
        /// bracketed filter in the name count, and only if the bracket comes before any colon, so
        /// "X[Sun]:FOR[Y]" matches Sun while "X:NEEDS[Sun]" never does.
        /// </summary>
        private static bool MatchesBody(ConfigNode candidate, string body)
        {
            string value = candidate.GetValue("body") ??
                candidate.GetValue("@body") ?? candidate.GetValue("%body");
            if (value != null) return value.Trim() == body;

            string name = candidate.name;
            int begin = name.IndexOf('[');
            int colon = name.IndexOf(':');
            if (begin < 0 || (colon >= 0 && begin > colon)) return false;
            int end = name.IndexOf(']', begin);
            return end > begin && name.Substring(begin + 1, end - begin - 1)
                .Trim() == body;
        }

        private static void Merge(ConfigNode target, ConfigNode source)
        {
            for (int index = 0; index < source.values.Count; index++)
            {
                string key = source.values[index].name;
                string value = source.values[index].value;
                bool replaced = false;
                for (int old = 0; old < target.values.Count; old++)
                {
                    var item = target.values[old];
                    string existing = item.name.Trim();
                    if (existing == key || existing == "@" + key ||
                        existing == "%" + key)
                    {
                        item.value = value;
                        replaced = true;
                        break;
                    }
                }
                if (!replaced) target.AddValue(key, value);
            }

            for (int index = 0; index < source.nodes.Count; index++)
            {
                var child = source.nodes[index];
                var existing = FindChild(target, child.name);
                if (existing == null)
                {
                    target.AddNode(child.CreateCopy());
                }
                else
                {
                    Merge(existing, child);
                }
            }
        }

        /// <summary>
        /// Returns the first child whose base name equals name, so when there are duplicate
        /// children only the first one is merged into.
        /// </summary>
        private static ConfigNode FindChild(ConfigNode target, string name)
        {
            for (int index = 0; index < target.nodes.Count; index++)
            {
                if (BaseName(target.nodes[index].name) == name)
                {
                    return target.nodes[index];
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with '_', so body "A/B" gives
        /// "A_B_Comet.cfg".
        /// </summary>
        private static string FileName(string body)
        {
            foreach (char character in Path.GetInvalidFileNameChars())
            {
                body = body.Replace(character, '_');
            }
            return body + "_Comet.cfg";
        }
    }
}
