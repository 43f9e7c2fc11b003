// Stand-in of KSP's ConfigNode, for running the plug-in without the game.
// Reads and writes the game's cfg text: NAME { key = value ... }, // comments, nested nodes.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

public class ConfigNode
{
    public string name;
    /// <summary>
    /// Here nodes and values are plain lists, while in KSP they are the ConfigNode.ConfigNodeList
    /// and ConfigNode.ValueList classes, so code written against this stub may not match their
    /// members.
    /// </summary>
    public List<ConfigNode> nodes = new List<ConfigNode>();
    public List<Value> values = new List<Value>();

    public ConfigNode()
    {
        name = "";
    }

    public ConfigNode(string name)
    {
        this.name = name;
    }

    public int CountNodes
    {
        get { return nodes.Count; }
    }

    public int CountValues
    {
        get { return values.Count; }
    }

    public class Value
    {
        public string name;
        public string value;

        public Value(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }

    // A root node holding the file's top-level nodes and values; null when the file can't be read.
    public static ConfigNode Load(string fileFullName)
    {
        string[] lines;
        try
        {
            lines = File.ReadAllLines(fileFullName);
        }
        catch (IOException)
        {
            return null;
        }
        catch (System.UnauthorizedAccessException)
        {
            return null;
        }
        return Parse(lines);
    }

    internal static ConfigNode Parse(string[] lines)
    {
        var root = new ConfigNode("root");
        var open = new Stack<ConfigNode>();
        ConfigNode current = root;
        string pendingName = null;

        foreach (string rawLine in lines)
        {
            string line = rawLine;
            int comment = line.IndexOf("//");
            if (comment >= 0)
            {
                line = line.Substring(0, comment);
            }

            // A line is split at braces; the text between them is a value or a node's name.
            int start = 0;
            for (int i = 0; i <= line.Length; i++)
            {
                char c = i < line.Length ? line[i] : '\n';
                if (c != '{' && c != '}' && c != '\n')
                {
                    continue;
                }

                string text = line.Substring(start, i - start).Trim();
                start = i + 1;
                if (text.Length > 0)
                {
                    int equals = text.IndexOf('=');
                    if (equals >= 0)
                    {
                        current.AddValue(text.Substring(0, equals).Trim(), text.Substring(equals + 1).Trim());
                        pendingName = null;
                    }
                    else
                    {
                        pendingName = text;
                    }
                }

                if (c == '{')
                {
                    open.Push(current);
                    current = current.AddNode(pendingName ?? "");
                    pendingName = null;
                }
                else if (c == '}' && open.Count > 0)
                {
                    current = open.Pop();
                    pendingName = null;
                }
            }
        }

        return root;
    }

    // Writes this node's values and nodes, so that Load reads them back.
    public bool Save(string fileFullName)
    {
        var text = new StringBuilder();
        WriteContents(text, 0);
        File.WriteAllText(fileFullName, text.ToString());
        return true;
    }

    private void WriteContents(StringBuilder text, int depth)
    {
        string indent = new string('\t', depth);
        foreach (var value in values)
        {
            text.Append(indent).Append(value.name).Append(" = ").Append(value.value).Append('\n');
        }

        foreach (var node in nodes)
        {
            text.Append(indent).Append(node.name).Append('\n');
            text.Append(indent).Append("{\n");
            node.WriteContents(text, depth + 1);
            text.Append(indent).Append("}\n");
        }
    }

    public string GetValue(string name)
    {
        var found = values.Find(v => v.name == name);
        return found != null ? found.value : null;
    }

    public bool SetValue(string name, string value, bool createIfNotFound)
    {
        var found = values.Find(v => v.name == name);
        if (found != null)
        {
            found.value = value;
            return true;
        }

        if (createIfNotFound)
        {
            AddValue(name, value);
            return true;
        }
        return false;
    }

    public void AddValue(string name, string value)
    {
        values.Add(new Value(name, value));
    }

    public ConfigNode GetNode(string name)
    {
        return nodes.Find(n => n.name == name);
    }

    public bool HasNode(string name)
    {
        return GetNode(name) != null;
    }

    public ConfigNode AddNode(string name)
    {
        return AddNode(new ConfigNode(name));
    }

    public ConfigNode AddNode(ConfigNode node)
    {
        nodes.Add(node);
        return node;
    }

    public void RemoveNode(ConfigNode node)
    {
        nodes.Remove(node);
    }

    public void RemoveNode(string name)
    {
        var found = GetNode(name);
        if (found != null)
        {
            nodes.Remove(found);
        }
    }

    public ConfigNode CreateCopy()
    {
        var copy = new ConfigNode(name);
        foreach (var value in values)
        {
            copy.AddValue(value.name, value.value);
        }

        foreach (var node in nodes)
        {
            copy.AddNode(node.CreateCopy());
        }
        return copy;
    }

    // Each TryGetValue leaves the ref untouched when the value is absent or unparsable.
    public bool TryGetValue(string name, ref string value)
    {
        string text = GetValue(name);
        if (text == null)
        {
            return false;
        }

        value = text;
        return true;
    }

    public bool TryGetValue(string name, ref float value)
    {
        float parsed;
        string text = GetValue(name);
        if (text == null || !float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
        {
            return false;
        }

        value = parsed;
        return true;
    }

    public bool TryGetValue(string name, ref int value)
    {
        int parsed;
        string text = GetValue(name);
        if (text == null || !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
        {
            return false;
        }

        value = parsed;
        return true;
    }

    public bool TryGetValue(string name, ref bool value)
    {
        bool parsed;
        string text = GetValue(name);
        if (text == null || !bool.TryParse(text.Trim(), out parsed))
        {
            return false;
        }

        value = parsed;
        return true;
    }

    // "x, y, z"
    public bool TryGetValue(string name, ref Vector3 value)
    {
        string text = GetValue(name);
        if (text == null)
        {
            return false;
        }

        string[] parts = text.Split(',');
        var parsed = new float[3];
        if (parts.Length != 3)
        {
            return false;
        }

        for (int i = 0; i < 3; i++)
        {
            if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed[i]))
            {
                return false;
            }
        }

        value = new Vector3(parsed[0], parsed[1], parsed[2]);
        return true;
    }
}
