/*
 * Writes a black hole definition into a cfg file as a STELLAREFFECTS_BLACKHOLE node, and removes
 * it again. Save uses the definition's recorded source path, or builds one from the body name
 * under the config folder. It loads any existing file, then either appends a new node or merges
 * the written values into the first node that matches the body, saves, and records the path back
 * on the definition. Delete removes every matching node and deletes the file once nothing is left
 * in it. Matching strips patch operators and suffixes from node names, then compares an explicit
 * body value or the bracketed name filter.
 */
using System.Collections.Generic;
using System.IO;

namespace StellarEffects.Blackholes
{
    /// <summary>
    /// Writes BlackHole settings back to a config cfg file.
    /// </summary>
    internal static class BlackHoleConfigWriter
    {
        private const string NodeName = "STELLAREFFECTS_BLACKHOLE";

        private const string ConfigFolder = "GameData/StellarEffects/Configs";

        public static string Save(BlackHoleDefinition hole)
        {
            string path = hole.SourcePath;
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, ConfigFolder), FileName(hole.Body));

            // The directory is created whether the path is new or recorded, so saving into a
            // config folder that does not exist yet does not fail.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            ConfigNode root = File.Exists(path) ? ConfigNode.Load(path) : null;
            // A null result from loading is handled the same as a missing file, so the file is
            // rewritten from an empty root.
            if (root == null)
                root = new ConfigNode();

            ConfigNode target = FindNode(root, hole.Body);
            if (target == null)
            {
                target = root.AddNode(NodeName);
                hole.WriteTo(target);
            }
            else
            {
                // The definition is written into a scratch node and merged, so values it does not
                // write stay in the existing node, along with child nodes and the operator
                // prefixes on its keys.
                ConfigNode values = new ConfigNode();
                hole.WriteTo(values);
                Merge(target, values);
            }

            root.Save(path);

            // Recording the path sends later saves and deletes for this definition to the same
            // file.
            hole.SourcePath = path;
            hole.Commit();

            return path;
        }

        public static void Delete(BlackHoleDefinition hole)
        {
            string path = hole.SourcePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return;

            ConfigNode root = ConfigNode.Load(path);
            if (root == null)
                return;

            // Every matching node, so any duplicate goes with it rather
            // than only the first copy.
            foreach (ConfigNode node in FindNodes(root, hole.Body))
                root.RemoveNode(node);

            // A root with no nodes and no values means the file would be empty, so it is deleted
            // instead of saved.
            if (root.CountNodes == 0 && root.CountValues == 0)
            {
                File.Delete(path);
                return;
            }

            root.Save(path);
        }

        private static ConfigNode FindNode(ConfigNode root, string body)
        {
            List<ConfigNode> matches = FindNodes(root, body);
            return matches.Count > 0 ? matches[0] : null;
        }

        private static List<ConfigNode> FindNodes(ConfigNode root, string body)
        {
            List<ConfigNode> result = new List<ConfigNode>();

            for (int i = 0; i < root.nodes.Count; i++)
            {
                ConfigNode node = root.nodes[i];
                // Names are compared after BaseName, so "@STELLAREFFECTS_BLACKHOLE[Sun]:FOR[X]" is
                // cut at '[' and loses the '@', and then counts as a match.
                if (BaseName(node.name) != NodeName)
                    continue;

                if (MatchesBody(node, body))
                    result.Add(node);
            }

            return result;
        }

        private static string BaseName(string name)
        {
            int cut = name.IndexOfAny(new char[] { ':', '[', ',', ' ' });
            if (cut >= 0)
                name = name.Substring(0, cut);

            return name.Trim().TrimStart('@', '%');
        }

        private static bool MatchesBody(ConfigNode candidate, string body)
        {
            // An explicit body value, including its patch-edited forms, takes priority over any
            // body given in the node name.
            string explicitBody = candidate.GetValue("body") ?? candidate.GetValue("@body") ?? candidate.GetValue("%body");
            if (explicitBody != null)
                return explicitBody.Trim() == body;

            // Fallback to body from 'nodename[Sun]'
            string name = candidate.name;
            int open = name.IndexOf('[');
            int colon = name.IndexOf(':');
            // A '[' after a ':' belongs to a suffix, not a name filter. For
            // "STELLAREFFECTS_BLACKHOLE[Sun]:FOR[X]" the bracket comes first and "Sun" is
            // compared, while a name with only ":HAS[...]" is rejected.
            if (open < 0 || colon >= 0 && open > colon)
                return false;

            int close = name.IndexOf(']', open);
            return close > open && name.Substring(open + 1, close - open - 1).Trim() == body;
        }

        private static void Merge(ConfigNode target, ConfigNode source)
        {
            for (int i = 0; i < source.values.Count; i++)
            {
                string name = source.values[i].name;
                string value = source.values[i].value;

                bool done = false;
                for (int j = 0; j < target.values.Count; j++)
                {
                    ConfigNode.Value existing = target.values[j];
                    string key = existing.name.Trim();
                    // A key written as "@name" or "%name" also counts as the same value. Only its
                    // value is replaced, so the operator prefix stays, and only the first matching
                    // key is changed.
                    if (key != name && key != "@" + name && key != "%" + name)
                        continue;

                    existing.value = value;
                    done = true;
                    break;
                }

                if (!done)
                    target.AddValue(name, value);
            }
        }

        private static string FileName(string body)
        {
            // Characters that are invalid in file names become '_', so a body named "A/B" is saved
            // as "A_B.cfg".
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalid.Length; i++)
                body = body.Replace(invalid[i], '_');

            return body + ".cfg";
        }

    }
}
