/*
 * Copies stock ConfigNode trees into the KSPVE CfgNode form. It builds one merged node per name
 * from every game-database node of that name, followed by the user.cfg nodes, and writes user.cfg
 * back with nodes replaced by name.
 */
using System.Collections.Generic;
using System.IO;
using KSPVE.Pure.Config;

namespace KSPVE.Core {
    internal static class KspConfig {
        public static CfgNode ToCfg(ConfigNode node) {
            CfgNode result = new CfgNode(node.name);
            // Values keep their order and repeated keys are all added, not collapsed; children are
            // copied recursively.
            for (int i = 0; i < node.values.Count; i++) result.Add(node.values[i].name, node.values[i].value);
            for (int i = 0; i < node.nodes.Count; i++) result.AddChild(ToCfg(node.nodes[i]));
            return result;
        }

        // Every game-database node of the core settings' name, then the matching user.cfg
        // nodes on top.
        public static CfgNode LoadMerged() { return LoadMerged(CoreSettings.Schema.NodeName); }

        // Merged like LoadMerged, for an arbitrary node name.
        public static CfgNode LoadMerged(string nodeName) {
            CfgNode result = new CfgNode(nodeName);
            ConfigNode[] files = GameDatabase.Instance.GetConfigNodes(nodeName);
            for (int i = 0; i < files.Length; i++) {
                // Overlays start from an empty node named nodeName and are applied in the order
                // the database returns them.
                result = CfgNode.Overlay(result, ToCfg(files[i]));
            }
            List<CfgNode> user = LoadUserNodes();
            for (int i = 0; i < user.Count; i++) {
                // User nodes are applied last, in file order, after all database nodes.
                if (user[i].Name == nodeName) result = CfgNode.Overlay(result, user[i]);
            }
            return result;
        }

        public static List<CfgNode> LoadUserNodes() {
            List<CfgNode> result = new List<CfgNode>();
            // A missing or unloadable user.cfg yields an empty list, so merging uses only database
            // nodes.
            if (!File.Exists(Paths.UserConfigPath)) return result;
            ConfigNode node = ConfigNode.Load(Paths.UserConfigPath);
            if (node == null) return result;
            for (int i = 0; i < node.nodes.Count; i++) result.Add(ToCfg(node.nodes[i]));
            return result;
        }

        // Nodes are replaced by name; other nodes in user.cfg are preserved.
        public static void SaveUserNodes(IEnumerable<CfgNode> replacements) {
            List<CfgNode> existing = LoadUserNodes();
            foreach (CfgNode replacement in replacements) {
                // Only the first node with that name is replaced; a name not yet present is
                // appended.
                int idx = existing.FindIndex((CfgNode n) => n.Name == replacement.Name);
                if (idx >= 0) existing[idx] = replacement; else existing.Add(replacement);
            }
            // Creates the PluginData folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(Paths.UserConfigPath));
            File.WriteAllText(Paths.UserConfigPath, CfgWriter.Write(existing));
        }
    }
}
