// Draws every particle structure as a cloud of depth-sorted point sprites,
// back to front, procedurally from a compute buffer. Positions are
// relative to the eye: the body's scaled position minus the camera's,
// plus each point in the scene's units times the inverse scale.
//
// One command buffer on the ScaledCamera, after the transparent pass,
// attached before each render and taken off after it.
using System;
using System.Collections.Generic;
using KSPVE.Core;
using KSPVE.Pure.Space.Particles;
using UnityEngine;
using UnityEngine.Rendering;

namespace KSPVE.Space
{
    // A scene's point: position, radius and shading, the lengths in the
    // scene's units times the inverse scale into world units. Twelve
    // floats: Vector3 Position, float Radius, Vector3 Reflect, float Soft,
    // Vector3 Emit, float Alpha.
    internal sealed class StructureRenderer : MonoBehaviour
    {
        private const string ShaderName = "Hidden/KSPVE/Space/Structures";

        private static readonly int ParticlesId = Shader.PropertyToID("_KSPVE_St_Particles");
        private static readonly int CenterId = Shader.PropertyToID("_KSPVE_St_Center");
        private static readonly int SunId = Shader.PropertyToID("_KSPVE_St_Sun");
        private static readonly int StarColorId = Shader.PropertyToID("_KSPVE_St_StarColor");
        private static readonly int LookId = Shader.PropertyToID("_KSPVE_St_Look");

        /// <summary>
        /// Twelve four-byte floats, 48 bytes per point. This must match the size of GpuParticle and
        /// the shader's struct, or SetData and the shader read past or short of each point.
        /// </summary>
        private const int Stride = 4 * 12;

        /// <summary>
        /// The field order is the memory layout the shader reads, so keep it in step with the
        /// shader's struct.
        /// </summary>
        private struct GpuParticle
        {
            public Vector3 Position;
            public float Radius;
            public Vector3 Reflect;
            public float Soft;
            public Vector3 Emit;
            public float Alpha;
        }

        // Per-structure GPU buffer and the depth sort keys it is sorted by.
        private sealed class Slot
        {
            public ComputeBuffer Buffer;
            public GpuParticle[] Data = new GpuParticle[0];
            public float[] Keys = new float[0];
            public int[] Order = new int[0];
            public readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
        }

        private readonly Dictionary<StructureInstance, Slot> _slots = new Dictionary<StructureInstance, Slot>();

        private Camera _camera;
        private Material _material;
        private CommandBuffer _buffer;
        private bool _attached;
        private bool _failed;

        private void Awake()
        {
            _camera = GetComponent<Camera>();
        }

        private void OnPreRender()
        {
            // Once set, nothing here clears it, so this component stays off after a missing shader
            // or an exception.
            if (_failed)
            {
                return;
            }

            // This runs first so that every early return below leaves the camera without the
            // buffer, even if the last frame's post-render detach did not run.
            Detach();

            // A structure removed from the world, or replaced by a reload, gives back its slot and
            // GPU buffer here rather than only when this component is destroyed.
            // The list is made only when one has gone, so an ordinary frame allocates nothing.
            List<StructureInstance> gone = null;
            foreach (var instance in _slots.Keys)
            {
                if (!StructureWorld.Instances.Contains(instance))
                {
                    (gone = gone ?? new List<StructureInstance>()).Add(instance);
                }
            }
            for (var i = 0; gone != null && i < gone.Count; i++)
            {
                _slots[gone[i]].Buffer?.Release();
                _slots.Remove(gone[i]);
            }

            if (!StructureWorld.Enabled || StructureWorld.Instances.Count == 0 ||
                FlightGlobals.fetch == null)
            {
                return;
            }

            try
            {
                if (_material == null)
                {
                    _material = ShaderLibrary.CreateMaterial(ShaderName);
                    if (_material == null)
                    {
                        _failed = true;
                        Log.Error("Structures shader missing from the shader bundle; particle structures are off.");
                        return;
                    }
                }

                if (_buffer == null)
                {
                    _buffer = new CommandBuffer { name = "KSPVE Structures" };
                }

                // The buffer is reused each frame and must be cleared, or the draws from earlier
                // frames would pile up in it.
                _buffer.Clear();

                var view = _camera.transform;
                // This is the angle one pixel subtends at the centre of the view. At a 60° field
                // of view on 1080 rows it is 2·tan 30° / 1080 ≈ 0.00107 rad. The Max guards
                // against a zero-height camera.
                var pixelAngle = 2f * Mathf.Tan(_camera.fieldOfView * 0.5f * Mathf.Deg2Rad) /
                    Mathf.Max(_camera.pixelHeight, 1);
                var inverseScale = ScaledSpace.InverseScaleFactor;
                var drawn = 0;

                foreach (var instance in StructureWorld.Instances)
                {
                    if (!instance.Config.Enabled || instance.Set.Count == 0 || instance.Context == null)
                    {
                        continue;
                    }

                    var body = instance.Body;
                    if (body == null || body.scaledBody == null)
                    {
                        continue;
                    }

                    if (Draw(instance, body, view, pixelAngle, inverseScale))
                    {
                        drawn++;
                    }
                }

                if (drawn == 0)
                {
                    return;
                }

                // The buffer is attached only after every draw has been recorded into it.
                _camera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, _buffer);
                _attached = true;
            }
            catch (Exception e)
            {
                _failed = true;
                // A failure part way through may leave the buffer attached, so it is taken off
                // here.
                Detach();
                Log.Exception("Structure rendering failed; disabled", e);
            }
        }

        private bool Draw(StructureInstance instance, CelestialBody body, Transform view,
            float pixelAngle, double inverseScale)
        {
            var config = instance.Config;
            var set = instance.Set;
            var count = set.Count;

            if (!_slots.TryGetValue(instance, out var slot))
            {
                _slots[instance] = slot = new Slot();
            }

            // The arrays only ever grow, and they at least double. With a capacity of 1000 and
            // 1200 points the new capacity is 2000. The old GPU buffer is released before it is
            // replaced.
            if (slot.Data.Length < count)
            {
                var capacity = Math.Max(count, slot.Data.Length * 2);
                slot.Data = new GpuParticle[capacity];
                slot.Keys = new float[capacity];
                slot.Order = new int[capacity];
                slot.Buffer?.Release();
                slot.Buffer = new ComputeBuffer(capacity, Stride);
            }

            // The body, the eye, each point, in world units (the scene's
            // units times the inverse scale). The view depth of each
            // point is the sort key: drawn back to front per structure so
            // nearer clouds paint over farther ones.
            var center = (body.scaledBody.transform.position - view.position);
            var viewDir = view.forward;
            var unit = (float)inverseScale;

            for (var i = 0; i < count; i++)
            {
                var p = set.Items[i];
                var key = (float)((center.x + p.Position.X * unit) * viewDir.x +
                    (center.y + p.Position.Y * unit) * viewDir.y +
                    (center.z + p.Position.Z * unit) * viewDir.z);
                // This is the view depth of the point, negated so that the ascending sort puts the
                // farthest point first.
                slot.Keys[i] = -key;
                slot.Order[i] = i;
            }

            // Order is sorted in step with Keys, and only over the first count entries. Stale
            // entries past count are ignored.
            Array.Sort(slot.Keys, slot.Order, 0, count);

            for (var i = 0; i < count; i++)
            {
                // The points are written in sorted order, and their positions stay relative to the
                // body. The shader is given the body's eye-relative centre separately through
                // CenterId.
                var p = set.Items[slot.Order[i]];
                slot.Data[i] = new GpuParticle
                {
                    Position = new Vector3((float)(p.Position.X * inverseScale),
                        (float)(p.Position.Y * inverseScale), (float)(p.Position.Z * inverseScale)),
                    Radius = (float)(p.Radius * inverseScale),
                    Reflect = new Vector3((float)p.Reflect.X, (float)p.Reflect.Y, (float)p.Reflect.Z),
                    Soft = p.Softness,
                    Emit = new Vector3((float)p.Emit.X, (float)p.Emit.Y, (float)p.Emit.Z),
                    Alpha = (float)p.Opacity
                };
            }

            slot.Buffer.SetData(slot.Data, 0, 0, count);

            var star = instance.Context.ToStar;
            var sunColor = StructureLight.Blackbody(config.N("starTemperature"));
            var starIntensity = config.N("brightness") * config.N("visibilityBoost");

            var block = slot.Block;
            block.SetBuffer(ParticlesId, slot.Buffer);
            block.SetVector(CenterId, new Vector4(center.x, center.y, center.z,
                (float)(body.Radius * inverseScale)));
            block.SetVector(SunId, new Vector4((float)star.X, (float)star.Y, (float)star.Z,
                (float)config.N("scatterAsymmetry")));
            block.SetVector(StarColorId, new Vector4((float)sunColor.X, (float)sunColor.Y,
                (float)sunColor.Z, (float)starIntensity));
            block.SetVector(LookId, new Vector4(pixelAngle, (float)config.N("minPixels"),
                count, 0.0f));

            // Six vertices per point make one two-triangle quad for each sprite.
            _buffer.DrawProcedural(Matrix4x4.identity, _material, 0, MeshTopology.Triangles, count * 6, 1, block);
            return true;
        }

        private void OnPostRender()
        {
            // This pairs with the attach in OnPreRender, so the buffer is on the camera only
            // during its own render.
            Detach();
        }

        private void OnDisable()
        {
            Detach();
        }

        private void OnDestroy()
        {
            Detach();
            _buffer?.Release();
            foreach (var slot in _slots.Values)
            {
                slot.Buffer?.Release();
            }
            _slots.Clear();
            if (_material != null)
            {
                Destroy(_material);
            }
        }

        private void Detach()
        {
            // RemoveCommandBuffer is called only for a buffer this component added.
            if (!_attached || _camera == null)
            {
                return;
            }

            _camera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, _buffer);
            _attached = false;
        }
    }
}
