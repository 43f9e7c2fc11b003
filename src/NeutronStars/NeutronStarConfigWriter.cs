/*
 * Saves and removes STELLAREFFECTS_NEUTRONSTAR definitions in config files, matching a node by its
 * bare node name and its body. Save loads the target file or starts an empty root, writes a new
 * node or merges into the first matching one, saves the file, then records the path and commits
 * the definition. Delete removes every matching node, deletes the file once it holds nothing, and
 * clears the source path so a later Save falls back to the default file.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace StellarEffects.NeutronStars
{
    // STELLAREFFECTS_NEUTRONSTAR nodes live in ordinary config files. A
    // definition loaded from a file is saved back into that file; one without
    // a file is saved as its own file in the config folder.
    internal static class NeutronStarConfigWriter
    {
        private const string ConfigFolder = "GameData/StellarEffects/Configs";

        /// <summary>
        /// Returns the path written. With no source path, body "Sun" goes to
        /// "&lt;root&gt;/GameData/StellarEffects/Configs/Sun_NeutronStar.cfg".
        /// </summary>
        public static string Save(NeutronStarDefinition star)
        {
            string path = star.SourcePath;

            if (string.IsNullOrEmpty(path))
            {
                string directory = Path.Combine(KSPUtil.ApplicationRootPath, ConfigFolder);
                path = Path.Combine(directory, FileName(star.Body));
            }

            // Creates the folder for a first save into the config folder; for an existing file's
            // folder it changes nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            // If loading yields null, a fresh root is used, so the save leaves only this node in
            // the file.
            ConfigNode root = File.Exists(path) ? ConfigNode.Load(path) : null;

            if (root == null)
                root = new ConfigNode();

            // Only the first match is updated; any later duplicates stay as they are.
            ConfigNode node = FindNode(root, star.Body);

            if (node == null)
            {
                node = root.AddNode(NeutronStarDefinition.NodeName);
                star.WriteTo(node);
            }
            else
            {
                // An existing node is updated in place, keeping its other
                // values and any patch operator on the keys it already has.
                ConfigNode update = new ConfigNode();
                // Writing into an empty node gives the plain key list that Merge matches against
                // the existing keys.
                star.WriteTo(update);
                Merge(node, update);
            }

            root.Save(path);

            star.SourcePath = path;
            // Committing after the file is written makes the saved values the baseline that Revert
            // returns to.
            star.Commit();
            return path;
        }

        public static void Delete(NeutronStarDefinition star)
        {
            string path = star.SourcePath;

            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return;

            ConfigNode root = ConfigNode.Load(path);

            if (root == null)
                return;

            // FindNodes returns its own list, so removing nodes from root does not alter the
            // collection being iterated.
            foreach (ConfigNode node in FindNodes(root, star.Body))
                root.RemoveNode(node);

            // The file is removed only when no node and no value remain, so other content in a
            // shared file survives.
            if (root.CountNodes == 0 && root.CountValues == 0)
                File.Delete(path);
            else
                root.Save(path);

            star.SourcePath = null;
        }

        private static ConfigNode FindNode(ConfigNode root, string body)
        {
            List<ConfigNode> nodes = FindNodes(root, body);
            // The first match in file order, or null when none matches.
            return nodes.Count > 0 ? nodes[0] : null;
        }

        private static List<ConfigNode> FindNodes(ConfigNode root, string body)
        {
            List<ConfigNode> nodes = new List<ConfigNode>();

            for (int i = 0; i < root.nodes.Count; i++)
            {
                ConfigNode node = root.nodes[i];

                // Stripping the name lets plain, "@" and "%" forms of the node match, while
                // MatchesBody picks the body.
                if (BaseName(node.name) == NeutronStarDefinition.NodeName && MatchesBody(node, body))
                    nodes.Add(node);
            }

            return nodes;
        }

        // A name like "@STELLAREFFECTS_NEUTRONSTAR[Sun]:NEEDS[StellarEffects]"
        // is trimmed to the bare node name, without index, qualifier or prefix.
        private static string BaseName(string name)
        {
            int cut = name.IndexOfAny(new char[] { ':', '[', ',', ' ' });

            if (cut >= 0)
                name = name.Substring(0, cut);

            return name.Trim().TrimStart('@', '%');
        }

        private static bool MatchesBody(ConfigNode candidate, string body)
        {
            // The plain key is tried first, then the "@" and "%" edited forms; only the found
            // value is trimmed, not the body argument.
            string value = candidate.GetValue("body") ?? candidate.GetValue("@body") ?? candidate.GetValue("%body");

            if (value != null)
                return value.Trim() == body;

            // A body set by a name index rather than a value.
            string name = candidate.name;
            int open = name.IndexOf('[');
            int colon = name.IndexOf(':');

            // A '[' after ':' belongs to a qualifier, so "STELLAREFFECTS_NEUTRONSTAR:NEEDS[Sun]"
            // has no body index.
            if (open < 0 || (colon >= 0 && open > colon))
                return false;

            int close = name.IndexOf(']', open);
            // For "@STELLAREFFECTS_NEUTRONSTAR[Sun]" the text between the brackets, "Sun", is
            // compared.
            return close > open && name.Substring(open + 1, close - open - 1).Trim() == body;
        }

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

                    // Matching "@radius" or "%radius" changes only the value, so the key keeps its
                    // operator; the first match wins.
                    if (existingName == name || existingName == "@" + name || existingName == "%" + name)
                    {
                        existing.value = value;
                        replaced = true;
                        break;
                    }
                }

                // Keys the node lacks are appended under their plain name.
                if (!replaced)
                    target.AddValue(name, value);
            }
        }

        private static string FileName(string body)
        {
            // Each character not allowed in a file name becomes '_', so body "a/b" gives
            // "a_b_NeutronStar.cfg".
            foreach (char invalid in Path.GetInvalidFileNameChars())
                body = body.Replace(invalid, '_');

            return body + "_NeutronStar.cfg";
        }
    }
}
