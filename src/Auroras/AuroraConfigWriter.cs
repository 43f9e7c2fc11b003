/*
 * Writes an aurora definition into a config file and removes it again, while keeping any other
 * entries that share the same file. Save uses the definition's recorded source path, or else
 * builds a per-body file name under the mod's config folder. It then loads the file if it exists,
 * and either appends a new STELLAREFFECTS_AURORA node or overwrites values in the first node that
 * already targets the same body. Delete strips every matching node and deletes the file once
 * nothing is left in it. Matching goes through BaseName and MatchesBody, which accept patch-style
 * headers and prefixed keys, so entries written by hand as patches are found too.
 */
using System.IO;
using UnityEngine;

namespace StellarEffects.Auroras
{
    internal static class AuroraConfigWriter
    {
        private const string NodeName = "STELLAREFFECTS_AURORA";
        private const string ConfigFolder = "GameData/StellarEffects/Configs";

        // Returns where the entry was written.
        public static string Save(AuroraDefinition aurora)
        {
            string path = aurora.SourcePath;
            // With no source path the file goes under GameData/StellarEffects/Configs in the game
            // root and is named after the body, e.g. body Kerbin gives Kerbin_Aurora.cfg.
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, ConfigFolder), FileName(aurora.Body));
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));

            // Loading the existing file keeps every other node in it. A missing file, or a load
            // that yields null, falls back to an empty root.
            ConfigNode root = File.Exists(path) ? ConfigNode.Load(path) : null;
            if (root == null)
            {
                root = new ConfigNode();
            }

            // Only the first matching node is updated. Merging into it, rather than replacing it,
            // keeps the node's header and any values the definition doesn't write. It also
            // overwrites a patch key such as @temperature in place instead of adding a second
            // plain key beside it.
            ConfigNode node = FindNode(root, aurora.Body);
            if (node == null)
            {
                node = root.AddNode(NodeName);
                aurora.WriteTo(node);
            }
            else
            {
                var fresh = new ConfigNode();
                aurora.WriteTo(fresh);
                Merge(node, fresh);
            }

            root.Save(path);
            // Recording the path sends later saves and Delete to the same file. Commit runs only
            // after root.Save has returned, so a failed write leaves the old baseline in place.
            aurora.SourcePath = path;
            aurora.Commit();
            return path;
        }

        public static void Delete(AuroraDefinition aurora)
        {
            string path = aurora.SourcePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }

            ConfigNode root = ConfigNode.Load(path);
            if (root == null)
            {
                return;
            }

            // FindNodes returns its own list, so removing nodes from root here doesn't disturb the
            // loop. Every match is removed, including duplicates, not just the first one that Save
            // would update.
            foreach (ConfigNode node in FindNodes(root, aurora.Body))
            {
                root.RemoveNode(node);
            }

            // A file left with no nodes and no values is deleted rather than saved empty.
            if (root.CountNodes == 0 && root.CountValues == 0)
            {
                File.Delete(path);
            }
            else
            {
                root.Save(path);
            }
        }

        private static ConfigNode FindNode(ConfigNode root, string body)
        {
            var matches = FindNodes(root, body);
            return matches.Count > 0 ? matches[0] : null;
        }

        private static System.Collections.Generic.List<ConfigNode> FindNodes(ConfigNode root, string body)
        {
            var result = new System.Collections.Generic.List<ConfigNode>();
            for (int i = 0; i < root.nodes.Count; i++)
            {
                var candidate = root.nodes[i];
                if (BaseName(candidate.name) == NodeName && MatchesBody(candidate, body))
                {
                    result.Add(candidate);
                }
            }

            return result;
        }

        // "NAME:FOR[KSP|FINAL]" and "NAME[Sun]:NEEDS[...]" are both "NAME" here.
        private static string BaseName(string name)
        {
            int cut = name.IndexOfAny(new[] { ':', '[', ',', ' ' });
            if (cut >= 0)
            {
                name = name.Substring(0, cut);
            }

            // Leading patch operators are dropped after the cut, e.g. '@NAME[Sun]:NEEDS[X]' is cut
            // at '[' to '@NAME' and then becomes 'NAME'.
            return name.Trim().TrimStart('@', '%');
        }

        // The body field, its patch forms and the header payload all name the body the same way.
        private static bool MatchesBody(ConfigNode candidate, string body)
        {
            // An explicit body value wins over the header. The plain key is checked first, then
            // @body, then %body.
            string explicitBody = candidate.GetValue("body") ?? candidate.GetValue("@body") ?? candidate.GetValue("%body");
            if (explicitBody != null)
            {
                return explicitBody.Trim() == body;
            }

            string header = candidate.name;
            int bracket = header.IndexOf('[');
            int colon = header.IndexOf(':');
            // A '[' that only comes after ':' belongs to a directive rather than to the node's own
            // bracket, so it can't name the body. For example, 'NAME:NEEDS[Sun]' is rejected,
            // while 'NAME[Sun]:FOR[X]' reads Sun.
            if (bracket < 0 || (colon >= 0 && bracket > colon))
            {
                return false;
            }

            int close = header.IndexOf(']', bracket);
            // Needs a ']' after the '['. The text between them is trimmed before an exact,
            // case-sensitive compare, so 'NAME[ Sun ]' matches Sun.
            return close > bracket && header.Substring(bracket + 1, close - bracket - 1).Trim() == body;
        }

        private static void Merge(ConfigNode target, ConfigNode source)
        {
            for (int i = 0; i < source.values.Count; i++)
            {
                string name = source.values[i].name;
                string value = source.values[i].value;
                bool found = false;

                for (int j = 0; j < target.values.Count; j++)
                {
                    var existing = target.values[j];
                    string existingName = existing.name.Trim();
                    // A target value counts as the same key when its trimmed name equals the
                    // source key, or that key with '@' or '%' in front. Only the first such value
                    // is changed; later duplicates keep their old values.
                    if (existingName == name || existingName == "@" + name || existingName == "%" + name)
                    {
                        existing.value = value;
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    // Keys the target lacks are appended as plain, unprefixed values.
                    target.AddValue(name, value);
                }
            }
        }

        private static string FileName(string body)
        {
            // Each character the platform forbids in file names becomes '_', e.g. 'A/B' gives
            // 'A_B_Aurora.cfg'.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                body = body.Replace(c, '_');
            }

            return body + "_Aurora.cfg";
        }
    }
}
