/*
 * Loads every Shader and ComputeShader from one AssetBundle into two name-keyed dictionaries,
 * which effect code then queries by name. Load must run before Find, FindCompute or CreateMaterial
 * return anything. CreateMaterial builds on Find, so it returns null for missing or unsupported
 * shaders.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KSPVE.Core
{
    /// <summary>
    /// Loads the shader AssetBundle from the mod folder once per process. Effect code looks a shader
    /// up by name via Find; a shader missing from the bundle or not supported on this GPU yields null.
    /// </summary>
    internal static class ShaderLibrary
    {
        public const string BundleFileName = "kspve.shaderbundle";

        static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, ComputeShader> ComputeShaders = new Dictionary<string, ComputeShader>();

        public static bool Loaded { get; private set; }

        /// <summary>Names of every shader the bundle loaded, for diagnostics.</summary>
        public static IEnumerable<string> ShaderNames => Shaders.Keys;

        public static void Load()
        {
            // Loaded is set only after a successful load, so a missing or unreadable bundle lets a
            // later call try again.
            if (Loaded) return;

            string path = System.IO.Path.Combine(System.IO.Path.Combine(Paths.ModDir, "Shaders"), BundleFileName);
            if (!System.IO.File.Exists(path))
            {
                Log.Warning("Shader bundle not found at " + path + "; KSPVE rendering stays off.");
                return;
            }

            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                Log.Error("Could not load shader bundle " + path);
                return;
            }

            foreach (Shader shader in bundle.LoadAllAssets<Shader>())
            {
                // A later asset with the same name replaces an earlier one.
                Shaders[shader.name] = shader;
                // Unsupported shaders are still stored and listed in ShaderNames; Find is what
                // filters them out.
                if (!shader.isSupported) Log.Warning("Shader " + shader.name + " is not supported on this GPU; effects using it stay off.");
            }

            foreach (ComputeShader compute in bundle.LoadAllAssets<ComputeShader>())
            {
                ComputeShaders[compute.name] = compute;
            }

            // Unload(false) releases the bundle but keeps its loaded shaders alive, which is why
            // the dictionaries can hold them.
            bundle.Unload(false);
            Loaded = true;
            Log.Info(string.Format("Loaded {0} shaders and {1} compute shaders from {2}.", Shaders.Count, ComputeShaders.Count, BundleFileName));
        }

        public static Shader Find(string name) => Shaders.TryGetValue(name, out Shader s) && s.isSupported ? s : null;

        public static ComputeShader FindCompute(string name) => ComputeShaders.TryGetValue(name, out ComputeShader c) ? c : null;

        public static Material CreateMaterial(string name)
        {
            Shader shader = Find(name);
            if (shader == null) return null;
            // HideAndDontSave keeps the material out of scenes and unload sweeps, so the caller
            // owns it and must destroy it.
            return new Material(shader)
            {
                hideFlags = HideFlags.HideAndDontSave,
                name      = name,
            };
        }
    }
}
