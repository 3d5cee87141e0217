/*
 * Holds an immutable named colour look of peak temperature, colour saturation and brightness; the
 * constructor stores every argument exactly as given, with no range checks and no null check on
 * the name.
 */
using KSPVE.Pure.Config;
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Space
{
    // A named colour look: peak temperature, colour saturation and brightness.
    public readonly struct ColorPreset
    {
        public readonly string Name;
        public readonly double PeakTemperature;
        public readonly double ColorSaturation;
        public readonly double Brightness;

        public ColorPreset(string name, double peakTemperature, double colorSaturation, double brightness)
        {
            Name = name;
            PeakTemperature = peakTemperature;
            ColorSaturation = colorSaturation;
            Brightness = brightness;
        }
    }
}
