/*
 * Reads, updates and removes one body's evaporation block inside a ConfigNode .cfg file while
 * leaving every other block in that file as it was. Save uses the definition's SourcePath, or a
 * per-body file under the config folder when there is none. It loads the existing root if it can,
 * then either appends a new block or merges new values into the first block that matches.
 * Afterwards it stores the path on the definition and commits its revert baseline. Delete removes
 * every matching block and deletes the file once nothing is left in it. Matching ignores "@"/"%"
 * prefixes and any ":", "[", "," or space suffix in a header, and takes the body from a body value
 * or a "[X]" selector.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace StellarEffects.Evaporation
{
    internal static class EvaporationConfigWriter
    {
        /// <summary>
        /// Relative to the game root; it is used only when a definition has no SourcePath yet.
        /// </summary>
        private const string ConfigFolder = "GameData/StellarEffects/Configs";

        // Keeps other bodies' blocks.
        public static string Save(EvaporationDefinition planet)
        {
            string path = planet.SourcePath;

            if (string.IsNullOrEmpty(path))
            {
                // Example: body "Sun" gives
                // <root>/GameData/StellarEffects/Configs/Sun_Evaporation.cfg.
                path = Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, ConfigFolder), FileName(planet.Body));
            }

            // Creates the folder on first save so root.Save has somewhere to write; it does
            // nothing if the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            // A file that fails to load is handled like a missing one, so the saved file then
            // holds only this block.
            ConfigNode root = File.Exists(path) ? ConfigNode.Load(path) : null;

            if (root == null)
            {
                root = new ConfigNode();
            }

            // Only the first matching block is updated; any later duplicates are left unchanged.
            ConfigNode nodeForBody = FindNode(root, planet.Body);

            if (nodeForBody == null)
            {
                nodeForBody = root.AddNode(EvaporationDefinition.NodeName);
                planet.WriteTo(nodeForBody);
            }
            else
            {
                // The values are written into a scratch node and merged, so keys already in the
                // block, including "@"/"%" forms, are overwritten in place.
                ConfigNode fresh = new ConfigNode();
                planet.WriteTo(fresh);
                Merge(nodeForBody, fresh);
            }

            // Saves the whole root, so blocks for other bodies are written back too.
            root.Save(path);

            // Later Save and Delete calls target this same file, and Commit makes what was just
            // saved the new Revert point.
            planet.SourcePath = path;
            planet.Commit();

            return path;
        }

        // Deletes the save file too, if it then has no nodes or values.
        public static void Delete(EvaporationDefinition planet)
        {
            string path = planet.SourcePath;

            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }

            ConfigNode root = ConfigNode.Load(path);

            if (root == null)
            {
                return;
            }

            // FindNodes returns its own list, so removing nodes from root here does not disturb
            // the loop.
            foreach (ConfigNode node in FindNodes(root, planet.Body))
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

            // Clearing the path means a later Save falls back to the default per-body file.
            planet.SourcePath = null;
        }

        private static ConfigNode FindNode(ConfigNode root, string body)
        {
            List<ConfigNode> matches = FindNodes(root, body);

            return matches.Count > 0 ? matches[0] : null;
        }

        private static List<ConfigNode> FindNodes(ConfigNode root, string body)
        {
            List<ConfigNode> matches = new List<ConfigNode>();

            // Only direct children of root are searched; nested blocks are never matched.
            for (int i = 0; i < root.nodes.Count; i++)
            {
                ConfigNode node = root.nodes[i];

                if (BaseName(node.name) == EvaporationDefinition.NodeName && MatchesBody(node, body))
                {
                    matches.Add(node);
                }
            }

            return matches;
        }

        private static string BaseName(string name)
        {
            // Example: "@STELLAREFFECTS_EVAPORATION[Sun]:FINAL" is cut at '[' and then loses its
            // '@', which leaves NodeName.
            int cut = name.IndexOfAny(new char[] { ':', '[', ',', ' ' });

            if (cut >= 0)
            {
                name = name.Substring(0, cut);
            }

            return name.Trim().TrimStart('@', '%');
        }

        // Without a body value, the body is read from a "[X]" selector in the header.
        private static bool MatchesBody(ConfigNode candidate, string body)
        {
            // The plain, "@" and "%" forms are tried in that order, and the comparison is exact
            // after trimming.
            string value = candidate.GetValue("body") ?? candidate.GetValue("@body") ?? candidate.GetValue("%body");

            if (value != null)
            {
                return value.Trim() == body;
            }

            string header = candidate.name;
            int bracket = header.IndexOf('[');
            int colon = header.IndexOf(':');

            // A bracket counts only if it comes before any colon, so "NAME[Sun]" gives "Sun" while
            // a bracket after ":" is ignored.
            if (bracket >= 0 && (colon < 0 || bracket <= colon))
            {
                int close = header.IndexOf(']', bracket);

                if (close > bracket)
                {
                    return header.Substring(bracket + 1, close - bracket - 1).Trim() == body;
                }
            }

            return false;
        }

        // ConfigNode.AddValue lets a second value share a name with the first,
        // so overwrite in place instead, to keep one value per key across
        // repeated saves.
        private static void Merge(ConfigNode target, ConfigNode source)
        {
            for (int i = 0; i < source.values.Count; i++)
            {
                string name = source.values[i].name;
                string incomingValue = source.values[i].value;
                bool replaced = false;

                for (int t = 0; t < target.values.Count; t++)
                {
                    ConfigNode.Value existing = target.values[t];
                    string existingName = existing.name.Trim();

                    // Only the first target value whose trimmed name matches gets the new value.
                    if (existingName == name || existingName == "@" + name || existingName == "%" + name)
                    {
                        existing.value = incomingValue;
                        replaced = true;
                        break;
                    }
                }

                if (!replaced)
                {
                    // Keys that are not in the block yet are appended.
                    target.AddValue(name, incomingValue);
                }
            }
        }

        private static string FileName(string body)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                // Characters that are not allowed in file names become '_', so the body name is
                // safe to use in the file path.
                body = body.Replace(c, '_');
            }

            return body + "_Evaporation.cfg";
        }
    }
}
