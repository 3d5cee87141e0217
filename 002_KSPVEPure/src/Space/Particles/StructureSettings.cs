using System;
using System.Collections.Generic;
using KSPVE.Pure.Numerics;

namespace KSPVE.Pure.Space.Particles
{
    /// <summary>
    /// 構造カタログが参照する設定項目。
    /// 設定は「構造 × 項目 × 値」の 3 次元表で、行(構造)は <see cref="StructureKind"/>・
    /// 列(項目)はここ・値は <see cref="StructureConfig"/>。
    /// </summary>
    public sealed class StructureParam
    {
        /// <summary>設定ファイルの項目名。</summary>
        public readonly string Key;
        public readonly string Label;
        public readonly string Hint;
        /// <summary>設定ウィンドウでの区切り。</summary>
        public readonly string Section;
        public readonly double Default;
        public readonly double Min;
        public readonly double Max;
        /// <summary>どの構造が参照するか <see cref="StructureKind"/> のビットボード。</summary>
        public readonly int Kinds;
        /// <summary>値を対数目盛りで編集するか(半径・周期のように桁が開くもの)。</summary>
        public readonly bool Log;
        /// <summary>0 / 1 のスイッチとして編集するか。</summary>
        public readonly bool Toggle;

        /// <summary>
        /// The argument order differs from the field order: the default comes before min and max,
        /// and the hint comes after kinds.
        /// </summary>
        public StructureParam(string section, string key, string label, double def,
                              double min, double max, int kinds, string hint,
                              bool log = false, bool toggle = false)
        {
            Section = section; Key = key; Label = label;
            Default = def; Min = min; Max = max; Kinds = kinds; Hint = hint;
            Log = log; Toggle = toggle;
        }

        /// <summary>
        /// Each StructureKind value owns one bit, so Kinds = 0b101 selects kinds 0 and 2. C# masks
        /// an int shift count to its low five bits, so kind 33 would test the same bit as kind 1.
        /// </summary>
        public bool UsedBy(StructureKind kind)
            => (Kinds & (1 << (int)kind)) != 0;
    }

    /// <summary>構造が参照する色。</summary>
    public sealed class StructureColor
    {
        public readonly string Key;
        public readonly string Label;
        public readonly string Hint;
        public readonly Double3 Default;
        public readonly int Kinds;

        public StructureColor(string key, string label, Double3 def, int kinds, string hint)
        {
            Key = key; Label = label; Default = def; Kinds = kinds; Hint = hint;
        }

        public bool UsedBy(StructureKind kind)
            => (Kinds & (1 << (int)kind)) != 0;
    }

    /// <summary>
    /// 1 構造の設定。<see cref="Numbers"/> と <see cref="Colors"/> は
    /// <see cref="StructureSettings"/> のカタログに定義したキーを持つ。欠けているキーは
    /// カタログの既定値で読む。
    /// </summary>
    public sealed class StructureConfig
    {
        /// <summary>対象の天体名。</summary>
        public string Body = string.Empty;
        public StructureKind Kind;
        /// <summary>名前カタログでの添字。</summary>
        public int Slot;
        public bool Enabled = true;
        public string LightSource = string.Empty;
        public readonly Dictionary<string, double> Numbers = new Dictionary<string, double>();
        public readonly Dictionary<string, Double3> Colors = new Dictionary<string, Double3>();

        public double N(string key)
            => Numbers.TryGetValue(key, out var v) ? v : StructureSettings.Param(key).Default;

        public Double3 C(string key)
            => Colors.TryGetValue(key, out var v) ? v : StructureSettings.Color(key).Default;

        /// <summary>
        /// Stores the value without range checks; call Clamp afterwards to bring it into range.
        /// </summary>
        public void Set(string key, double value) => Numbers[key] = value;
        public void Set(string key, Double3 value) => Colors[key] = value;

        public StructureConfig Clone()
        {
            var copy = new StructureConfig
            {
                Body = Body, Kind = Kind, Enabled = Enabled, Slot = Slot,
                LightSource = LightSource,
            };
            // The copy gets its own dictionaries, so adding or removing keys on it leaves this
            // instance unchanged.
            foreach (var kv in Numbers) copy.Numbers[kv.Key] = kv.Value;
            foreach (var kv in Colors) copy.Colors[kv.Key] = kv.Value;
            return copy;
        }

        /// <summary>値を <see cref="StructureSettings.Params"/> の範囲に収める。</summary>
        public void Clamp()
        {
            // Only keys already stored are clamped; missing keys keep reading the catalog default,
            // and stored keys outside the catalog are left alone. Max runs before Min, so with Min
            // 2 and Max 8, 10 gives 8 and -1 gives 2.
            foreach (var p in StructureSettings.Params)
                if (Numbers.TryGetValue(p.Key, out var v))
                    Numbers[p.Key] = Math.Min(Math.Max(v, p.Min), p.Max);
        }
    }
}
