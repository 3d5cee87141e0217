/*
 * Four quality presets, ordered from Low up to Ultra.
 */
namespace KSPVE.Pure.Pipeline
{
    public enum QualityPreset { Low, Medium, High, Ultra }
}
