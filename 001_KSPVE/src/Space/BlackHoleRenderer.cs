/*
 * Builds one command buffer before each camera render that draws every enabled space object as a
 * procedural quad over the part of the screen its bound covers. OnPreRender goes through
 * BlackHoles.Definitions, sizes each quad from the object's bound and any companion stream, and
 * finds bodies that may shadow the object. It then fills a reused MaterialPropertyBlock through
 * SetGaps, SetObject, SetStream and SetTexture, and DrawAll issues the holes before the other
 * objects. The buffer is attached at AfterForwardAlpha and removed again in OnPostRender. The
 * stream, occluder and gap arrays are single instance fields, overwritten for each object before
 * its block takes them. Any exception turns rendering off for good.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KSPVE.Core;
using KSPVE.Pure.Numerics;
using KSPVE.Pure.Space;
using UnityEngine;
using UnityEngine.Rendering;

namespace KSPVE.Space
{
    /// <summary>
    /// Draws the scene's black holes and other space objects into a camera: each one is a
    /// screen-aligned quad covering its bound, filled by a raymarching shader. When the
    /// resolution setting is not 1 the objects are drawn into a buffer of their own and
    /// composited over the frame.
    /// </summary>
    [DisallowMultipleComponent]
    internal sealed class BlackHoleRenderer : MonoBehaviour
    {
        /// <summary>
        /// Material creation from this name can fail when the shader is not in the bundle, and that
        /// failure turns the renderer off for good.
        /// </summary>
        private const string ShaderName = "Hidden/KSPVE/Space/BlackHole";
        /// <summary>
        /// Holes use MarchPass and other objects use ObjectPass. CompositePass blends the
        /// reduced-resolution buffer back over the frame.
        /// </summary>
        private const int MarchPass = 0;
        private const int CompositePass = 1;
        private const int ObjectPass = 2;
        /// <summary>
        /// Vertex count for one procedural quad drawn as two triangles; the shader places the
        /// corners from the rect vector.
        /// </summary>
        private const int QuadVertices = 6;
        /// <summary>
        /// Multiplied by a definition's RotationSpeed and the unscaled time to give the disk's turn
        /// angle.
        /// </summary>
        private const double SpinRate = 0.75;
        /// <summary>
        /// A body's radius plus its atmosphere is multiplied by this before testing whether the
        /// body lies near the line of sight.
        /// </summary>
        private const double OccluderMargin = 2.5;
        /// <summary>
        /// Sizes both occluder arrays. The shader always gets this many vectors, with unused ones
        /// zeroed.
        /// </summary>
        private const int MaxOccluders = 8;
        /// <summary>
        /// Point count asked of RocheStream.Path for the ballistic stream.
        /// </summary>
        private const int StreamBallistic = 24;
        /// <summary>
        /// Slots in the stream array: slot 0 holds the mouth at the source, followed by up to 24
        /// path points.
        /// </summary>
        private const int StreamPoints = 25;
        /// <summary>
        /// Passed to RocheStream.EaseInto as the number of path points kept before the path eases
        /// into a spiral or a drawn shape.
        /// </summary>
        private const int StreamEaseKeep = 16;

        // Shader property ids are resolved once, not once per frame per property.
        private static readonly int CenterId = Shader.PropertyToID("_KSPVE_BHCenter");
        private static readonly int NormalId = Shader.PropertyToID("_KSPVE_BHNormal");
        private static readonly int JetAxisId = Shader.PropertyToID("_KSPVE_BHJetAxis");
        private static readonly int DiskId = Shader.PropertyToID("_KSPVE_BHDisk");
        private static readonly int MaskId = Shader.PropertyToID("_KSPVE_BHMask");
        private static readonly int OccludersId = Shader.PropertyToID("_KSPVE_BHOccluders");
        private static readonly int LookId = Shader.PropertyToID("_KSPVE_BHLook");
        private static readonly int ExtraId = Shader.PropertyToID("_KSPVE_BHExtra");
        private static readonly int JetId = Shader.PropertyToID("_KSPVE_BHJet");
        private static readonly int Jet2Id = Shader.PropertyToID("_KSPVE_BHJet2");
        private static readonly int JetKnotsId = Shader.PropertyToID("_KSPVE_BHJetKnots");
        private static readonly int Jet3Id = Shader.PropertyToID("_KSPVE_BHJet3");
        private static readonly int RayId = Shader.PropertyToID("_KSPVE_BHRay");
        private static readonly int OptionsId = Shader.PropertyToID("_KSPVE_BHOptions");
        private static readonly int RectId = Shader.PropertyToID("_KSPVE_BHRect");
        private static readonly int RightId = Shader.PropertyToID("_KSPVE_BHRight");
        private static readonly int UpId = Shader.PropertyToID("_KSPVE_BHUp");
        private static readonly int ForwardId = Shader.PropertyToID("_KSPVE_BHForward");
        private static readonly int BufferId = Shader.PropertyToID("_KSPVE_BHBuffer");
        private static readonly int FormId = Shader.PropertyToID("_KSPVE_BHForm");
        private static readonly int StreakId = Shader.PropertyToID("_KSPVE_BHStreak");
        private static readonly int ObjKindId = Shader.PropertyToID("_KSPVE_ObjKind");
        private static readonly int ObjShapeId = Shader.PropertyToID("_KSPVE_ObjShape");
        private static readonly int ObjDustId = Shader.PropertyToID("_KSPVE_ObjDust");
        private static readonly int ObjRocksId = Shader.PropertyToID("_KSPVE_ObjRocks");
        private static readonly int ObjCloudId = Shader.PropertyToID("_KSPVE_ObjCloud");
        private static readonly int ObjNeutronId = Shader.PropertyToID("_KSPVE_ObjNeutron");
        private static readonly int ObjCometId = Shader.PropertyToID("_KSPVE_ObjComet");
        private static readonly int ObjComet2Id = Shader.PropertyToID("_KSPVE_ObjComet2");
        private static readonly int ObjColorAId = Shader.PropertyToID("_KSPVE_ObjColorA");
        private static readonly int ObjColorBId = Shader.PropertyToID("_KSPVE_ObjColorB");
        private static readonly int ObjDustColorId = Shader.PropertyToID("_KSPVE_ObjDustColor");
        private static readonly int ObjComaColorId = Shader.PropertyToID("_KSPVE_ObjComaColor");
        private static readonly int ObjSunId = Shader.PropertyToID("_KSPVE_ObjSun");
        private static readonly int ObjVelId = Shader.PropertyToID("_KSPVE_ObjVel");
        private static readonly int ObjExtraId = Shader.PropertyToID("_KSPVE_ObjExtra");
        private static readonly int ObjGapsId = Shader.PropertyToID("_KSPVE_ObjGaps");
        private static readonly int ObjOuterDustId = Shader.PropertyToID("_KSPVE_ObjOuterDust");
        private static readonly int ObjRockColorId = Shader.PropertyToID("_KSPVE_ObjRockColor");
        private static readonly int TintId = Shader.PropertyToID("_KSPVE_BHTint");
        private static readonly int TintInnerId = Shader.PropertyToID("_KSPVE_BHTintInner");
        private static readonly int TintOuterId = Shader.PropertyToID("_KSPVE_BHTintOuter");
        private static readonly int JetColorId = Shader.PropertyToID("_KSPVE_BHJetColor");
        private static readonly int RingColorId = Shader.PropertyToID("_KSPVE_BHRingColor");
        private static readonly int AdvancedId = Shader.PropertyToID("_KSPVE_BHAdvanced");
        private static readonly int Advanced2Id = Shader.PropertyToID("_KSPVE_BHAdvanced2");
        private static readonly int Advanced3Id = Shader.PropertyToID("_KSPVE_BHAdvanced3");
        private static readonly int ObjDisk2Id = Shader.PropertyToID("_KSPVE_ObjDisk2");
        private static readonly int ObjDisk3Id = Shader.PropertyToID("_KSPVE_ObjDisk3");
        private static readonly int ObjSpiralId = Shader.PropertyToID("_KSPVE_ObjSpiral");
        private static readonly int ObjCloud2Id = Shader.PropertyToID("_KSPVE_ObjCloud2");
        private static readonly int ObjComet3Id = Shader.PropertyToID("_KSPVE_ObjComet3");
        private static readonly int ObjFieldId = Shader.PropertyToID("_KSPVE_ObjField");
        private static readonly int ObjNeutron2Id = Shader.PropertyToID("_KSPVE_ObjNeutron2");
        private static readonly int ObjGalaxyId = Shader.PropertyToID("_KSPVE_ObjGalaxy");
        private static readonly int StreamId = Shader.PropertyToID("_KSPVE_Stream");
        private static readonly int StreamInfoId = Shader.PropertyToID("_KSPVE_StreamInfo");
        private static readonly int StreamCenterId = Shader.PropertyToID("_KSPVE_StreamCenter");
        private static readonly int StreamColorId = Shader.PropertyToID("_KSPVE_StreamColor");
        private static readonly int TexId = Shader.PropertyToID("_KSPVE_Tex");
        private static readonly int TexInfoId = Shader.PropertyToID("_KSPVE_TexInfo");
        private static readonly int StreamInfo2Id = Shader.PropertyToID("_KSPVE_StreamInfo2");
        private static readonly int StreamImpactId = Shader.PropertyToID("_KSPVE_StreamImpact");
        private static readonly int CompanionId = Shader.PropertyToID("_KSPVE_Companion");
        private static readonly int CompanionLookId = Shader.PropertyToID("_KSPVE_CompanionLook");
        private static readonly int CompanionLobeId = Shader.PropertyToID("_KSPVE_CompanionLobe");
        private static readonly int StreamSpiralId = Shader.PropertyToID("_KSPVE_StreamSpiral");
        private static readonly int StreamSpiral2Id = Shader.PropertyToID("_KSPVE_StreamSpiral2");
        private static readonly int StreamFrameId = Shader.PropertyToID("_KSPVE_StreamFrame");
        private static readonly int StreamLookId = Shader.PropertyToID("_KSPVE_StreamLook");
        private static readonly int StreamLook2Id = Shader.PropertyToID("_KSPVE_StreamLook2");
        private static readonly int StreamLook3Id = Shader.PropertyToID("_KSPVE_StreamLook3");
        private static readonly int StreamDrawnId = Shader.PropertyToID("_KSPVE_StreamDrawn");
        private static readonly int CompanionAxisId = Shader.PropertyToID("_KSPVE_CompanionAxis");
        private static readonly int NoiseId = Shader.PropertyToID("_KSPVE_Noise");
        /// <summary>
        /// Built on first use and held statically, so every renderer instance shares it; it is set
        /// as a global texture each frame.
        /// </summary>
        private static Texture3D _noise;
        /// <summary>
        /// Keyed by the path string as written. Misses are stored as null, so a missing texture is
        /// looked up and warned about only once.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();

        // Extra march steps for an object that hosts a black hole.
        private const int HostedExtraSteps = 150;

        /// <summary>
        /// One definition's gap table, together with the inputs it was built from; those inputs are
        /// compared each frame to decide whether to rebuild.
        /// </summary>
        private sealed class GapCache
        {
            public double Inner, Outer, Rings, Depth, Width;
            public string Radii, Widths, Depths;
            /// <summary>
            /// Below zero means the table was never filled, which forces the first build.
            /// </summary>
            public int Count = -1;
            public readonly DiskGap[] Gaps = new DiskGap[DiskGaps.Max];
        }

        /// <summary>
        /// One definition's ballistic stream path, with the mass ratio and stop fraction it was
        /// computed for.
        /// </summary>
        private sealed class StreamCache
        {
            public List<Double3> Path;
            /// <summary>
            /// These start at -1, but a null Path already forces the first build.
            /// </summary>
            public double Q = -1;
            public double Stop = -1;
        }

        /// <summary>
        /// Scratch array reused for every definition's gaps before it is handed to the shader.
        /// </summary>
        private readonly Vector4[] _gapVectors = new Vector4[DiskGaps.Max];
        private readonly Dictionary<BlackHoleDefinition, GapCache> _gapCache = new Dictionary<BlackHoleDefinition, GapCache>();

        // Seconds between the two positions a body's motion is measured from.
        private const double CometVelocityStep = 3600;
        /// <summary>
        /// Filled by StreamPath and read by SetStream for the same definition; the next host object
        /// overwrites it.
        /// </summary>
        private readonly Vector4[] _stream = new Vector4[StreamPoints];
        /// <summary>
        /// Up to 64 points of a drawn stream shape, matching the 64 points the shape is resampled
        /// to.
        /// </summary>
        private readonly Vector4[] _streamDrawn = new Vector4[64];
        /// <summary>
        /// Index of the last filled stream slot, where the stream meets the object.
        /// </summary>
        private int _streamImpact;
        /// <summary>
        /// Companion position in xyz and its radius in w, both in shader units. It is zero when the
        /// companion is a real body or when there is none.
        /// </summary>
        private Vector4 _companion;
        private Vector4 _companionLobe;
        private Vector4 _companionAxis;
        private Vector4 _streamSpiral;
        private Vector4 _streamSpiral2;
        private Vector4 _streamFrame;
        private Vector4 _streamBound;
        private Vector4 _streamLook;
        private Vector4 _streamLook2, _streamLook3;
        /// <summary>
        /// The resampled drawn shape for _drawnText. There is one pair for all definitions, so
        /// hosts with different texts cause a new parse each time the text changes.
        /// </summary>
        private List<Double3> _drawnPoints = new List<Double3>();
        private string _drawnText;
        private Camera _camera;
        private Material _material;
        private CommandBuffer _buffer;
        /// <summary>
        /// True while the buffer is on the camera; set in OnPreRender and cleared by Detach.
        /// </summary>
        private bool _attached;
        /// <summary>
        /// Latched by a missing shader or an exception. Once it is set, OnPreRender does nothing
        /// for the rest of this component's life.
        /// </summary>
        private bool _failed;
        /// <summary>
        /// Records that this renderer turned the depth texture on, so it only ever turns off what
        /// it turned on itself.
        /// </summary>
        private bool _depthAdded;
        private readonly Dictionary<BlackHoleDefinition, StreamCache> _streamCache = new Dictionary<BlackHoleDefinition, StreamCache>();
        private readonly Vector4[] _occluders = new Vector4[MaxOccluders];
        private readonly float[] _occluderDistance = new float[MaxOccluders];

        // Kept per hole, so a frame allocates nothing for us.
        private readonly List<MaterialPropertyBlock> _blocks = new List<MaterialPropertyBlock>();
        /// <summary>
        /// Pass index for the block at the same index, which lets DrawAll draw holes before other
        /// objects.
        /// </summary>
        private readonly List<int> _passes = new List<int>();
        /// <summary>
        /// Carries only the footprint rect for the composite draw.
        /// </summary>
        private readonly MaterialPropertyBlock _compositeBlock = new MaterialPropertyBlock();

        private void Awake()
        {
            // OnPreRender and OnPostRender are Unity callbacks sent to components on the rendering
            // camera, so this component is meant to sit on one.
            _camera = GetComponent<Camera>();
        }

        private void OnPreRender()
        {
            // A failure is permanent; nothing is retried per frame.
            if (_failed) return;

            var e = Engine.Instance;
            // Nothing is drawn without a running engine and flight globals; the buffer is then
            // neither rebuilt nor attached.
            if (e == null || FlightGlobals.fetch == null) return;
            try
            {
                // The material and buffer are created on the first frame that gets this far and
                // kept until OnDestroy.
                if (_material == null)
                {
                    _material = ShaderLibrary.CreateMaterial(ShaderName);
                    if (_material == null)
                    {
                        _failed = true;
                        Log.Error("Black hole shader missing from the shader bundle; black holes are off.");
                        return;
                    }
                }
                if (_buffer == null) _buffer = new CommandBuffer { name = "KSPVE Black Holes" };

                // Set every frame because it is global shader state. NoiseTexture builds the
                // texture only once.
                Shader.SetGlobalTexture(NoiseId, NoiseTexture());
                // The buffer is rebuilt from scratch every frame from the current definitions and
                // camera.
                _buffer.Clear();

                var view = _camera.transform;
                // Half-extent of the view plane at unit distance, tanY vertically and tanX scaled
                // by aspect. A 60 degree field at 16:9 gives tanY of about 0.577 and tanX of about
                // 1.026.
                float tanY = Mathf.Tan(_camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
                float tanX = tanY * _camera.aspect;
                // Unscaled time keeps the animation running while the game's time scale changes or
                // is paused.
                double time = Time.unscaledTime;
                // Converts metres to scaled-space units, the space the scaled bodies and this
                // camera are in.
                double inverseScale = ScaledSpace.InverseScaleFactor;

                // The query margin is a few pixels of whatever buffer we rasterize into.
                float scale = Mathf.Clamp((float)e.SpaceRender.BlackHoleResolution, 0.05f, 4f);
                // A resolution within 0.01 of 1 draws straight into the camera target. A setting
                // of 0.5 on a 1920 by 1080 camera gives a 960 by 540 buffer.
                bool scaled = Mathf.Abs(scale - 1f) > 0.01f;
                int bufferWidth = scaled ? Mathf.Max(1, (int)(_camera.pixelWidth * scale)) : _camera.pixelWidth;
                int bufferHeight = scaled ? Mathf.Max(1, (int)(_camera.pixelHeight * scale)) : _camera.pixelHeight;
                // Four buffer pixels in the -1..1 screen range, which spans two units. For a 960
                // by 540 buffer that is about 0.0042 by 0.0074.
                Vector2 margin = new Vector2(4f / Mathf.Max(bufferWidth, 1), 4f / Mathf.Max(bufferHeight, 1));

                // Number of blocks filled this frame, which is also the index of the next block to
                // reuse.
                int drawn = 0;
                bool anyShadowed = false;
                // The footprint of everything we draw, in screen space: when drawn into our own
                // buffer, only this part of it is composited on top of the frame.
                Vector4 footprint = new Vector4(1, 1, -1, -1);
                // Disabled, bodiless and off-screen definitions are skipped before a block is
                // taken, so the blocks stay packed at 0..drawn-1.
                foreach (var definition in BlackHoles.Definitions)
                {
                    if (!definition.Enabled) continue;
                    var body = definition.Body;
                    if (body == null || body.scaledBody == null) continue;

                    bool hole = definition.IsBlackHole;
                    // Horizon size in metres. ShaderMeters turns it and the disk's outer radius
                    // into the length of one shader unit for this kind of object.
                    double horizon = definition.HorizonMeters(body);
                    // Lengths in the disk's own units, a footprint in the camera's
                    double shaderMeters = SpaceObjects.ShaderUnitMeters(definition.Kind, horizon, definition.DiskOuter);
                    // Length of one shader unit in scaled-space units. A zero or negative value
                    // would leave the quad empty, so such objects are skipped.
                    float scaleFactor = (float)(shaderMeters * inverseScale);
                    if (scaleFactor <= 0f) continue;
                    // Star radius in shader units: a neutron star gives it directly, and any other
                    // object converts its body's radius.
                    double starUnits = definition.Kind == SpaceObjectKind.NeutronStar ? definition.StarRadius : body.Radius / shaderMeters;

                    // An object on a body that also carries a black hole hosts that hole.
                    BlackHoleDefinition hosting = hole || definition.Kind == SpaceObjectKind.NeutronStar ? null : HoleOn(body);
                    // The hosted hole's horizon in this object's shader units, or 0 when nothing
                    // is hosted.
                    double hostedHole = hosting != null ? hosting.HorizonMeters(body) / shaderMeters : 0;
                    // When a hole is hosted, the star's radius is replaced by that horizon.
                    if (hostedHole > 0) starUnits = hostedHole;
                    // How far the hosted hole reaches in this object's units: the hole's bound in
                    // its own units times its horizon expressed here. It is zero when nothing is
                    // hosted.
                    double darkened = hosting != null ? (hosting.BoundRadius > 0 ? hosting.BoundRadius : HoleBound(hosting)) * hostedHole : 0;

                    // Object centre relative to the camera. All later positions are
                    // camera-relative.
                    Vector3 center = body.scaledBody.transform.position - view.position;
                    // One set of state, so the quad and what the shader is given agree with the simulation
                    DiskState state = BlackHoles.StateOf(definition);

                    double bound = hole ? HoleBound(definition) : SpaceObjects.Bound(
                        definition.Kind, definition.DiskOuter, definition.DiskThickness, definition.Flaring,
                        definition.EdgeSoftness, starUnits, definition.FieldLines, definition.FieldShells,
                        definition.FieldShellRatio, definition.Beams, definition.JetLength, definition.ComaSize, definition.IonTailLength, definition.DustTailLength, definition.DustTailCurve);
                    // A positive BoundRadius overrides the computed bound.
                    float radius = (float)(definition.BoundRadius > 0 ? definition.BoundRadius : bound);

                    // Only black holes and neutron stars get a companion stream.
                    bool host = definition.Kind == SpaceObjectKind.BlackHole || definition.Kind == SpaceObjectKind.NeutronStar;
                    // The quad has to cover the companion's stream as well.
                    float stream = host ? StreamPath(definition, body, shaderMeters, time, out _) : 0f;
                    // Either bound can be the larger one, since a long stream can reach well past
                    // the disk.
                    radius = Mathf.Max(radius, stream);
                    // An object whose quad would lie wholly off screen is skipped here, before
                    // anything is set.
                    if (!ScreenRect(center, radius * scaleFactor, view, tanX, tanY, margin, out var rect)) continue;
                    // Occluders refills _occluders for this object before the block takes it
                    // below. The object's own body counts only when BodyHidesObject is true for
                    // this kind and no hole is hosted.
                    bool shadowed = Occluders(body, center, radius * scaleFactor, view.position, inverseScale, scaleFactor, SpaceObjects.BodyHidesObject(definition.Kind) && hosting == null) > 0;
                    // Only a shadow needs the camera's depth texture
                    anyShadowed |= shadowed;
                    // Union of all drawn rects. It starts inverted at (1,1,-1,-1) so that the
                    // first rect replaces it.
                    footprint = new Vector4(Mathf.Min(footprint.x, rect.x), Mathf.Min(footprint.y, rect.y),
                                            Mathf.Max(footprint.z, rect.z), Mathf.Max(footprint.w, rect.w));

                    // The black hole's own disk is in the disk's own frame
                    Vector3 normal = ((Vector3)(Planetarium.Rotation * definition.Normal)).normalized;
                    // and a pulsar's beam swings around it while its disk holds still
                    Vector3 jetAxis = normal;
                    // The beam turns once per BeamPeriod seconds, and its phase is the fraction of
                    // the current period. With a 2 second period at time 5, the fraction 0.5 gives
                    // an angle of pi.
                    if (definition.BeamPeriod > 0)
                    {
                        var beam = BlackHoleSettings.PulsarBeamAxis(new Double3(normal.x, normal.y, normal.z), definition.BeamTilt,
                            2 * Math.PI * (time / definition.BeamPeriod % 1));
                        jetAxis = new Vector3((float)beam.X, (float)beam.Y, (float)beam.Z);
                    }
                    // For a pulsar, the disk's normal follows the beam axis.
                    if (definition.Pulsar) normal = jetAxis;
                    // Which way the gas runs round it, and how far it has turned
                    float spin = definition.Spin < 0 ? -1f : 1f;
                    // The turn angle wraps at 2 pi before the cast to float, which keeps precision
                    // as time grows.
                    float turn = spin * (float)(definition.RotationSpeed * SpinRate * time % (2 * Math.PI));

                    // Blocks and pass entries grow together and are never removed, so a frame with
                    // no more objects than any earlier frame allocates nothing.
                    if (_blocks.Count <= drawn)
                    {
                        _blocks.Add(new MaterialPropertyBlock());
                        _passes.Add(0);
                    }
                    var block = _blocks[drawn];
                    // DrawAll depends on this split between the march pass and the object pass.
                    _passes[drawn] = hole ? MarchPass : ObjectPass;
                    block.SetVector(RectId, rect);
                    block.SetVector(CenterId, new Vector4(center.x, center.y, center.z, scaleFactor));
                    block.SetVector(NormalId, new Vector4(normal.x, normal.y, normal.z, spin));
                    block.SetVector(JetAxisId, new Vector4(jetAxis.x, jetAxis.y, jetAxis.z, 0));
                    block.SetVector(DiskId, new Vector4((float)state.ShapeInner, (float)state.ShapeOuter,
                                                        (float)state.Thickness, (float)definition.Turbulence));
                    // Up to eight occluders, nearest first, with the unused slots zeroed by
                    // Occluders.
                    block.SetVectorArray(OccludersId, _occluders);
                    // The mask is separate from the geometry
                    block.SetVector(MaskId, new Vector4((float)state.MaskInner, (float)state.MaskOuter, (float)state.MaskSoftness, 0));

                    // How steeply the disk is seen, in degrees from its plane
                    double alignment = Math.Asin(Math.Min(1, Math.Abs(Vector3.Dot(-center.normalized, normal)))) * 180 / Math.PI;
                    // Looking straight down the normal gives 90 degrees and seeing the disk
                    // edge-on gives 0. StreakView receives that angle together with StreaksFrom
                    // and StreaksFull.
                    block.SetVector(StreakId, new Vector4((float)BlackHoleSettings.StreakView(definition.DiskStreaks, alignment, definition.StreaksFrom, definition.StreaksFull), (float)definition.OuterGlow, (float)definition.DiskEdge, (float)definition.DiskEvenness));
                    block.SetVector(FormId, new Vector4((float)state.Presence, (float)state.Brightness,
                                                        (float)state.Spiral, (float)state.JetHeads));
                    // Brightness is the definition's value times the global setting. Time is
                    // wrapped at 10000 seconds to keep float precision in the shader.
                    block.SetVector(LookId, new Vector4((float)definition.PeakTemperature,
                                                        (float)(definition.Brightness * e.SpaceRender.BlackHoleBrightness),
                                                        turn, (float)(time % 10000)));
                    block.SetVector(JetId, new Vector4((float)state.Jets, (float)state.JetLength,
                                                       (float)definition.JetWidth, (float)definition.JetSpeed));
                    block.SetVector(Jet3Id, new Vector4((float)definition.JetStrands, (float)definition.JetStrandSharpness, 0, 0));
                    block.SetVector(JetKnotsId, new Vector4((float)definition.JetKnots, (float)definition.JetKnotStart,
                                                            (float)definition.JetKnotSpacing, (float)definition.JetKnotGrowth));
                    block.SetVector(Jet2Id, new Vector4((float)definition.JetSpiral, (float)BlackHoleSettings.JetTwistRate(definition.JetTurns, definition.JetLength),
                                                        (float)BlackHoleSettings.JetFlowRate(definition.JetFlow, definition.JetLength), (float)definition.JetAbsorb));
                    block.SetVector(ExtraId, new Vector4((float)definition.ColorSaturation,
                                                         // Flares briefly at each launch
                                                         (float)(definition.Glow * state.Presence * (1.0 + 3.0 * state.LaunchFlash)),
                                                         (float)definition.PhotonRing, (float)(definition.Particles * state.Presence)));
                    // March steps are the definition's count, plus ExtraSteps from the disk's
                    // outer radius for a hole, plus HostedExtraSteps when a hole is hosted. The w
                    // component is the quad's radius in shader units.
                    block.SetVector(RayId, new Vector4(tanX, tanY,
                                                       (float)(definition.Steps + (hole ? BlackHoleSettings.ExtraSteps(state.Outer) : 0)
                                                             + (hostedHole > 0 ? HostedExtraSteps : 0)),
                        radius));
                    block.SetVector(TintId, new Vector4((float)definition.DiskTint,
                                                        (float)definition.InnerBrightness,
                                                        (float)definition.OuterBrightness, 0));
                    block.SetVector(TintInnerId, Rgb(definition.InnerColor));
                    block.SetVector(TintOuterId, Rgb(definition.OuterColor));
                    block.SetVector(JetColorId, Rgb(definition.JetColor));
                    block.SetVector(RingColorId, Rgb(definition.PhotonRingColor));
                    // For host kinds, SetStream runs StreamPath again to fill this block's stream
                    // fields; the call above only took the reach.
                    SetStream(block, definition, body, shaderMeters, time, host);
                    // For a hole, only the gap count in y of the shape vector is set; SetObject
                    // fills the whole vector for other objects.
                    if (hole) block.SetVector(ObjShapeId, new Vector4(0, SetGaps(block, definition), 0, 0));
                    SetTexture(block, definition);
                    block.SetVector(AdvancedId, new Vector4((float)definition.DiskDensity, (float)definition.DiskOpacity,
                                                            (float)definition.Emission, (float)definition.CloudSize));
                    block.SetVector(Advanced2Id, new Vector4((float)definition.SelfShadow, (float)definition.InnerLight,
                                                             (float)definition.StreakWinding, (float)definition.StreakStretch));
                    block.SetVector(Advanced3Id, new Vector4((float)definition.StreakLanes, (float)definition.ParticleSpacing, 0, 0));
                    // Sets everything that only non-hole objects need, including the hosted hole's
                    // size and reach.
                    if (!hole) SetObject(block, definition, body, starUnits, shaderMeters, hostedHole, darkened);

                    // y is the height one buffer pixel covers at unit distance: the view plane
                    // spans 2 tanY over bufferHeight rows.
                    block.SetVector(OptionsId, new Vector4(shadowed ? 1f : 0f, 2f * tanY / bufferHeight,
                                                           (float)(definition.Debris * state.Presence),
                                                           definition.Pulsar ? 1 : 0));
                    // The camera basis lets the shader build a ray for each pixel of the quad.
                    block.SetVector(RightId, view.right);
                    block.SetVector(UpId, view.up);
                    block.SetVector(ForwardId, view.forward);
                    drawn++;
                }
                // This runs even when nothing is drawn, so the depth texture is given back once no
                // object is shadowed.
                SetDepthTexture(anyShadowed);
                // With no objects, the buffer stays empty and is not attached.
                if (drawn == 0) return;

                if (scaled)
                {
                    // Rasterize into our own buffer at the chosen resolution
                    _buffer.GetTemporaryRT(BufferId, bufferWidth, bufferHeight, 0, FilterMode.Bilinear, RenderTextureFormat.ARGBHalf);
                    _buffer.SetRenderTarget(BufferId);
                    // Colour is cleared to transparent, so areas without objects add nothing in
                    // the composite.
                    _buffer.ClearRenderTarget(false, true, Color.clear);
                    DrawAll(drawn);

                    // then composite the footprint of it over the camera's target
                    _buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                    // The composite covers only the union rect, not the whole screen.
                    _compositeBlock.SetVector(RectId, footprint);
                    _buffer.DrawProcedural(Matrix4x4.identity, _material, CompositePass,
                                           MeshTopology.Triangles, QuadVertices, 1, _compositeBlock);
                    // The temporary target lives only while this buffer executes.
                    _buffer.ReleaseTemporaryRT(BufferId);
                }
                else DrawAll(drawn);

                // OnPostRender removes the buffer after each render, so this adds it again on
                // every frame that draws.
                if (!_attached)
                {
                    _camera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, _buffer);
                    _attached = true;
                }
            }
            catch (Exception error)
            {
                // The detach and the depth release put the camera back as it was before the
                // renderer stops for good.
                _failed = true;
                Detach();
                SetDepthTexture(false);
                Log.Exception("Black hole rendering failed; disabled", error);
            }
        }

        // The disk's gap table, handed to the shader; returns how many gaps it holds.
        private int SetGaps(MaterialPropertyBlock block, BlackHoleDefinition h)
        {
            // The same table every frame, so it is refilled only when a number changes
            if (!_gapCache.TryGetValue(h, out var cache)) _gapCache[h] = cache = new GapCache();
            // Every input is compared exactly, so the table is built on first use and again
            // whenever one of its values differs.
            if (cache.Count < 0 || cache.Inner != h.DiskInner || cache.Outer != h.DiskOuter || cache.Rings != h.Rings || cache.Depth != h.RingDepth || cache.Width != h.RingWidth
                || cache.Radii != h.Gaps || cache.Widths != h.GapWidths || cache.Depths != h.GapDepths)
            {
                cache.Inner = h.DiskInner; cache.Outer = h.DiskOuter; cache.Rings = h.Rings;
                cache.Depth = h.RingDepth; cache.Width = h.RingWidth; cache.Radii = h.Gaps; cache.Widths = h.GapWidths; cache.Depths = h.GapDepths;
                cache.Count = DiskGaps.Fill(h.DiskInner, h.DiskOuter, h.Rings, h.RingDepth, h.RingWidth,
                                            h.Gaps, h.GapWidths, h.GapDepths, cache.Gaps);
                // Clearing after the insert leaves the current entry reachable through cache for
                // this call; later frames create entries again as needed.
                if (_gapCache.Count > 256) _gapCache.Clear();
            }
            int count = cache.Count;
            // Every slot is written, with gaps up to count and zeros after them, so no gap from
            // the previous definition stays in the shared array.
            for (int k = 0; k < DiskGaps.Max; k++)
                _gapVectors[k] = k < count
                    ? new Vector4((float)cache.Gaps[k].Radius, (float)cache.Gaps[k].Width, (float)cache.Gaps[k].Depth, 0f)
                    : Vector4.zero;
            // The returned count tells the shader how many entries are real.
            block.SetVectorArray(ObjGapsId, _gapVectors);
            return count;
        }

        // The parameters of an object that is not a black hole, including the hole it may host.
        private void SetObject(MaterialPropertyBlock block, BlackHoleDefinition h, CelestialBody body, double starUnits, double shaderMeters, double holeUnits, double holeReach)
        {
            // Fills the gap array the same way as for holes; the count goes into y of the shape
            // vector.
            int gapCount = SetGaps(block, h);
            block.SetVector(ObjKindId, new Vector4((float)h.Kind, (float)starUnits,
                                                   (float)h.StarTemperature, (float)h.SurfaceTemperature));
            block.SetVector(ObjShapeId, new Vector4((float)h.Flaring, gapCount, 0, 0));
            block.SetVector(ObjOuterDustId, Rgb(h.OuterDustColor));
            block.SetVector(ObjRockColorId, Rgb(h.RockColor));
            block.SetVector(ObjDustId, new Vector4((float)h.Dust, (float)h.LightFalloff, (float)h.StarGlow,
                                                   (float)(h.RockSpacing * h.DiskOuter)));
            // Tangent of half of RockMaxAngle, or 0 when the angle is not positive. An angle of 60
            // degrees gives tan 30 degrees, about 0.577.
            float tan = h.RockMaxAngle > 0 ? (float)Math.Tan(0.5 * h.RockMaxAngle * Math.PI / 180.0) : 0f;
            block.SetVector(ObjRocksId, new Vector4((float)h.Rocks, (float)h.RockSize, (float)h.RockAlbedo, tan));
            block.SetVector(ObjCloudId, new Vector4((float)h.DustLanes, (float)h.CloudScale, (float)h.CloudWarp, (float)h.Filaments));
            block.SetVector(ObjNeutronId, new Vector4((float)h.FieldLines, (float)h.AccretionColumns, (float)h.Beams, (float)h.JetLength));
            block.SetVector(ObjCometId, new Vector4((float)h.Activity, (float)h.ComaSize, (float)h.IonTailLength, (float)h.DustTailLength));
            block.SetVector(ObjComet2Id, new Vector4((float)h.DustTailCurve, (float)h.DustTailWidth, (float)h.IonTailWidth, (float)h.Streamers));
            block.SetVector(ObjComet3Id, new Vector4((float)h.ComaBrightness, (float)h.IonBrightness, (float)h.DustBrightness, (float)h.NucleusBrightness));
            block.SetVector(ObjDisk2Id, new Vector4((float)h.DensityFalloff, (float)h.EdgeSoftness, (float)h.Clumps, (float)h.ClumpSize));
            block.SetVector(ObjDisk3Id, new Vector4((float)h.ScatterAsymmetry, (float)h.RimGlow, (float)h.RimTemperature, (float)h.RockSpread));
            block.SetVector(ObjSpiralId, new Vector4((float)h.SpiralArms, (float)h.SpiralStrength, (float)h.SpiralWinding, (float)h.RockSizeSpread));
            block.SetVector(ObjCloud2Id, new Vector4((float)h.CloudStretch, (float)h.CloudRagged, (float)h.CloudFill, (float)h.GasType));
            // Field line and shell counts are rounded to whole numbers.
            block.SetVector(ObjFieldId, new Vector4((float)Math.Round(h.FieldLineCount), (float)Math.Round(h.FieldShells), (float)h.FieldShellRatio, (float)h.FieldLineWidth));
            block.SetVector(ObjNeutron2Id, new Vector4((float)h.ColumnWidth, (float)h.BeamWidth, (float)h.Hotspots, 0));
            block.SetVector(ObjGalaxyId, new Vector4((float)h.BulgeSize, (float)h.BulgeBrightness, (float)h.BarLength, (float)h.StarClusters));
            block.SetVector(ObjColorAId, Rgb(h.ColorA));
            block.SetVector(ObjColorBId, Rgb(h.ColorB));
            block.SetVector(ObjDustColorId, Rgb(h.DustColor));
            block.SetVector(ObjComaColorId, Rgb(h.ComaColor));
            // The hosted hole's size and reach
            block.SetVector(ObjExtraId, new Vector4((float)h.Shell, (float)h.Striae, (float)holeUnits, (float)holeReach));
            // Only a comet needs the sun direction and motion below.
            if (h.Kind != SpaceObjectKind.Comet) return;
            // The direction to the light source, and the body's motion relative to it
            var light = BlackHoles.LightSourceOf(h, body);
            // With no separate light source, the direction falls back to world up.
            Vector3d sun = light != null && light != body ? light.position - body.position : Vector3d.up;
            Vector3d u = sun.normalized;
            Vector3d motion = Vector3d.zero;
            if (light != null && light != body)
            {
                double when = Planetarium.GetUniversalTime();
                // Velocity relative to the light: the change in each body's true position over
                // CometVelocityStep seconds, with the light's change subtracted.
                motion = (body.getTruePositionAtUT(when + CometVelocityStep) - body.getTruePositionAtUT(when))
                         - (light.getTruePositionAtUT(when + CometVelocityStep) - light.getTruePositionAtUT(when));
            }
            // Only the motion across the sun direction is kept.
            Vector3d tangent = motion - Vector3d.Dot(motion, u) * u;
            // When that part is near zero, because there is no light or the motion is radial, a
            // perpendicular is built from up, or from right when u is nearly vertical.
            if (tangent.sqrMagnitude < 1e-12) tangent = Vector3d.Cross(u, Math.Abs(u.y) < 0.9 ? Vector3d.up : Vector3d.right);
            Vector3d v = tangent.normalized;
            block.SetVector(ObjSunId, new Vector4((float)u.x, (float)u.y, (float)u.z, 0));
            block.SetVector(ObjVelId, new Vector4((float)v.x, (float)v.y, (float)v.z, 0));
        }

        private static Vector4 Rgb(Double3 c)
        {
            return new Vector4((float)c.X, (float)c.Y, (float)c.Z, 1);
        }

        // The stream from a companion to the object, either a real body or one placed by the definition,
        // as points in the shader's units. Returns how far it reaches, in the shader's units.
        private float StreamPath(BlackHoleDefinition h, CelestialBody body, double shaderMeters, double time, out int count)
        {
            // The count and companion vectors are cleared first, so every early return leaves them
            // at zero.
            count = 0;
            _companion = Vector4.zero;
            _companionLobe = Vector4.zero;
            double q, distance;
            Vector3d dir, across;
            // A named real body takes priority over the placed companion described by the
            // definition.
            CelestialBody companion = BlackHoles.BodyNamed(h.Companion);
            if (companion != null && companion != body && body.gravParameter > 0)
            {
                Vector3d toward = companion.position - body.position;
                double d = toward.magnitude;
                if (d <= 0) return 0;
                // Mass ratio from gravitational parameters, companion over object: a companion
                // with half the object's parameter gives 0.5.
                q = companion.gravParameter / body.gravParameter;
                // Separation converted into shader units.
                distance = d / shaderMeters;
                double when = Planetarium.GetUniversalTime();
                Vector3d separation = companion.getTruePositionAtUT(when) - body.getTruePositionAtUT(when);
                // The true positions CometVelocityStep seconds later give the companion's relative
                // motion.
                Vector3d laterSeparation = companion.getTruePositionAtUT(when + CometVelocityStep) - body.getTruePositionAtUT(when + CometVelocityStep);
                dir = toward / d;
                Vector3d motion = laterSeparation - separation;
                // Only the part of that motion across the line to the companion is kept.
                across = motion - Vector3d.Dot(motion, dir) * dir;
            }
            else if (h.CompanionDistance > 0)
            {
                q = h.CompanionMassRatio;
                // CompanionDistance is given in horizon lengths and converted to metres, then to
                // shader units.
                distance = h.CompanionDistance * h.HorizonMeters(body) / shaderMeters;
                Vector3d normal = (Planetarium.Rotation * h.Normal).normalized;
                // A unit vector in the disk plane. The cross product uses up, or right when the
                // normal is close to up.
                Vector3d anywhere = Vector3d.Cross(normal, Math.Abs(normal.y) < 0.99
                                      ? Vector3d.up : Vector3d.right).normalized;
                Vector3d east = Vector3d.Cross(normal, anywhere);
                double sense = h.Spin < 0 ? -1 : 1;
                // The companion orbits in the disk's sense
                double drift = h.CompanionPeriod > 0 ? 2 * Math.PI * (time / h.CompanionPeriod % 1) * sense : 0;
                // The angle starts at CompanionAngle degrees and drifts one full turn per
                // CompanionPeriod. A period of 100 at time 25 gives a drift of pi/2 times the
                // sense.
                double angle = h.CompanionAngle * Math.PI / 180 + drift;
                // Above or below the disk's plane
                double tilt = h.CompanionHeight * Math.PI / 180;
                // A point on a circle in the disk plane, lifted toward the normal by the tilt.
                dir = (anywhere * Math.Cos(angle) + east * Math.Sin(angle)) * Math.Cos(tilt) + normal * Math.Sin(tilt);
                // Direction of orbital motion, flipped with the disk's spin sense.
                across = Vector3d.Cross(normal, dir) * sense;
                // With no radius of its own the companion fills its Roche lobe
                bool fillsLobe = h.CompanionRadius <= 0;
                // Companion radius in shader units: the Roche lobe scaled by the separation when
                // the companion fills its lobe, otherwise CompanionRadius in horizon lengths.
                double radius = fillsLobe
                    ? RocheStream.LobeRadius(q) * distance
                    : h.CompanionRadius * h.HorizonMeters(body) / shaderMeters;
                double l1 = RocheStream.L1FromCompact(q);
                // For a lobe-filling companion, w is at least the gap from L1 to its centre, which
                // is (1 - l1) times the separation.
                _companion = new Vector4((float)(dir.x * distance), (float)(dir.y * distance),
                    (float)(dir.z * distance), (float)(fillsLobe ? Math.Max((1 - l1) * distance, radius) : radius));
                // x carries q only for a lobe-filling companion; the source-width step below tests
                // whether it is above zero.
                _companionLobe = new Vector4(fillsLobe ? (float)q : 0f, (float)l1,
                    fillsLobe ? (float)RocheStream.LobePotential(q) : 0f, (float)radius);
            }
            else return 0;
            // A frame for the stream: along the line to the companion, across it, and its normal
            if (across.sqrMagnitude < 1e-20)
                across = Vector3d.Cross(dir, Math.Abs(dir.y) < 0.9 ? Vector3d.up : Vector3d.right);
            // Removing the part along dir keeps the stream frame orthonormal even when the
            // relative motion has a radial part.
            across = (across - Vector3d.Dot(across, dir) * dir).normalized;
            // Third axis of the stream frame, given to the shader as the companion axis.
            Vector3d normal2 = Vector3d.Cross(dir, across).normalized;
            _companionAxis = new Vector4((float)normal2.x, (float)normal2.y, (float)normal2.z, 0f);

            // Where the path stops, as a fraction of the separation
            double stop = (h.StreamRing > 0 ? h.StreamRing : h.DiskOuter) / distance;
            // Paths are cached per definition because RocheStream.Path is given only q, stop and
            // fixed arguments.
            if (!_streamCache.TryGetValue(h, out var cache)) _streamCache[h] = cache = new StreamCache();
            // The path is rebuilt only when q or stop changes by more than 1e-4 relative, so small
            // drift in a real body's ratio does not rebuild it every frame. A DiskOuter of 20 at a
            // separation of 200 gives a stop of 0.1.
            if (cache.Path == null || Math.Abs(cache.Q - q) > 1e-4 * Math.Max(q, 1e-9)
                || Math.Abs(cache.Stop - stop) > 1e-4 * Math.Max(stop, 1e-9))
            {
                cache.Q = q;
                cache.Stop = stop;
                // Requests StreamBallistic points; the 0.02 is passed straight through.
                cache.Path = RocheStream.Path(q, stop, StreamBallistic, 0.02);
                // Past 64 entries the cache is cleared; the current path stays reachable through
                // cache for this call.
                if (_streamCache.Count > 64) _streamCache.Clear();
            }
            // A spiral from the cached path, shaped by the definition's turns, target and curve.
            var spiralPath = RocheStream.SpiralOf(cache.Path, h.StreamTurns, h.StreamSpiralTo, h.StreamCurve);

            // A drawn shape, parsed again only when its text changes
            if (h.StreamShape != _drawnText)
            {
                // The shape is resampled to 64 points, the size of _streamDrawn.
                _drawnText = h.StreamShape;
                _drawnPoints = StreamShape.Resample(StreamShape.Parse(h.StreamShape), 64);
            }
            // A shape needs at least two points to give a direction; fewer points means no drawn
            // shape.
            int drawPoints = _drawnPoints.Count >= 2 ? Math.Min(_drawnPoints.Count, 64) : 0;
            // The ballistic path eases into the drawn shape or the spiral that follows it
            var path = cache.Path;
            // The path eases toward the first drawn point, placed at the spiral's start radius and
            // heading along the shape's first segment.
            if (drawPoints > 0)
                path = RocheStream.EaseInto(cache.Path, StreamEaseKeep, _drawnPoints[0] * spiralPath.R0, _drawnPoints[1] - _drawnPoints[0], 8);
            else if (spiralPath.Turns > 0)
            {
                // Fraction of the spiral covered by EaseAngle, capped at one half. With 2 turns it
                // is EaseAngle over 4 pi.
                double into = Math.Min(RocheStream.EaseAngle / (2 * Math.PI * spiralPath.Turns), 0.5);
                path = RocheStream.EaseInto(cache.Path, StreamEaseKeep, spiralPath.At(into), spiralPath.DirectionAt(into), 8);
                // The spiral then starts where the ease ended.
                spiralPath = spiralPath.From(into);
            }
            // One slot for the mouth plus the path, capped at StreamPoints, so a 40-point path
            // fills 25 slots.
            count = Math.Min(path.Count + 1, StreamPoints);
            _streamImpact = count - 1;

            // The width of the stream's source
            bool sourceFillsLobe = _companionLobe.x > 0;
            // Source width is the lobe radius, or else a placed companion's radius, or else a real
            // companion body's radius in shader units, and otherwise 0.
            double sourceRadius = sourceFillsLobe ? _companionLobe.w
                : _companion.w > 0 ? _companion.w
                : companion != null && companion != body ? companion.Radius / shaderMeters : 0;
            // A source that does not fill its lobe is limited to the gap between the companion and
            // the path's first point.
            double width = sourceFillsLobe ? sourceRadius : Math.Min(sourceRadius, (1 - cache.Path[0].X) * distance);
            // Width of the bridge column: StreamBridge times the source width.
            double column = h.StreamBridge * width;

            // A placed companion's sphere counts toward the reach; a real body's does not, since
            // its w is zero.
            float reach = _companion.w > 0 ? (float)distance + 1.2f * _companion.w : 0f;
            for (int k = 1; k < count; k++)
            {
                var p = path[k - 1];
                Vector3d world = (dir * p.X + across * p.Y) * distance;
                // Widening toward the forward end, the bridge's column narrowing away from the source
                double forward = Math.Min((double)(k - 1) / Math.Max(_streamImpact - 1, 1), 1);
                // The half-width grows up to 2.5 times toward the impact end while the bridge
                // column narrows to nothing. With StreamWidth 0.01 and a separation of 200, it
                // runs from 1 to 2.5.
                float size = (float)Math.Max(0.5 * h.StreamWidth * distance * (1 + 1.5 * forward), column * (1 - forward));
                _stream[k] = new Vector4((float)world.x, (float)world.y, (float)world.z, size);
                // The reach includes three widths around each point.
                reach = Mathf.Max(reach, (float)world.magnitude + 3 * size);
            }
            // The stream's mouth at the source
            Vector3d mouth = dir * (distance - 0.6 * width);
            // The mouth sits 0.6 widths from the companion's centre toward the object, and is at
            // least as wide as the first path point.
            _stream[0] = new Vector4((float)mouth.x, (float)mouth.y, (float)mouth.z, Mathf.Max((float)(0.5 * width), _stream[1].w));
            reach = Mathf.Max(reach, (float)mouth.magnitude + 3 * _stream[0].w);

            // The length of the whole path
            float run = 0;
            // Path length from the mouth to the impact, summed over the slots.
            for (int k = 0; k + 1 < count; k++) run += Vector3.Distance(_stream[k], _stream[k + 1]);
            float tipWidth = _stream[count - 1].w;
            // StreamTaper sets the drawn shape's far-end width relative to the tip.
            float sourceWidth = (float)h.StreamTaper * tipWidth;

            // The drawn shape, scaled to the length of the ballistic path
            double sourceLength = cache.Path[cache.Path.Count - 1].Length * distance;
            // Drawn points are scaled by the end distance of the ballistic path. Their widths run
            // from tipWidth at the first point to sourceWidth at the last.
            for (int k = 0; k < drawPoints; k++)
            {
                Vector3d world = (dir * _drawnPoints[k].X + across * _drawnPoints[k].Y) * sourceLength;
                _streamDrawn[k] = new Vector4((float)world.x, (float)world.y, (float)world.z,
                                              Mathf.Lerp(tipWidth, sourceWidth, (float)k / (drawPoints - 1)));
                reach = Mathf.Max(reach, (float)world.magnitude + 3 * tipWidth);
            }

            // A drawn shape replaces the spiral, so it gets no turns
            _streamSpiral = new Vector4((float)(spiralPath.R0 * distance), (float)(spiralPath.R1 * distance),
                drawPoints > 0 ? 0f : (float)(2 * Math.PI * spiralPath.Turns), (float)spiralPath.A0);
            // The sense, both end widths and the path length go to the shader together.
            _streamSpiral2 = new Vector4((float)spiralPath.Sense, tipWidth, sourceWidth, run);
            _streamFrame = new Vector4((float)dir.x, (float)dir.y, (float)dir.z, 0);
            _streamLook = new Vector4((float)h.StreamFlatness, (float)h.StreamOpacity, (float)h.StreamFlowLines, (float)h.StreamFlowScale);
            // w is the drawn point count, which is 0 when no shape is drawn.
            _streamLook2 = new Vector4((float)h.StreamFray, (float)spiralPath.Curve, (float)h.CompanionPull, drawPoints);
            _streamLook3 = new Vector4((float)h.StreamHeat, 0, 0, 0);
            // The spiral's start radius also counts toward the reach.
            reach = Mathf.Max(reach, (float)(spiralPath.R0 * distance) + 3 * tipWidth);

            // A bounding sphere around the whole stream
            Vector3 middle = Vector3.zero;
            // Mean of the filled slots. count is at least 1, since it is the path length plus one.
            for (int k = 0; k < count; k++) middle += (Vector3)_stream[k];        middle /= count;
            float bound = 0;
            // A sphere about the mean that holds every slot with four widths of margin; SetStream
            // passes its radius in StreamInfo w.
            for (int k = 0; k < count; k++)
                bound = Mathf.Max(bound, Vector3.Distance(middle, _stream[k]) + 4 * _stream[k].w);
            for (int k = 0; k < drawPoints; k++)
                bound = Mathf.Max(bound, Vector3.Distance(middle, _streamDrawn[k]) + 4 * tipWidth);
            // The spiral is sampled at 65 points to widen the sphere, but only when it is shown
            // instead of a drawn shape.
            if (spiralPath.Turns > 0 && drawPoints == 0)
                for (int k = 0; k <= 64; k++)
                {
                    var p = spiralPath.At(k / 64.0);
                    bound = Mathf.Max(bound, Vector3.Distance(middle, (Vector3)((dir * p.X + across * p.Y) * distance)) + 4 * tipWidth);
                }
            _streamBound = new Vector4(middle.x, middle.y, middle.z, bound);
            // The reach is measured from the object's centre, and OnPreRender compares it with the
            // quad's radius.
            return reach;
        }

        // The companion and its stream, from the path between them.
        private void SetStream(MaterialPropertyBlock block, BlackHoleDefinition h, CelestialBody body, double shaderMeters, double time, bool hasStream)
        {
            // count stays 0 for objects that are not hosts, so they get a zero StreamInfo below.
            int count = 0;
            if (hasStream) StreamPath(h, body, shaderMeters, time, out count);
            else _companion = Vector4.zero;
            block.SetVector(CompanionId, _companion);
            block.SetVector(CompanionLobeId, _companionLobe);
            block.SetVector(CompanionAxisId, _companionAxis);
            block.SetVector(CompanionLookId, new Vector4((float)h.CompanionTemperature, (float)h.CompanionBrightness,
                (float)h.CompanionSpots, (float)h.CompanionGlare));
            // Fewer than two slots means there is no stream, and a zero StreamInfo marks that for
            // the shader.
            if (count < 2)
            {
                block.SetVector(StreamInfoId, Vector4.zero);
                return;
            }
            block.SetVectorArray(StreamId, _stream);
            // x is the number of slots the shader reads from the stream array.
            block.SetVector(StreamInfoId, new Vector4(count, (float)h.StreamBrightness, (float)h.HotSpot, _streamBound.w));
            block.SetVector(StreamInfo2Id, new Vector4(_streamImpact / (float)(count - 1), 0, 0, 0));
            block.SetVector(StreamImpactId, _stream[_streamImpact]);
            block.SetVector(StreamCenterId, _streamBound);
            block.SetVector(StreamSpiralId, _streamSpiral);
            block.SetVector(StreamSpiral2Id, _streamSpiral2);
            block.SetVector(StreamFrameId, _streamFrame);
            block.SetVector(StreamLookId, _streamLook);
            block.SetVector(StreamLook2Id, _streamLook2);
            block.SetVector(StreamLook3Id, _streamLook3);
            block.SetVectorArray(StreamDrawnId, _streamDrawn);
            block.SetVector(StreamColorId, Rgb(h.StreamColor));
        }

        // A tiling 3D noise texture, built once, that the shader samples.
        private static Texture3D NoiseTexture()
        {
            // Built on the first call and then kept: a 64-cubed single-channel float texture.
            if (_noise != null) return _noise;
            const int size = 64;
            var texture = new Texture3D(size, size, size, TextureFormat.RFloat, false)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                name = "KSPVE noise"
            };
            // x varies fastest, then y, then z, matching the index used for SetPixels.
            var pixels = new Color[size * size * size];
            for (int z = 0; z < size; z++)
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                        pixels[x + size * (y + size * z)] =
                            new Color(Hash3(x, y, z), 0, 0, 1);
            texture.SetPixels(pixels);
            // No mipmaps are made, and the CPU copy is dropped because the pixels are never read
            // back.
            texture.Apply(false, true);
            _noise = texture;
            return texture;
        }

        /// <summary>
        /// Deterministic hash of integer coordinates into [0,1); Repeat wrap lets the shader sample
        /// any coordinate.
        /// </summary>
        private static float Hash3(float x, float y, float z)
        {
            x = Frac(x * 0.3183099f + 0.1f) * 17f;
            y = Frac(y * 0.3183099f + 0.1f) * 17f;
            z = Frac(z * 0.3183099f + 0.1f) * 17f;
            return Frac(x * y * z * (x + y + z));
        }

        /// <summary>
        /// Fractional part, in [0,1) also for negative inputs: -0.25 gives 0.75.
        /// </summary>
        private static float Frac(float v)
        {
            return v - Mathf.Floor(v);
        }

        private static void SetTexture(MaterialPropertyBlock block, BlackHoleDefinition h)
        {
            // Without a texture, the shader gets white and a zero info vector.
            var texture = TextureOf(h.Texture);
            block.SetTexture(TexId, texture != null ? texture : Texture2D.whiteTexture);
            block.SetVector(TexInfoId, texture != null
                ? new Vector4((int)h.TextureMapping, (float)h.TextureStrength, (float)h.TextureShape, 0)
                : Vector4.zero);
        }

        /// <summary>
        /// The texture a hole's <c>Texture</c> names, looked up in the game database once;
        /// backslashes are accepted as path separators.
        /// </summary>
        public static Texture2D TextureOf(string path)
        {
            // Null and empty paths are never cached.
            if (string.IsNullOrEmpty(path)) return null;
            if (Textures.TryGetValue(path, out var loaded)) return loaded;
            // The lookup uses forward slashes, while the cache key keeps the text as given.
            loaded = GameDatabase.Instance != null ? GameDatabase.Instance.GetTexture(path.Replace('\\', '/'), false) : null;
            // Clamp keeps the texture's edges from wrapping across the mapping.
            if (loaded != null) loaded.wrapMode = TextureWrapMode.Clamp; else Log.Warning("Texture '" + path + "' is not in GameData (give its path from GameData, without the extension).");
            // A miss is cached as null, so it is not retried.
            Textures[path] = loaded;
            return loaded;
        }

        /// <summary>
        /// How far a hole's disk and jets reach, in its own units.
        /// </summary>
        private static double HoleBound(BlackHoleDefinition h)
        {
            // The larger of the disk's reach and the jet's reach. A DiskOuter of 20 gives 20 ×
            // 1.25 + 8 = 33. With knots, the jet counts as 1.6 times longer and 2.5 plus
            // JetKnotGrowth times wider.
            return Math.Max(h.DiskOuter * 1.25 + 8, h.Jets > 0 ? BlackHoleSettings.JetBound(
                h.JetLength * (h.JetKnots > 0 ? 1.6 : 1), h.JetWidth * (h.JetKnots > 0 ? 2.5 + h.JetKnotGrowth : 1), h.JetSpiral) : 0);
        }

        // The enabled black hole on a body, or none.
        internal static BlackHoleDefinition HoleOn(CelestialBody body)
        {
            // The first match in definition order wins, and pulsars are never hosted.
            foreach (var hole in BlackHoles.Definitions)
                if (hole.Enabled && hole.IsBlackHole && !hole.Pulsar && hole.Body == body) return hole;
            return null;
        }

        private void DrawAll(int drawn)
        {
            // Pass 0 draws the holes and pass 1 draws everything else; within each group, objects
            // keep their definition order.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < drawn; i++)
                    if ((_passes[i] == MarchPass) == (pass == 0))
                        _buffer.DrawProcedural(Matrix4x4.identity, _material, _passes[i],
                                               MeshTopology.Triangles, QuadVertices, 1, _blocks[i]);
        }

        /// <summary>
        /// The box of the screen a sphere covers, in the same -1..1 coordinates the quad is
        /// drawn in. False when it is wholly off screen.
        /// </summary>
        private static bool ScreenRect(Vector3 center, float radius, Transform view,
                                       float tanX, float tanY, Vector2 margin, out Vector4 rect)
        {
            // The full-screen rect is the default, kept when the camera is inside the sphere.
            rect = new Vector4(-1, -1, 1, 1);
            // Filling the view when the camera is inside the sphere.
            if (center.sqrMagnitude <= radius * radius * 1.0201f) return true;

            // Inside includes up to 1% past the radius, since 1.0201 is 1.01 squared and is
            // compared with squared lengths. z is depth along the view.
            float z = Vector3.Dot(center, view.forward);

            // Each screen axis is solved separately, in the plane of that axis and the view
            // direction.
            if (!AxisRange(Vector3.Dot(center, view.right), z, radius, tanX, out float left, out float right)) return false;
            if (!AxisRange(Vector3.Dot(center, view.up), z, radius, tanY, out float down, out float up)) return false;

            // The rect is widened by the margin and then clamped to the screen.
            rect = new Vector4(Mathf.Max(-1, left - margin.x), Mathf.Max(-1, down - margin.y),
                               Mathf.Min(1, right + margin.x), Mathf.Min(1, up + margin.y));
            return true;
        }

        /// <summary>The silhouette's range in one screen axis, from the circle that cuts it.</summary>
        private static bool AxisRange(float c, float z, float radius, float tan, out float min, out float max)
        {
            // The full range applies when the camera is inside the circle in this plane.
            min = -1; max = 1;
            float length = Mathf.Sqrt(c * c + z * z);
            if (length <= radius) return true;

            // Angle of the centre off the view axis, and the half-angle the circle spans. At c 0,
            // z 10 and radius 5 these are 0 and asin(0.5), about 0.524.
            float central = Mathf.Atan2(c, z);
            float half = Mathf.Asin(radius / length);
            float lo = central - half, hi = central + half;

            // The circle lies wholly past 90 degrees on one side, so nothing is visible in this
            // axis.
            if (lo >= 0.5f * Mathf.PI || hi <= -0.5f * Mathf.PI) return false;
            // Edges past 90 degrees stay at the screen edge; the others project as tangent over
            // the view half-extent. With tan 1 the example gives -0.577 and 0.577.
            if (lo > -0.5f * Mathf.PI) min = Mathf.Max(-1, Mathf.Tan(lo) / tan);
            if (hi < 0.5f * Mathf.PI) max = Mathf.Min(1, Mathf.Tan(hi) / tan);
            // False when the range collapses.
            return min < max;
        }

        /// <summary>
        /// Up to eight scaled bodies near the line of sight to the hole, nearest first, in the
        /// shader's units.
        /// </summary>
        private int Occluders(CelestialBody hole, Vector3 holeCenter, float holeRadius, Vector3 eye,
                              double inverseScale, float horizon, bool includeSelf)
        {
            // Angular radius of the object's bound seen from the camera, or pi when the camera is
            // inside it.
            int count = 0;
            float holeDistance = holeCenter.magnitude;
            float holeAngle = holeDistance > holeRadius
                ? Mathf.Asin(holeRadius / holeDistance) : Mathf.PI;

            var bodies = FlightGlobals.Bodies;
            for (int i = 0; i < bodies.Count; i++)
            {
                var body = bodies[i];
                if (body == null) continue;
                // The object's own body is skipped unless includeSelf is set.
                if (body == hole && !includeSelf) continue;
                if (body.scaledBody == null) continue;

                Vector3 center = body.scaledBody.transform.position - eye;
                // Margin: a little past the body, or its atmosphere where one reaches
                // further. Metres to scaled space.
                float reach = (float)((body.Radius + (body.atmosphere ? body.atmosphereDepth : 0)) * inverseScale * OccluderMargin);

                // A body whose near side lies beyond the object's far side cannot shadow it.
                float distance = center.magnitude;
                if (distance - reach > holeDistance + holeRadius) continue;
                // Bodies outside the object's cone, widened by the body's own angular reach, are
                // skipped. A camera within a body's reach always keeps that body.
                if (distance > reach && Vector3.Angle(center, holeCenter) * Mathf.Deg2Rad
                    >= holeAngle + Mathf.Asin(reach / distance)) continue;

                // Nearest first.
                int slot = count;
                while (slot > 0 && _occluderDistance[slot - 1] > distance) slot--;
                // Farther than all eight kept bodies, so it is not stored.
                if (slot >= MaxOccluders) continue;
                // Entries from the slot onward move down one place, and the last one is dropped
                // when the array is full.
                for (int j = System.Math.Min(count, MaxOccluders - 1); j > slot; j--)
                {
                    _occluders[j] = _occluders[j - 1];
                    _occluderDistance[j] = _occluderDistance[j - 1];
                }
                // Position and body radius, without the atmosphere, divided by the object's scale
                // factor to put them in shader units.
                _occluders[slot] = new Vector4(center.x / horizon, center.y / horizon,
                                               center.z / horizon, (float)(body.Radius * inverseScale) / horizon);
                _occluderDistance[slot] = distance;
                // count stops at MaxOccluders, while closer bodies keep pushing farther ones out.
                if (count < MaxOccluders) count++;
            }
            // The remaining slots are zeroed because the array is shared across objects.
            for (int i = count; i < MaxOccluders; i++) _occluders[i] = Vector4.zero;
            return count;
        }

        /// <summary>
        /// Asks for the camera's depth texture only while a drawn object is shadowed by a body,
        /// and gives it back when that is no longer so, if it was this renderer that asked.
        /// </summary>
        private void SetDepthTexture(bool on)
        {
            if (_camera == null) return;
            // Whether depth is on, whoever turned it on.
            bool has = (_camera.depthTextureMode & DepthTextureMode.Depth) != 0;
            if (on && !has)
            {
                _camera.depthTextureMode |= DepthTextureMode.Depth;
                _depthAdded = true;
            }
            else if (!on && has && _depthAdded)
            {
                // A depth mode turned on by other code is never cleared here.
                _camera.depthTextureMode &= ~DepthTextureMode.Depth;
                _depthAdded = false;
            }
        }

        private void OnPostRender()
        {
            // The buffer stays on the camera only for the render that OnPreRender built it for.
            Detach();
        }

        private void OnDisable()
        {
            // Disabling also gives back any depth request.
            Detach();
            SetDepthTexture(false);
        }

        private void OnDestroy()
        {
            Detach();
            // The buffer is released only after it is off the camera.
            _buffer?.Release();
            if (_material != null) UnityEngine.Object.Destroy(_material);
        }

        private void Detach()
        {
            // Nothing to do when the buffer is not attached or the camera is gone.
            if (!_attached || _camera == null) return;
            _camera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, _buffer);
            _attached = false;
        }
    }
}
