using System.Collections.Generic;

namespace KSPVE.Pure.Config
{
    /// <summary>
    /// The values a schema resolved; a setting that was not resolved gives its default.
    /// </summary>
    public sealed class SettingsValues
    {
        private readonly Dictionary<Setting, object> _values = new Dictionary<Setting, object>();

        internal void Set(Setting setting, object value)
        {
            _values[setting] = value;
        }

        public T Get<T>(Setting<T> setting)
        {
            object value;
            return _values.TryGetValue(setting, out value) ? (T)value : setting.Default;
        }
    }
}
