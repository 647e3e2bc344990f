using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace BoomLagoon.Explosives;

/// <summary>
/// One leg of a bomber's flight, shared between host and clients. Seq orders
/// it, TStart/TArrive bound it in time, and Lap re-projects the leg onto a
/// new circle (0 = the destination's own period).
/// </summary>
internal sealed class BomberFlightPlan
{
    /// <summary>
    /// A comma is safe because every number is written with the invariant culture, which never uses
    /// a comma decimal separator.
    /// </summary>
    const char Separator = ',';
    /// <summary>
    /// Seq, TStart, TArrive and Home, then eleven floats; Serialize and Parse must keep this count
    /// and order in step.
    /// </summary>
    const int FieldCount = 15;

    /// <summary>The leg a fresh network bomber boots with.</summary>
    public static readonly BomberFlightPlan Baked = new() { Home = true };

    public int Seq;
    public double TStart;
    public double TArrive;

    /// <summary>Home destinations resolve from their own circle, so every
    /// instance agrees on them.</summary>
    public bool Home;
    public float TargetX, TargetZ;

    public float StartX, StartZ;
    public float StartDirX, StartDirZ;

    public float FromLapSeconds;
    public float ToLapSeconds;
    public float Lap;
    public float Period;

    public bool Done;

    /// <summary>
    /// Seq 0 marks the boot leg; AsDone and every later leg count up from there.
    /// </summary>
    public bool IsBaked => Seq == 0;

    public Vector2 Target => new(TargetX, TargetZ);
    public Vector2 StartPos => new(StartX, StartZ);
    public Vector2 StartDir => new(StartDirX, StartDirZ);

    /// <summary>Circle this leg arrives onto. Seq 0 resolves from the bomber's
    /// own object, so it has no circle field.</summary>
    public BomberCircle Destination => IsBaked
        ? BomberCircle.BakedHome
        : new BomberCircle(Home, Target, TArrive, Lap, Period);

    /// <summary>True while a home bomber is cruising its settled circle.</summary>
    public bool SettledHome(double now) =>
        IsBaked || Done || (Home && Lap <= 0f && now >= TArrive);

    public BomberFlightPlan AsDone()
    {
        // Shallow copy is enough because every field is a value type.
        var p = (BomberFlightPlan)MemberwiseClone();
        // The bumped Seq lets receivers order this leg after the one it finishes.
        p.Seq = Seq + 1;
        p.Done = true;
        return p;
    }

    public string Serialize()
    {
        var sb = new StringBuilder();
        sb.Append(Seq.ToString(CultureInfo.InvariantCulture)).Append(Separator);
        // "R" round-trips the doubles, so host and clients rebuild bit-identical times.
        sb.Append(TStart.ToString("R", CultureInfo.InvariantCulture)).Append(Separator);
        sb.Append(TArrive.ToString("R", CultureInfo.InvariantCulture)).Append(Separator);
        // Home is written as a bare 0 or 1, with no float formatting.
        sb.Append(Home ? '1' : '0');
        foreach (float f in new[]
        {
            TargetX, TargetZ, StartX, StartZ, StartDirX, StartDirZ,
            FromLapSeconds, ToLapSeconds, Lap, Period, Done ? 1f : 0f
        })
        {
            sb.Append(Separator).Append(f.ToString("R", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>Null on a wrong field count or unreadable number.</summary>
    public static BomberFlightPlan Parse(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;

        string[] parts = raw.Split(Separator);
        // Any extra or missing comma rejects the whole plan instead of shifting fields.
        if (parts.Length != FieldCount) return null;

        var p = new BomberFlightPlan();
        if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out p.Seq)) return null;
        if (!TryDouble(parts[1], out p.TStart)) return null;
        if (!TryDouble(parts[2], out p.TArrive)) return null;
        // Any text other than "1" reads as not home, without failing the parse.
        p.Home = parts[3] == "1";

        // Floats are parsed into locals first, so a failure partway through leaves no half-filled
        // plan behind.
        if (!Read(parts[4], out float targetX)) return null;
        if (!Read(parts[5], out float targetZ)) return null;
        if (!Read(parts[6], out float startX)) return null;
        if (!Read(parts[7], out float startZ)) return null;
        if (!Read(parts[8], out float dirX)) return null;
        if (!Read(parts[9], out float dirZ)) return null;
        if (!Read(parts[10], out float fromLap)) return null;
        if (!Read(parts[11], out float toLap)) return null;
        if (!Read(parts[12], out float lap)) return null;
        if (!Read(parts[13], out float period)) return null;
        if (!Read(parts[14], out float done)) return null;

        p.TargetX = targetX; p.TargetZ = targetZ;
        p.StartX = startX; p.StartZ = startZ;
        p.StartDirX = dirX; p.StartDirZ = dirZ;
        p.FromLapSeconds = fromLap; p.ToLapSeconds = toLap;
        p.Lap = lap; p.Period = period;
        p.Done = done != 0f;
        return p;
    }

    static bool TryDouble(string s, out double v) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    static bool Read(string s, out float v) =>
        float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
}

/// <summary>The state a circlish leg is flying toward. Home carries no target
/// because every instance resolves it from its own shared circle.</summary>
internal readonly struct BomberCircle
{
    /// <summary>
    /// Target, epoch, lap and period are left at zero because a home circle resolves from the
    /// bomber's own object.
    /// </summary>
    public static readonly BomberCircle BakedHome = new(true, Vector2.zero, 0.0, 0f, 0f);

    public readonly bool Home;
    public readonly Vector2 Target;
    public readonly double Epoch;
    public readonly float Lap;
    public readonly float Period;

    public BomberCircle(bool home, Vector2 target, double epoch, float lap, float period)
    {
        Home = home;
        Target = target;
        Epoch = epoch;
        Lap = lap;
        Period = period;
    }

    public bool Natural => Lap <= 0f;

    /// <summary>
    /// Home circles ignore Target, since every instance resolves it locally; floats are compared
    /// exactly, which holds because plans round-trip bit-exact.
    /// </summary>
    public bool SameAs(BomberCircle other) =>
        Home == other.Home && Epoch == other.Epoch && Lap == other.Lap &&
        Period == other.Period && (Home || Target == other.Target);
}
