using System.Collections.Generic;

namespace KSPVE.Pure.Config
{
    /// <summary>
    /// Engine-free config node: ordered values with repeated keys kept, and child nodes. Readers take
    /// the last value of a key.
    /// </summary>
    public sealed class CfgNode
    {
        private readonly List<KeyValuePair<string, string>> _values = new List<KeyValuePair<string, string>>();

        public CfgNode(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public IReadOnlyList<KeyValuePair<string, string>> Values => _values;
        public List<CfgNode> Children { get; } = new List<CfgNode>();

        public CfgNode Add(string key, string value)
        {
            _values.Add(new KeyValuePair<string, string>(key, value ?? ""));
            return this;
        }

        public void AddChild(CfgNode child)
        {
            Children.Add(child);
        }

        public string GetLast(string key)
        {
            for (int i = _values.Count - 1; i >= 0; i--)
                if (_values[i].Key == key)
                    return _values[i].Value;
            return null;
        }

        /// <summary>
        /// Replaces every entry of the key by one at the place of the first, or adds it at the end.
        /// </summary>
        public void SetValue(string key, string value)
        {
            int first = _values.FindIndex(pair => pair.Key == key);
            if (first < 0)
            {
                Add(key, value);
                return;
            }
            _values.RemoveAll(pair => pair.Key == key);
            _values.Insert(first, new KeyValuePair<string, string>(key, value ?? ""));
        }

        public CfgNode Clone()
        {
            var copy = new CfgNode(Name);
            copy._values.AddRange(_values);
            foreach (CfgNode child in Children)
                copy.Children.Add(child.Clone());
            return copy;
        }

        /// <summary>
        /// A new node, named as the base: every key of top replaces all of the base's entries for it,
        /// keys only in the base stay, and top's children follow the base's. Neither input changes.
        /// </summary>
        public static CfgNode Overlay(CfgNode baseNode, CfgNode top)
        {
            if (baseNode == null) return top?.Clone();
            CfgNode result = baseNode.Clone();
            if (top == null) return result;
            var topKeys = new HashSet<string>();
            foreach (KeyValuePair<string, string> pair in top._values)
                topKeys.Add(pair.Key);
            result._values.RemoveAll(pair => topKeys.Contains(pair.Key));
            result._values.AddRange(top._values);
            foreach (CfgNode child in top.Children)
                result.Children.Add(child.Clone());
            return result;
        }
    }
}
