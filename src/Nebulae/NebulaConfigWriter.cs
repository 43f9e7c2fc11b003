/*
 * Saves and deletes one nebula definition as a top-level node in a KSP cfg file. The file is
 * either the definition's SourcePath or a path built from body and index under the Configs folder.
 * Save and Delete find the node by its index key and its body key, each plain or with an @ or %
 * prefix, or by a body in the node-name brackets. Among several matches they pick one by the
 * definition's SourceRank. An existing node is updated by merging freshly written values into it,
 * so keys the definition never writes stay in the file. Removing a node shifts the ranks of the
 * manager's other definitions for that file so each still selects its own node.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace StellarEffects.Nebulae
{
    // Writes one nebula into a cfg file, by default under GameData/StellarEffects/Configs,
    // using KSP's native ConfigNode serializer.
    static class NebulaConfigWriter
    {
        /// <summary>
        /// Relative path, joined to KSPUtil.ApplicationRootPath when a default file path is built.
        /// </summary>
        private const string ConfigFolder = "GameData/StellarEffects/Configs";

        public static string Save(NebulaDefinition nebula)
        {
            // A definition with no SourcePath goes to the default file for its body and index; the
            // path is stored back on it near the end, so later saves reach the same file.
            string path = nebula.SourcePath;
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, ConfigFolder),
                    FileName(nebula.Body, nebula.Index));
            }

            // Creates the folder when it is missing; on an existing folder this does nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            // A missing file, or one that ConfigNode.Load returns as null, starts from an empty
            // root, and the nebula is then appended as a new node.
            ConfigNode root = File.Exists(path) ? ConfigNode.Load(path) : null;
            if (root == null) root = new ConfigNode();

            ConfigNode existing = FindNode(root, nebula);
            if (existing == null)
            {
                existing = root.AddNode(NebulaDefinition.NodeName);
                nebula.WriteTo(existing);
            }
            else
            {
                // Preserve any legacy contents or user-added values that the editor hides.
                ConfigNode edited = new ConfigNode();
                // Writing into a scratch node and then merging updates matching keys in place and
                // drops gas_ child nodes the definition no longer writes.
                nebula.WriteTo(edited);
                Merge(existing, edited);
            }

            root.Save(path);
            nebula.SourcePath = path;
            nebula.Commit();
            return path;
        }

        public static void Delete(NebulaDefinition nebula)
        {
            string path = nebula.SourcePath;
            // A definition never saved, or whose file is gone, is left untouched, including its
            // SourcePath.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

            ConfigNode root = ConfigNode.Load(path);
            if (root == null) return;

            ConfigNode node = FindNode(root, nebula);
            if (node != null)
            {
                root.RemoveNode(node);
                // Ranks shift only when a node was really removed; if nothing matched, the other
                // definitions keep theirs.
                ShiftRanks(nebula, path);
            }

            // A file left with no nodes and no values is deleted instead of being saved empty.
            if (root.CountNodes == 0 && root.CountValues == 0) File.Delete(path);
            else root.Save(path);

            // Cleared even when no matching node was found, so a later Save writes to the default
            // path.
            nebula.SourcePath = null;
        }

        private static ConfigNode FindNode(ConfigNode root, NebulaDefinition nebula)
        {
            List<ConfigNode> nodes = FindNodes(root, nebula.Body, nebula.Index);
            if (nodes.Count == 0) return null;
            // SourceRank selects among nodes with the same body and index in file order, clamped
            // into range: with two matches, rank 5 picks the second and rank -1 the first.
            return nodes[Mathf.Clamp(nebula.SourceRank, 0, nodes.Count - 1)];
        }

        // Once a node is removed, every later node in the same file slides down
        // one rank so their selection keeps pointing at the right place.
        private static void ShiftRanks(NebulaDefinition removed, string path)
        {
            NebulaManager manager = NebulaManager.Instance;
            // With no manager instance, no ranks change.
            if (manager == null) return;

            foreach (NebulaDefinition other in manager.Definitions)
            {
                if (other == removed) continue;
                if (other.SourcePath != path) continue;
                if (other.Body != removed.Body || other.Index != removed.Index) continue;
                // Definitions at ranks 0, 1 and 2 in one file: deleting rank 1 turns the rank-2
                // definition into rank 1, matching its node's new position, while rank 0 stays.
                if (other.SourceRank > removed.SourceRank) other.SourceRank--;
            }
        }

        private static List<ConfigNode> FindNodes(ConfigNode root, string body, int index)
        {
            var result = new List<ConfigNode>();
            // Only the root's direct children are scanned, in file order, which is the order
            // SourceRank counts in.
            for (int i = 0; i < root.nodes.Count; i++)
            {
                ConfigNode node = root.nodes[i];
                if (BaseName(node.name) != NebulaDefinition.NodeName) continue;
                if (!MatchesBody(node, body, index)) continue;
                result.Add(node);
            }
            return result;
        }

        private static string BaseName(string name)
        {
            // Everything from the first ':', '[', ',' or space is cut, then leading '@' and '%'
            // are dropped: '@FOO[Kerbin]:FOR[Bar]' gives 'FOO'.
            int cut = name.IndexOfAny(new[] { ':', '[', ',', ' ' });
            if (cut >= 0) name = name.Substring(0, cut);
            return name.Trim().TrimStart('@', '%');
        }

        private static bool MatchesBody(ConfigNode candidate, string body, int index)
        {
            // Index is checked first; a node without a readable index counts as index 0.
            if (NodeIndex(candidate) != index) return false;

            // A body key wins over the name brackets; the plain key is tried before the @ and %
            // forms, and the trimmed value must equal body exactly, case included.
            string value = candidate.GetValue("body") ?? candidate.GetValue("@body") ?? candidate.GetValue("%body");
            if (value != null) return value.Trim() == body;

            // Without a body value, the body may be given as NODE[Key]:PASS.
            string name = candidate.name;
            int open = name.IndexOf('[');
            int colon = name.IndexOf(':');
            // The bracket must come before any colon, so 'FOO[Kerbin]:FOR[X]' yields Kerbin while
            // 'FOO:NEEDS[Kerbin]' matches no body.
            if (open < 0 || (colon >= 0 && open > colon)) return false;
            int close = name.IndexOf(']', open);
            return close > open && name.Substring(open + 1, close - open - 1).Trim() == body;
        }

        private static int NodeIndex(ConfigNode candidate)
        {
            string value = candidate.GetValue("index") ?? candidate.GetValue("@index") ?? candidate.GetValue("%index");
            int result;
            // A missing or non-integer value gives 0; parsing uses the invariant culture, so the
            // result does not depend on the game's locale.
            return value != null && int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        /// <summary>
        /// Folds source into target recursively: each source value overwrites the first target
        /// value of the same name, bare or with an @ or % prefix, keeping that prefix. Unmatched
        /// values are appended. Child nodes are merged into the target child with the same base
        /// name, or copied in when none exists.
        /// </summary>
        private static void Merge(ConfigNode target, ConfigNode source)
        {
            for (int i = 0; i < source.values.Count; i++)
            {
                string name = source.values[i].name;
                string value = source.values[i].value;
                bool replaced = false;

                for (int j = 0; j < target.values.Count; j++)
                {
                    ConfigNode.Value existing = target.values[j];
                    string existingName = existing.name.Trim();
                    // Target names are trimmed before comparison; source names are used as
                    // written.
                    if (existingName == name || existingName == "@" + name || existingName == "%" + name)
                    {
                        // Editing an existing key updates it in place instead of
                        // leaving a second, shadowed copy in the file.
                        existing.value = value;
                        replaced = true;
                        break;
                    }
                }

                if (!replaced) target.AddValue(name, value);
            }

            for (int i = 0; i < source.nodes.Count; i++)
            {
                ConfigNode child = source.nodes[i];
                ConfigNode match = FindChild(target, child.name);
                // A new child is added as a copy, so target does not share nodes with the scratch
                // source.
                if (match == null) target.AddNode(child.CreateCopy());
                else Merge(match, child);
            }

            // Runs backwards so removing a node does not shift the ones still to visit; only gas_
            // children are pruned, and any other child missing from source stays.
            for (int i = target.nodes.Count - 1; i >= 0; i--)
            {
                string childName = BaseName(target.nodes[i].name);
                if (childName.StartsWith("gas_") && !source.HasNode(childName)) target.RemoveNode(target.nodes[i]);
            }
        }

        private static ConfigNode FindChild(ConfigNode target, string name)
        {
            for (int i = 0; i < target.nodes.Count; i++)
            {
                // Target names are reduced with BaseName, but the searched name is compared as
                // given.
                if (BaseName(target.nodes[i].name) == name) return target.nodes[i];
            }

            return null;
        }

        private static string FileName(string body, int index)
        {
            // Characters not allowed in file names become underscores. Index 0 gives
            // 'Kerbin_Nebula.cfg' and index 2 gives 'Kerbin_Nebula_3.cfg', so numbered files start
            // at _2.
            foreach (char c in Path.GetInvalidFileNameChars()) body = body.Replace(c, '_');
            return index == 0 ? body + "_Nebula.cfg" : body + "_Nebula_" + (index + 1) + ".cfg";
        }
    }
}
