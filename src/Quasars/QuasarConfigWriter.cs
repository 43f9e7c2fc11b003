using System.IO;
using UnityEngine;

namespace StellarEffects.Quasars
{
    // Writes a quasar definition back to its cfg file. The only real piece of
    // work here is choosing what to write and where:
    //
    //  * A quasar with no source file is saved to its own cfg in the mod's
    //    Configs folder, named after its body.
    //
    //  * A quasar loaded from a cfg is written back to the cfg it came from.
    //
    // A cfg may declare several quasars; each one is matched by its body and
    // written out independently.
    internal static class QuasarConfigWriter
    {
        private const string ConfigFolder = "GameData/StellarEffects/Configs";

        // Saves the definition and remembers where it was written, so later
        // edits go back to the same file rather than starting a new one.
        // Returns the path written.
        public static string Save(QuasarDefinition quasar)
        {
            // A quasar that was already saved or loaded goes back to its own file; a new one gets
            // a default file in the Configs folder.
            string path = quasar.SourcePath;
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(
                    Path.Combine(KSPUtil.ApplicationRootPath, ConfigFolder),
                    FileName(quasar.Body));
            }

            // Creates the Configs folder on first save; it does nothing if the folder already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            // Load whatever is already there so we update in place rather
            // than duplicating: a file containing several quasars must not
            // lose the others.
            ConfigNode root = File.Exists(path) ? ConfigNode.Load(path) : null;
            if (root == null)
            {
                root = new ConfigNode();
            }

            // Only the first matching node is updated. Any later duplicates for the same body stay
            // in the file as they are.
            ConfigNode node = FindNode(root, quasar.Body);
            if (node == null)
            {
                node = root.AddNode(QuasarDefinition.NodeName);
                quasar.WriteTo(node);
            }
            else
            {
                // Merge rather than replace, so anything else in the node
                // (extra values this version doesn't know about) survives
                // the save.
                ConfigNode fresh = new ConfigNode();
                quasar.WriteTo(fresh);
                // A node loaded from disk may hold patch-prefixed keys such as @coreSize. Merge
                // overwrites those in place rather than adding a plain coreSize beside them.
                Merge(node, fresh);
            }

            root.Save(path);

            // Set only after root.Save, so the definition records the file it was actually written
            // to. Commit makes the saved values the new Revert baseline.
            quasar.SourcePath = path;
            quasar.Commit();

            return path;
        }

        // Deletes the quasar from disk. If it was the only thing in its file,
        // the file goes too. SourcePath is cleared once the file was updated.
        public static void Delete(QuasarDefinition quasar)
        {
            string path = quasar.SourcePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }

            ConfigNode root = ConfigNode.Load(path);
            if (root == null)
            {
                return;
            }

            // Every matching node is removed, so duplicates for the body go as well.
            foreach (ConfigNode node in FindNodes(root, quasar.Body))
            {
                root.RemoveNode(node);
            }

            // A file left with no nodes or values is deleted rather than kept as an empty cfg.
            if (root.CountNodes == 0 && root.CountValues == 0)
            {
                File.Delete(path);
            }
            else
            {
                root.Save(path);
            }

            // With SourcePath cleared, a later Save goes to the default Configs file for the body.
            quasar.SourcePath = null;
        }

        private static ConfigNode FindNode(ConfigNode root, string body)
        {
            var nodes = FindNodes(root, body);
            return nodes.Count > 0 ? nodes[0] : null;
        }

        // Finds STELLAREFFECTS_QUASAR nodes for a body, rather than returning
        // the first node of that name regardless: a cfg may declare several
        // quasars.
        private static System.Collections.Generic.List<ConfigNode> FindNodes(ConfigNode root, string body)
        {
            var found = new System.Collections.Generic.List<ConfigNode>();
            // Only top-level nodes are searched, so quasars nested inside other nodes are not
            // found.
            for (int i = 0; i < root.nodes.Count; i++)
            {
                ConfigNode candidate = root.nodes[i];
                if (BaseName(candidate.name) != QuasarDefinition.NodeName)
                {
                    continue;
                }

                if (MatchesBody(candidate, body))
                {
                    found.Add(candidate);
                }
            }
            return found;
        }

        // A node's name minus any selector or patch syntax, such as
        // @STELLAREFFECTS_QUASAR[..]:NEEDS[..]
        private static string BaseName(string name)
        {
            // For example, "@STELLAREFFECTS_QUASAR[Sun]:NEEDS[X]" is cut at '[' and then loses the
            // '@', giving "STELLAREFFECTS_QUASAR".
            int cut = name.IndexOfAny(new[] { ':', '[', ',', ' ' });
            if (cut >= 0)
            {
                name = name.Substring(0, cut);
            }
            return name.Trim().TrimStart('@', '%');
        }

        private static bool MatchesBody(ConfigNode candidate, string body)
        {
            // An explicit body value, even a patched one, takes precedence over any selector in
            // the node name.
            string value = candidate.GetValue("body") ?? candidate.GetValue("@body")
                                                      ?? candidate.GetValue("%body");
            if (value != null)
            {
                return value.Trim() == body;
            }

            // A node without a body value matches by the name in its
            // selector, as in STELLAREFFECTS_QUASAR[Sun].
            string name = candidate.name;
            int open = name.IndexOf('[');
            int colon = name.IndexOf(':');
            // A '[' after the ':' belongs to a NEEDS clause, not a body selector.
            // "X[Sun]:NEEDS[Y]" gives "Sun", while "X:NEEDS[Sun]" matches nothing.
            if (open < 0 || (colon >= 0 && open > colon))
            {
                return false;
            }

            int close = name.IndexOf(']', open);
            return close > open && name.Substring(open + 1, close - open - 1).Trim() == body;
        }

        // Merges one node into another, overwriting values that already exist.
        // New values are appended. Only values are merged: the quasar format
        // has no subnodes.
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
                    // The existing name is trimmed, but the source name is compared as written.
                    // Only the first matching key is overwritten.
                    if (existingName == name || existingName == "@" + name || existingName == "%" + name)
                    {
                        existing.value = value;
                        replaced = true;
                        break;
                    }
                }

                if (!replaced)
                {
                    target.AddValue(name, value);
                }
            }
        }

        private static string FileName(string body)
        {
            // Body names can contain characters a file system objects to.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                // For example, "A/B" becomes "A_B_Quasar.cfg". Two bodies whose names differ only
                // in invalid characters therefore share one file.
                body = body.Replace(c, '_');
            }
            return body + "_Quasar.cfg";
        }
    }
}
