using System;
using UnityEngine;

namespace KSPVE.Core {
    /// <summary>
    /// Per-frame floating-origin and Krakensbane data. Call BeginFrame once per frame first:
    /// it snapshots the origin shifts counted since the previous frame.
    /// </summary>
    public sealed class FrameOfReference : IDisposable {
        /// <summary>
        /// Shifts counted since the last BeginFrame.
        /// </summary>
        private int _pendingShifts;

        public event Action<Vector3d, Vector3d> OriginShifted;

        public FrameOfReference() {
            GameEvents.onFloatingOriginShift.Add(OnFloatingOriginShift);
        }

        public int ShiftsThisFrame { get; private set; }
        public int ShiftsTotal { get; private set; }
        public Vector3d LastShiftArg0 { get; private set; }
        public Vector3d LastShiftArg1 { get; private set; }
        // Krakensbane frame velocity in flight, zero elsewhere
        public Vector3d KrakensbaneVelocity { get; private set; }

        public void BeginFrame() {
            // A shift arriving after BeginFrame in the same frame is counted in the next frame.
            ShiftsThisFrame = _pendingShifts;
            _pendingShifts = 0;
            // Krakensbane is queried only in flight with FlightGlobals ready.
            KrakensbaneVelocity = HighLogic.LoadedSceneIsFlight && FlightGlobals.ready
                ? Krakensbane.GetFrameVelocity()
                : Vector3d.zero;
        }

        public void Dispose() {
            // GameEvents keeps the handler until it is removed here.
            GameEvents.onFloatingOriginShift.Remove(OnFloatingOriginShift);
        }

        private void OnFloatingOriginShift(Vector3d arg0, Vector3d arg1) {
            _pendingShifts++;
            ShiftsTotal++;
            LastShiftArg0 = arg0;
            LastShiftArg1 = arg1;
            var handler = OriginShifted;
            if (handler != null) handler(arg0, arg1);
        }
    }
}
