// Stand-in for the game's API (Mafi): the small value types every part shares — Quantity,
// PartialQuantity, Duration, Percent, Px, ColorRgba. Written from the mod's callers; not the real API.
using System;
using System.Globalization;

namespace Mafi
{
    /// <summary>A whole number of product units (or heat units).</summary>
    public readonly struct Quantity : IEquatable<Quantity>
    {
        public static readonly Quantity Zero = new Quantity(0);

        public readonly int Value;

        public Quantity(int value)
        {
            Value = value;
        }

        public bool IsZero => Value == 0;
        public bool IsPositive => Value > 0;
        public PartialQuantity AsPartial => new PartialQuantity(Value);

        /// <summary>Value × percent, rounded half away from zero.</summary>
        public Quantity ScaledBy(Percent percent)
        {
            return new Quantity((int)Math.Round((double)Value * percent.RawValue / Percent.RAW_HUNDRED, MidpointRounding.AwayFromZero));
        }

        public static Quantity operator +(Quantity a, Quantity b) => new Quantity(a.Value + b.Value);
        public static Quantity operator -(Quantity a, Quantity b) => new Quantity(a.Value - b.Value);
        public static bool operator ==(Quantity a, Quantity b) => a.Value == b.Value;
        public static bool operator !=(Quantity a, Quantity b) => a.Value != b.Value;
        public static bool operator <(Quantity a, Quantity b) => a.Value < b.Value;
        public static bool operator >(Quantity a, Quantity b) => a.Value > b.Value;
        public static bool operator <=(Quantity a, Quantity b) => a.Value <= b.Value;
        public static bool operator >=(Quantity a, Quantity b) => a.Value >= b.Value;

        public bool Equals(Quantity other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Quantity q && q.Value == Value;
        public override int GetHashCode() => Value;
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A fractional quantity, e.g. a per-tick throughput.</summary>
    public readonly struct PartialQuantity : IEquatable<PartialQuantity>
    {
        public static readonly PartialQuantity Zero = new PartialQuantity(0.0);

        public readonly double Value;

        public PartialQuantity(double value)
        {
            Value = value;
        }

        public static PartialQuantity operator /(PartialQuantity q, int divisor) => new PartialQuantity(q.Value / divisor);
        public static bool operator ==(PartialQuantity a, PartialQuantity b) => a.Value == b.Value;
        public static bool operator !=(PartialQuantity a, PartialQuantity b) => a.Value != b.Value;

        public bool Equals(PartialQuantity other) => Value == other.Value;
        public override bool Equals(object obj) => obj is PartialQuantity q && q.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A span of simulation ticks; 10 ticks are one second, so 600 ticks are 60 s.</summary>
    public readonly struct Duration : IEquatable<Duration>
    {
        public static readonly Duration Zero = new Duration(0);

        public readonly int Ticks;

        public Duration(int ticks)
        {
            Ticks = ticks;
        }

        public double Seconds => (double)Ticks / Core.Simulation.SimulationConstants.TICKS_PER_SECOND;

        public static bool operator ==(Duration a, Duration b) => a.Ticks == b.Ticks;
        public static bool operator !=(Duration a, Duration b) => a.Ticks != b.Ticks;

        public bool Equals(Duration other) => Ticks == other.Ticks;
        public override bool Equals(object obj) => obj is Duration d && d.Ticks == Ticks;
        public override int GetHashCode() => Ticks;
        public override string ToString() => Seconds.ToString(CultureInfo.InvariantCulture) + " s";
    }

    /// <summary>
    /// A percentage kept to a hundredth of a percent (RawValue 10000 is 100%).
    /// </summary>
    public readonly struct Percent : IEquatable<Percent>
    {
        public const int RAW_HUNDRED = 10000;
        private const int RAW_PER_PERCENT = RAW_HUNDRED / 100;

        public static readonly Percent Zero = new Percent(0);
        public static readonly Percent Eighty = FromPercentVal(80);
        public static readonly Percent Ninety = FromPercentVal(90);
        public static readonly Percent Hundred = FromPercentVal(100);

        public readonly int RawValue;

        private Percent(int rawValue)
        {
            RawValue = rawValue;
        }

        public static Percent FromPercentVal(int percent) => new Percent(percent * RAW_PER_PERCENT);

        public static Percent FromPercentVal(float percent) => new Percent((int)Math.Round(percent * RAW_PER_PERCENT, MidpointRounding.AwayFromZero));

        public int ToIntPercentRounded() => (int)Math.Round((double)RawValue / RAW_PER_PERCENT, MidpointRounding.AwayFromZero);

        public static bool operator ==(Percent a, Percent b) => a.RawValue == b.RawValue;
        public static bool operator !=(Percent a, Percent b) => a.RawValue != b.RawValue;

        public bool Equals(Percent other) => RawValue == other.RawValue;
        public override bool Equals(object obj) => obj is Percent p && p.RawValue == RawValue;
        public override int GetHashCode() => RawValue;
        public override string ToString() => ((double)RawValue / RAW_PER_PERCENT).ToString(CultureInfo.InvariantCulture) + "%";
    }

    public static class PercentExtensions
    {
        /// <summary>25.Percent() is 25%.</summary>
        public static Mafi.Percent Percent(this int percent) => Mafi.Percent.FromPercentVal(percent);

        /// <summary>12.5f.Percent() is 12.5%.</summary>
        public static Mafi.Percent Percent(this float percent) => Mafi.Percent.FromPercentVal(percent);
    }

    /// <summary>A UI length in pixels, or Auto.</summary>
    public readonly struct Px : IEquatable<Px>
    {
        public static readonly Px Auto = new Px(0f, true);

        public readonly float Value;
        public readonly bool IsAuto;

        public Px(float value)
        {
            Value = value;
            IsAuto = false;
        }

        private Px(float value, bool isAuto)
        {
            Value = value;
            IsAuto = isAuto;
        }

        public bool Equals(Px other) => Value == other.Value && IsAuto == other.IsAuto;
        public override bool Equals(object obj) => obj is Px p && Equals(p);
        public override int GetHashCode() => IsAuto ? -1 : Value.GetHashCode();
        public override string ToString() => IsAuto ? "auto" : Value.ToString(CultureInfo.InvariantCulture) + "px";
    }

    public static class PxExtensions
    {
        public static Px pt(this int value) => new Px(value);
    }

    /// <summary>An 8-bit-per-channel colour.</summary>
    public readonly struct ColorRgba : IEquatable<ColorRgba>
    {
        public readonly int R;
        public readonly int G;
        public readonly int B;
        public readonly int A;

        public ColorRgba(int r, int g, int b, int a = 255)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public bool Equals(ColorRgba other) => R == other.R && G == other.G && B == other.B && A == other.A;
        public override bool Equals(object obj) => obj is ColorRgba c && Equals(c);
        public override int GetHashCode() => (R << 24) ^ (G << 16) ^ (B << 8) ^ A;
        public override string ToString() => "#" + R.ToString("X2") + G.ToString("X2") + B.ToString("X2") + A.ToString("X2");
    }
}
