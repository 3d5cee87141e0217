/*
 * Writes a JSON snapshot of the rendering setup. It covers the global graphics, quality and render
 * settings, then every camera, light and reflection probe in the loaded scenes with the command
 * buffers attached to them. For cameras it also lists the components on their object. Write is the
 * entry point: it opens and closes the single enclosing object. Each helper adds a named member,
 * or one array element, to that same JsonWriter, so the helpers depend on being called while the
 * writer is inside the right object or array. Lists are sorted so that their order is stable
 * between snapshots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KSPVE.Core;
using KSPVE.Pure;
using UnityEngine;
using UnityEngine.Rendering;

namespace KSPVE.Dev
{
    internal static class HookCensus
    {
        public static void Write(JsonWriter w, string label)
        {
            // The caller's label tags the snapshot. The scene and Unity's frame counter place it
            // in time.
            w.BeginObject().Property("label", label).Property("scene", HighLogic.LoadedScene.ToString()).Property("frame", Time.frameCount);
            WriteGraphicsSettings(w);
            WriteQuality(w);
            WriteRenderSettings(w);

            w.Name("cameras").BeginArray();
            // Cameras are ordered by depth, which is the order Unity renders them in; cameras with
            // equal depth are ordered by name.
            foreach (Camera cam in SceneObjects<Camera>().OrderBy(c => c.depth).ThenBy(c => c.name))
                WriteCamera(w, cam);
            w.EndArray();

            w.Name("lights").BeginArray();
            foreach (Light light in SceneObjects<Light>().OrderBy(l => l.name))
                WriteLight(w, light);
            w.EndArray();

            w.Name("reflectionProbes").BeginArray();
            foreach (ReflectionProbe probe in SceneObjects<ReflectionProbe>().OrderBy(p => p.name))
                WriteProbe(w, probe);
            w.EndArray();

            w.EndObject();
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns assets and prefabs. Requiring a valid scene keeps only
        /// objects in loaded scenes, including inactive ones. The null test uses Unity's overloaded
        /// null, so destroyed objects are skipped too.
        /// </summary>
        private static IEnumerable<T> SceneObjects<T>() where T : Component
        {
            return Resources.FindObjectsOfTypeAll<T>().Where(c => c != null && c.gameObject.scene.IsValid());
        }

        private static void WriteGraphicsSettings(JsonWriter w)
        {
            // This chain leaves graphicsSettings open so that builtinShaders nests inside it. The
            // object is closed after the array.
            w.Name("graphicsSettings").BeginObject()
                .Property("renderPipelineAsset", GraphicsSettings.renderPipelineAsset != null ? GraphicsSettings.renderPipelineAsset.name : null)
                .Property("graphicsDeviceVersion", SystemInfo.graphicsDeviceVersion)
                .Property("usesReversedZBuffer", SystemInfo.usesReversedZBuffer)
                .Property("activeColorSpace", QualitySettings.activeColorSpace.ToString());
            w.Name("builtinShaders").BeginArray();
            foreach (BuiltinShaderType type in BuiltinShaders)
            {
                // When no custom shader is set, this is null and is written as a JSON null.
                Shader custom = GraphicsSettings.GetCustomShader(type);
                w.BeginObject().Property("type", type.ToString())
                    .Property("mode", GraphicsSettings.GetShaderMode(type).ToString())
                    .Property("customShader", custom != null ? custom.name : null).EndObject();
            }
            w.EndArray().EndObject();
        }

        private static void WriteQuality(JsonWriter w)
        {
            // The three cascade split fractions are written as one comma-separated string in the
            // invariant culture.
            Vector3 cuts = QualitySettings.shadowCascade4Split;
            // QualitySettings.names is indexed by the current level to give the level's name.
            w.Name("quality").BeginObject()
                .Property("level", QualitySettings.names[QualitySettings.GetQualityLevel()])
                .Property("shadows", QualitySettings.shadows.ToString()).Property("shadowResolution", QualitySettings.shadowResolution.ToString())
                .Property("shadowProjection", QualitySettings.shadowProjection.ToString()).Property("shadowCascades", QualitySettings.shadowCascades)
                .Property("shadowDistance", QualitySettings.shadowDistance)
                .Property("shadowCascade4Split", string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", cuts.x, cuts.y, cuts.z))
                .Property("antiAliasing", QualitySettings.antiAliasing).Property("pixelLightCount", QualitySettings.pixelLightCount)
                .Property("vSyncCount", QualitySettings.vSyncCount).Property("anisotropicFiltering", QualitySettings.anisotropicFiltering.ToString())
                .Property("lodBias", QualitySettings.lodBias).Property("targetFrameRate", Application.targetFrameRate).EndObject();
        }

        private static void WriteRenderSettings(JsonWriter w)
        {
            w.Name("renderSettings").BeginObject()
                .Property("ambientMode", RenderSettings.ambientMode.ToString()).Property("ambientLight", RenderSettings.ambientLight.ToString())
                .Property("ambientIntensity", RenderSettings.ambientIntensity).Property("reflectionIntensity", RenderSettings.reflectionIntensity)
                .Property("defaultReflectionMode", RenderSettings.defaultReflectionMode.ToString()).Property("fog", RenderSettings.fog)
                .Property("skybox", RenderSettings.skybox != null ? RenderSettings.skybox.name : null).EndObject();
        }

        private static void WriteCamera(JsonWriter w, Camera cam)
        {
            // A null target means the camera renders to the screen.
            RenderTexture target = cam.targetTexture;
            w.BeginObject().Property("name", cam.name).Property("path", HierarchyPath(cam.transform))
                .Property("enabled", cam.enabled).Property("activeInHierarchy", cam.gameObject.activeInHierarchy)
                .Property("depth", cam.depth).Property("renderingPath", cam.renderingPath.ToString())
                .Property("actualRenderingPath", cam.actualRenderingPath.ToString()).Property("allowHDR", cam.allowHDR)
                .Property("allowMSAA", cam.allowMSAA).Property("clearFlags", cam.clearFlags.ToString())
                .Property("near", cam.nearClipPlane).Property("far", cam.farClipPlane).Property("fieldOfView", cam.fieldOfView)
                .Property("cullingMask", cam.cullingMask).Property("depthTextureMode", cam.depthTextureMode.ToString())
                .Property("forceIntoRenderTexture", cam.forceIntoRenderTexture)
                .Property("targetTexture", target != null ? string.Format("{0} {1}x{2} {3}", target.name, target.width, target.height, target.format) : null);

            w.Name("commandBuffers").BeginArray();
            // Distinct drops any repeated enum value, so each event's buffers are listed only
            // once.
            foreach (CameraEvent e in System.Enum.GetValues(typeof(CameraEvent)).Cast<CameraEvent>().Distinct())
            {
                CommandBuffer[] bufs = cam.GetCommandBuffers(e);
                // The order value is the buffer's index in the list that GetCommandBuffers returns
                // for that event.
                for (int i = 0; i < bufs.Length; i++)
                    w.BeginObject().Property("event", e.ToString()).Property("order", i).Property("name", bufs[i].name).Property("sizeInBytes", bufs[i].sizeInBytes).EndObject();
            }
            w.EndArray();

            // Written before EndObject, so the components nest inside this camera's object.
            WriteComponents(w, cam.gameObject);
            w.EndObject();
        }

        private static void WriteComponents(JsonWriter w, GameObject go)
        {
            w.Name("components").BeginArray();
            foreach (Component comp in go.GetComponents<Component>())
            {
                // GetComponents yields null for a component whose script cannot be loaded. A
                // placeholder entry is written in its place so that it still shows up.
                if (comp == null)
                {
                    w.BeginObject().Property("type", "(missing script)").EndObject();
                    continue;
                }
                Type t = comp.GetType();
                // Components that are not a Behaviour, such as Transform, have no enabled flag and
                // are reported as enabled.
                w.BeginObject().Property("type", t.FullName).Property("assembly", t.Assembly.GetName().Name)
                    .Property("enabled", !(comp is Behaviour b) || b.enabled)
                    .Property("onRenderImage", HasMethod(t, "OnRenderImage")).Property("onPreRender", HasMethod(t, "OnPreRender"))
                    .Property("onPostRender", HasMethod(t, "OnPostRender")).EndObject();
            }
            w.EndArray();
        }

        private static void WriteLight(JsonWriter w, Light light)
        {
            // Unlike the camera entry, the enabled flag here combines the component's own flag
            // with whether its object is active in the hierarchy.
            w.BeginObject().Property("name", light.name).Property("path", HierarchyPath(light.transform))
                .Property("enabled", light.enabled && light.gameObject.activeInHierarchy).Property("type", light.type.ToString())
                .Property("intensity", light.intensity).Property("color", light.color.ToString()).Property("shadows", light.shadows.ToString())
                .Property("cullingMask", light.cullingMask).Property("renderMode", light.renderMode.ToString());
            w.Name("commandBuffers").BeginArray();
            foreach (LightEvent e in System.Enum.GetValues(typeof(LightEvent)).Cast<LightEvent>().Distinct())
            {
                CommandBuffer[] bufs = light.GetCommandBuffers(e);
                for (int i = 0; i < bufs.Length; i++)
                    w.BeginObject().Property("event", e.ToString()).Property("order", i).Property("name", bufs[i].name).EndObject();
            }
            w.EndArray().EndObject();
        }

        private static void WriteProbe(JsonWriter w, ReflectionProbe probe)
        {
            w.BeginObject().Property("name", probe.name).Property("path", HierarchyPath(probe.transform))
                .Property("enabled", probe.enabled && probe.gameObject.activeInHierarchy).Property("mode", probe.mode.ToString())
                .Property("refreshMode", probe.refreshMode.ToString()).Property("timeSlicingMode", probe.timeSlicingMode.ToString())
                .Property("resolution", probe.resolution).Property("hdr", probe.hdr).Property("importance", probe.importance)
                .Property("size", probe.size.ToString()).EndObject();
        }

        /// <summary>
        /// Searches the type and each of its base classes up to, but not including, MonoBehaviour.
        /// DeclaredOnly with NonPublic finds a private method on whichever class declares it. A
        /// plain lookup on the derived type would miss a private method declared on a base class.
        /// </summary>
        private static bool HasMethod(Type t, string name)
        {
            for (Type cur = t; cur != null && cur != typeof(MonoBehaviour); cur = cur.BaseType)
                if (cur.GetMethod(name, System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) != null)
                    return true;
            return false;
        }

        /// <summary>
        /// Builds the path by collecting names from the transform up to the root, then reversing
        /// them. For example, Cam under Rig under Root gives "Root/Rig/Cam".
        /// </summary>
        private static string HierarchyPath(Transform t)
        {
            var parts = new List<string>();
            for (Transform cur = t; cur != null; cur = cur.parent) parts.Add(cur.name);
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// The fixed set of built-in shader types reported under graphicsSettings, in the order
        /// listed here.
        /// </summary>
        private static readonly BuiltinShaderType[] BuiltinShaders =
        {
            BuiltinShaderType.DeferredShading, BuiltinShaderType.DeferredReflections, BuiltinShaderType.LegacyDeferredLighting,
            BuiltinShaderType.ScreenSpaceShadows, BuiltinShaderType.DepthNormals, BuiltinShaderType.MotionVectors,
            BuiltinShaderType.LightHalo, BuiltinShaderType.LensFlare
        };
    }
}
