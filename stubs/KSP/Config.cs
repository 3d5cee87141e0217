// Stand-in of the game's API, written from the plug-in's calls: cfg files (ConfigNode), the game
// database serving every node under GameData, and the game's root folder.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ConfigNode
{
    public class Value
    {
        public string name, value;
    }

    public string name;
    /// <summary>In file order; a repeated key is kept each time.</summary>
    public List<Value> values = new List<Value>();
    public List<ConfigNode> nodes = new List<ConfigNode>();

    private ConfigNode(string name) { this.name = name; }

    /// <summary>
    /// The file as a root node: its top-level values and nodes, or null with no such file.
    /// </summary>
    public static ConfigNode Load(string fileFullName) =>
        File.Exists(fileFullName) ? Parse(File.ReadAllText(fileFullName)) : null;

    /// <summary>
    /// cfg text: <c>NAME { key = value ... CHILD { ... } }</c>, braces on their own line or not,
    /// <c>//</c> starting a comment, keys and values trimmed, repeated keys kept.
    /// </summary>
    private static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var open = new Stack<ConfigNode>();
        open.Push(root);
        string pending = null;
        foreach (string raw in text.Split('\n'))
        {
            int comment = raw.IndexOf("//", StringComparison.Ordinal);
            string line = comment < 0 ? raw : raw.Substring(0, comment);
            for (int at = 0; ;)
            {
                int brace = line.IndexOfAny(Braces, at);
                string part = line.Substring(at, (brace < 0 ? line.Length : brace) - at).Trim();
                int eq = part.IndexOf('=');
                if (eq >= 0)
                {
                    open.Peek().values.Add(new Value { name = part.Substring(0, eq).Trim(), value = part.Substring(eq + 1).Trim() });
                    pending = null;
                }
                else if (part.Length > 0) pending = part;
                if (brace < 0) break;
                if (line[brace] == '{')
                {
                    var child = new ConfigNode(pending ?? string.Empty);
                    open.Peek().nodes.Add(child);
                    open.Push(child);
                }
                else if (open.Count > 1) open.Pop();
                pending = null;
                at = brace + 1;
            }
        }
        return root;
    }

    private static readonly char[] Braces = { '{', '}' };
}

public class GameDatabase
{
    public static GameDatabase Instance = new GameDatabase();

    private readonly List<ConfigNode> _nodes = new List<ConfigNode>();
    private readonly HashSet<string> _textures = new HashSet<string>();

    /// <summary>
    /// For the host: every top-level node of every .cfg under gameData, in path order, and the
    /// image files there as texture urls (path from gameData, '/' separators, no extension).
    /// PluginData folders are a plug-in's own files, not the database's.
    /// </summary>
    public void Load(string gameData)
    {
        var files = new List<string>(Directory.GetFiles(gameData, "*", SearchOption.AllDirectories));
        files.Sort(StringComparer.Ordinal);
        foreach (string file in files)
        {
            if (file.Contains(Path.DirectorySeparatorChar + "PluginData" + Path.DirectorySeparatorChar)) continue;
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".cfg") _nodes.AddRange(ConfigNode.Load(file).nodes);
            else if (ext == ".png" || ext == ".jpg" || ext == ".dds" || ext == ".tga")
            {
                string url = file.Substring(gameData.Length, file.Length - gameData.Length - ext.Length);
                _textures.Add(url.Replace('\\', '/').TrimStart('/'));
            }
        }
    }

    public ConfigNode[] GetConfigNodes(string typeName) => _nodes.FindAll(n => n.name == typeName).ToArray();

    /// <summary>A placeholder texture named by the url, or null when no image has that url.</summary>
    public Texture2D GetTexture(string url, bool asNormalMap) =>
        _textures.Contains(url) ? new Texture2D(1, 1) { name = url } : null;
}

public static class KSPUtil
{
    /// <summary>The game's folder, set by the host.</summary>
    public static string ApplicationRootPath;
}
