using System.Collections.Generic;

namespace KSPVE.Pure.Config
{
    /// <summary>
    /// The settings of one config node, in the order they were added.
    /// </summary>
    public sealed class SettingsSchema
    {
        private readonly List<Setting> _settings = new List<Setting>();

        public SettingsSchema(string nodeName)
        {
            NodeName = nodeName;
        }

        public string NodeName { get; }

        public T Add<T>(T setting) where T : Setting
        {
            _settings.Add(setting);
            return setting;
        }

        /// <summary>
        /// Each setting takes the last value of its key in the node. A missing node or key gives
        /// the default; a value that does not parse gives the default and a numeric value outside
        /// the range is clamped, each with a warning. Unknown keys and child nodes are ignored.
        /// </summary>
        public SettingsValues Resolve(CfgNode node, List<ConfigIssue> issues)
        {
            var values = new SettingsValues();
            foreach (Setting setting in _settings)
            {
                string text = node?.GetLast(setting.Key)?.Trim();
                if (text == null) continue;
                string problem;
                values.Set(setting, setting.Read(text, out problem));
                if (problem != null)
                    issues?.Add(new ConfigIssue(IssueSeverity.Warning, NodeName + "/" + setting.Key, problem));
            }
            return values;
        }
    }
}
