// Stand-in for the game's config node: a name, its values and child nodes, read from text in the
// game's `NAME { key = value }` form.
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Keeps a node's name, key-value pairs and child nodes; Parse builds such a tree from braced text,
/// naming each node after the line before its brace and splitting values at their first '='.
/// </summary>
public class ConfigNode
{
    public string name;
    public List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    public List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name) { this.name = name; }

    public string GetValue(string key) { return values.Where(v => v.Key == key).Select(v => v.Value).FirstOrDefault(); }

    public IEnumerable<ConfigNode> GetNodes(string name) { return nodes.Where(n => n.name == name); }

    /// <summary>A root node holding the text's top-level values and nodes. // starts a comment.</summary>
    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pending = null;
        foreach (string raw in text.Replace("{", "\n{\n").Replace("}", "\n}\n").Split('\n'))
        {
            string line = raw.Split("//")[0].Trim();
            if (line.Length == 0) continue;
            if (line == "{")
            {
                var node = new ConfigNode(pending ?? "");
                stack.Peek().nodes.Add(node);
                stack.Push(node);
                pending = null;
                continue;
            }
            if (pending != null) stack.Peek().AddValue(pending);
            pending = null;
            if (line != "}") pending = line;
            else if (stack.Count > 1) stack.Pop();
        }
        if (pending != null) stack.Peek().AddValue(pending);
        return root;
    }

    private void AddValue(string line)
    {
        int eq = line.IndexOf('=');
        if (eq < 0) values.Add(new KeyValuePair<string, string>(line, ""));
        else values.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
    }
}
