/*
 * Defines the kinds of settings key and turns a key's trimmed text into a value that can always be
 * used. Read, sealed in Setting<T>, calls the kind's Parse, which either accepts the text or sets
 * a fallback and names the problem; Read then wraps that problem with the quoted text and the
 * fallback as Show prints it. Numbers out of range are clamped through Limit, text that does not
 * parse falls back to Default, and no kind throws on bad text.
 */
using System;
using System.Globalization;
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Config
{
    /// <summary>
    /// A key of a settings node, as a schema holds it.
    /// </summary>
    public abstract class Setting
    {
        private protected Setting(string key)
        {
            Key = key;
        }

        public string Key { get; }

        /// <summary>
        /// The value the trimmed text gives. On a problem the value used instead is returned and
        /// the problem says so; otherwise the problem is null.
        /// </summary>
        internal abstract object Read(string text, out string problem);
    }

    public abstract class Setting<T> : Setting
    {
        private protected Setting(string key, T @default) : base(key)
        {
            Default = @default;
        }

        internal T Default { get; }

        internal sealed override object Read(string text, out string problem)
        {
            T value;
            problem = Parse(text, out value);
            if (problem != null)
                problem = "'" + text + "' " + problem + "; using " + Show(value);
            return value;
        }

        /// <summary>
        /// Null when the text gives a usable value; else the problem, with value set to the one to use.
        /// </summary>
        private protected abstract string Parse(string text, out T value);

        /// <summary>
        /// Uses the invariant culture so problem texts do not depend on the machine's locale; the
        /// double and colour kinds print round-trip digits instead.
        /// </summary>
        private protected virtual string Show(T value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps a number inside [min, max]; the problem when it had to move.
        /// </summary>
        private protected static string Limit<TN>(ref TN value, TN min, TN max) where TN : IComparable<TN>
        {
            // Both ends are inclusive: a value equal to min or max is kept and gives null.
            if (value.CompareTo(min) < 0)
            {
                value = min;
                return "is below the range";
            }
            if (value.CompareTo(max) > 0)
            {
                value = max;
                return "is above the range";
            }
            return null;
        }
    }

    public sealed class BoolSetting : Setting<bool>
    {
        public BoolSetting(string key, bool @default, string description) : base(key, @default) { }

        private protected override string Parse(string text, out bool value)
        {
            // bool.TryParse takes True or False in any letter case; anything else, such as 1 or
            // yes, falls back to Default.
            if (bool.TryParse(text, out value)) return null;
            value = Default;
            return "is not True or False";
        }
    }

    public sealed class IntSetting : Setting<int>
    {
        private readonly int _min, _max;

        public IntSetting(string key, int @default, int min, int max, string description) : base(key, @default)
        {
            _min = min;
            _max = max;
        }

        private protected override string Parse(string text, out int value)
        {
            // NumberStyles.Integer allows a sign and surrounding white space but no decimal point,
            // so '3.0' gives Default rather than 3; text beyond the int range also fails and gives
            // Default, not the nearest limit.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                return Limit(ref value, _min, _max);
            value = Default;
            return "is not a whole number";
        }
    }

    public sealed class DoubleSetting : Setting<double>
    {
        public DoubleSetting(string key, double @default, double min, double max, string description) : base(key, @default)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; }
        public double Max { get; }

        private protected override string Parse(string text, out double value)
        {
            // Text that parses to NaN or infinity, such as 'Infinity', falls back to Default
            // instead of being clamped; any finite value is clamped into [Min, Max].
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !double.IsNaN(value) && !double.IsInfinity(value))
                return Limit(ref value, Min, Max);
            value = Default;
            return "is not a number";
        }

        private protected override string Show(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }

    public sealed class StringSetting : Setting<string>
    {
        public StringSetting(string key, string @default, string description) : base(key, @default) { }

        private protected override string Parse(string text, out string value)
        {
            // Any text is kept unchanged, so this kind never reports a problem.
            value = text;
            return null;
        }
    }

    /// <summary>
    /// A linear colour as three non-negative numbers "r, g, b"; commas, spaces and tabs separate them.
    /// </summary>
    public sealed class ColorSetting : Setting<Double3>
    {
        public ColorSetting(string key, Double3 @default, string description) : base(key, @default) { }

        public static string Write(Double3 color)
        {
            // Prints 'R' digits separated by a comma and space, which Parse splits again, so a
            // non-negative colour written and read back is unchanged.
            return color.X.ToString("R", CultureInfo.InvariantCulture) + ", "
                + color.Y.ToString("R", CultureInfo.InvariantCulture) + ", "
                + color.Z.ToString("R", CultureInfo.InvariantCulture);
        }

        private protected override string Parse(string text, out Double3 value)
        {
            // Empty entries are dropped, so '1, 2, 3', '1 2 3' and '1,,2 3' all give the three
            // parts 1, 2 and 3.
            string[] parts = text.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var c = new double[3];
            // Exactly three parts are needed; the loop stops at the first bad one, and any
            // failure, including a negative or NaN part, returns Default whole rather than a
            // partial colour.
            bool ok = parts.Length == 3;
            for (int i = 0; ok && i < 3; i++)
                ok = double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out c[i])
                    && c[i] >= 0 && !double.IsInfinity(c[i]);
            value = ok ? new Double3(c[0], c[1], c[2]) : Default;
            return ok ? null : "is not three numbers r, g, b";
        }

        private protected override string Show(Double3 value)
        {
            return Write(value);
        }
    }

    /// <summary>
    /// An enum member by name, in any case.
    /// </summary>
    public sealed class EnumSetting<T> : Setting<T> where T : struct, Enum
    {
        public EnumSetting(string key, T @default, string description) : base(key, @default) { }

        private protected override string Parse(string text, out T value)
        {
            // Enum.TryParse also accepts numeric text, so IsDefined is needed: '7' is kept only
            // when some member has the value 7.
            if (Enum.TryParse(text, true, out value) && Enum.IsDefined(typeof(T), value)) return null;
            value = Default;
            return "is not one of " + string.Join(", ", Enum.GetNames(typeof(T)));
        }
    }
}
