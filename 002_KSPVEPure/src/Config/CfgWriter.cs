using System.Collections.Generic;
using System.Text;

namespace KSPVE.Pure.Config
{
    /// <summary>
    /// Writes nodes as the game's cfg text: each node is its name, "{" on its own line, its values
    /// as "key = value" and then its children, each indented by a tab, and "}".
    /// </summary>
    public static class CfgWriter
    {
        public static string Write(IEnumerable<CfgNode> nodes)
        {
            var text = new StringBuilder();
            foreach (CfgNode node in nodes)
                Write(text, node, "");
            return text.ToString();
        }

        private static void Write(StringBuilder text, CfgNode node, string indent)
        {
            text.Append(indent).Append(node.Name).Append('\n');
            text.Append(indent).Append("{\n");
            string inner = indent + "\t";
            foreach (KeyValuePair<string, string> pair in node.Values)
                text.Append(inner).Append(OneLine(pair.Key)).Append(" = ").Append(OneLine(pair.Value)).Append('\n');
            foreach (CfgNode child in node.Children)
                Write(text, child, inner);
            text.Append(indent).Append("}\n");
        }

        /// <summary>
        /// A value ends at the end of its line, so line breaks and tabs become spaces.
        /// </summary>
        private static string OneLine(string s)
        {
            return s.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        }
    }
}
