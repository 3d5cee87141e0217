/*
 * Wraps Unity IMGUI layout calls into labelled controls that take the current value and return the
 * edited one, so callers call them again on every GUI pass. Slider pairs a horizontal slider with
 * a text field, and the static Typed dictionary, keyed by control name, keeps the user's raw text
 * between passes. Choice maps a selection-grid index back to a value or enum member.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace KSPVE.UI
{
    /// <summary>Shared IMGUI building blocks.</summary>
    internal static class Gui
    {
        // Sliders fill from their internally rounded value, so text fields keep
        // what the user typed until its rounded value changes, or focus leaves.
        private static readonly Dictionary<string, string> Typed = new Dictionary<string, string>();

        public static void Header(string text)
        {
            GUILayout.Space(8f);
            GUILayout.Label("<b>" + text + "</b>");
        }

        public static bool Toggle(string label, bool value)
        {
            return GUILayout.Toggle(value, " " + label);
        }

        public static double Slider(string label, double value, double min, double max, string format = "0.00")
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(230f));
            // Clamping only positions the slider: with max 10 a value of 12 draws at 10, yet 12 is
            // returned unless the user moves it.
            float current = (float)Math.Max(min, Math.Min(max, value));
            float slider = GUILayout.HorizontalSlider(current, (float)min, (float)max, GUILayout.Width(160f));
            string name = "KSPVE value " + label;
            if (slider != current)
            {
                // A moved slider wins, and dropping the kept text makes the field show the new
                // rounded value.
                value = Math.Round(slider, 3);
                Typed.Remove(name);
            }

            bool focused = GUI.GetNameOfFocusedControl() == name;
            string fallback = value.ToString(format, CultureInfo.InvariantCulture);
            // Kept text is shown only while focused, so partial input such as "1." isn't
            // reformatted to "1.00" mid-typing.
            string shown = focused && Typed.TryGetValue(name, out string typed) ? typed : fallback;
            GUI.SetNextControlName(name);
            string entry = GUILayout.TextField(shown, GUILayout.Width(80f));
            if (entry != shown)
            {
                Typed[name] = entry;
                // Unparseable or non-finite input keeps the typed text but leaves the value
                // unchanged.
                if (double.TryParse(entry, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
                    && !double.IsNaN(parsed) && !double.IsInfinity(parsed))
                {
                    value = parsed;
                }
            }
            else if (!focused)
            {
                // Once focus leaves, the kept text is dropped and the formatted value returns.
                Typed.Remove(name);
            }

            GUILayout.EndHorizontal();
            return value;
        }

        public static int IntSlider(string label, int value, int min, int max) =>
            (int)Math.Round(Slider(label, value, min, max, "0"));

        public static int Choice(string label, int value, string[] names, int columns = 4)
        {
            if (!string.IsNullOrEmpty(label))
            {
                GUILayout.Label(label);
            }
            // The column count stays between 1 and the number of names, even with no names.
            return GUILayout.SelectionGrid(value, names, Math.Max(1, Math.Min(columns, names.Length)));
        }

        public static TEnum Choice<TEnum>(string label, TEnum value, int columns = 4) where TEnum : struct, Enum
        {
            string[] names = Enum.GetNames(typeof(TEnum));
            TEnum[] values = (TEnum[])Enum.GetValues(typeof(TEnum));
            int index = Choice(label, Array.IndexOf(values, value), names, columns);
            // A value matching no member gives index -1, so the original value is returned.
            return (index < 0 || index >= values.Length) ? value : values[index];
        }

        /// <summary>Small italic hint line shown beneath a control.</summary>
        public static void Note(string text)
        {
            GUILayout.Label("<i>" + text + "</i>");
        }
    }
}
