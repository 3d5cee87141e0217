using UnityEngine;

namespace KSPVE.Core {
    /// <summary>
    /// Spawn point for the persistent KSPVE engine, created once on reaching the main menu.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, once: true)]
    public sealed class Bootstrap : MonoBehaviour {
        /// <summary>
        /// once: true plus the instance check in Create keep a single engine.
        /// </summary>
        private void Awake() { Engine.Create(); }
    }
}
