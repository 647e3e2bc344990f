using UnityEngine;

namespace BoomLagoon.Explosives;

/// <summary>
/// A cubic Bézier flown at a fixed speed, precomputed into an arc-length
/// table. Handles go out along each tangent, 40% of the chord long and
/// never shorter than minHandle.
/// </summary>
internal sealed class FlightLeg
{
    const int Samples = 128;
    /// <summary>
    /// Example: a 100-unit chord gives 40-unit handles, unless minHandle is larger.
    /// </summary>
    const float HandleFraction = 0.4f;

    public float Length { get; }

    readonly Vector2 _p0, _p1, _p2, _p3;
    /// <summary>
    /// Entry i holds the cumulative length at parameter i/128; entry 0 stays 0.
    /// </summary>
    readonly float[] _arc = new float[Samples + 1];

    public FlightLeg(Vector2 from, Vector2 fromDir, Vector2 to, Vector2 toDir, float minHandle)
    {
        // The minimum handle keeps short legs from turning too sharply at their ends.
        float handle = Mathf.Max(Vector2.Distance(from, to) * HandleFraction, minHandle);
        _p0 = from;
        _p1 = from + SafeNormal(fromDir, to - from) * handle;
        // A zero-length tangent falls back to the chord direction, so the curve still leaves and
        // arrives pointing toward the other end.
        _p2 = to - SafeNormal(toDir, to - from) * handle;
        _p3 = to;

        Vector2 prev = _p0;
        for (int i = 1; i <= Samples; i++)
        {
            Vector2 cur = Point(i / (float)Samples);
            _arc[i] = _arc[i - 1] + Vector2.Distance(prev, cur);
            prev = cur;
        }

        Length = _arc[Samples];
    }

    /// <summary>Flight time of this leg when the speed changes linearly
    /// between the two endpoint speeds.</summary>
    public double Duration(double fromSpeed, double toSpeed)
    {
        // Average speed is the mean of the two end speeds: for example 100 units at speeds 10 and
        // 30 take 2·100/40 = 5 s. The sum is floored at 1 so zero speeds cannot divide by zero.
        return 2.0 * Length / System.Math.Max(1.0, fromSpeed + toSpeed);
    }

    /// <summary>Arc-length fraction covered after tau of the leg (0 = leaving
    /// at fromLap, 1 = due at toLap), with the speed changing linearly from
    /// 1/fromLap to 1/toLap. speedScale receives the instantaneous speed as a
    /// multiple of the leg's average speed.</summary>
    public static float DistanceFraction(float tau, float fromLap, float toLap, out float speedScale)
    {
        tau = Mathf.Clamp01(tau);
        // Lap times are floored at 1 ms so a zero lap gives no infinite speed.
        float inv = 1f / Mathf.Max(0.001f, fromLap);
        float outv = 1f / Mathf.Max(0.001f, toLap);
        float invSum = inv + outv;
        speedScale = (inv + (outv - inv) * tau) / (0.5f * invSum);
        // Integral of the linear speed, normalised so tau=1 gives 1. Example with inv=1, outv=3,
        // tau=0.5: (1+0.5)/4 = 0.375.
        return (2f * inv * tau + (outv - inv) * tau * tau) / invSum;
    }

    /// <summary>
    /// Position and unit tangent at an arc-length fraction, plus the
    /// curvature vector projected perpendicular to the tangent.
    /// </summary>
    public void Sample(float u, out Vector2 pos, out Vector2 dir, out Vector2 curvature)
    {
        float t = ParamAtDistance(Mathf.Clamp01(u) * Length);
        pos = Point(t);
        Vector2 d1 = FirstDerivative(t);
        Vector2 d2 = SecondDerivative(t);
        float speed = d1.magnitude;

        // Near-zero derivative, for example at a cusp, has no usable tangent, so the chord
        // direction is used and curvature is zeroed.
        if (speed < 1e-4f)
        {
            dir = SafeNormal(_p3 - _p0, Vector2.right);
            curvature = Vector2.zero;
            return;
        }

        dir = d1 / speed;
        Vector2 along = dir * Vector2.Dot(d2, dir);
        // Only the sideways part of the second derivative is kept, divided by speed squared, which
        // gives curvature independent of the parameterisation.
        curvature = (d2 - along) / (speed * speed);
    }

    float ParamAtDistance(float s)
    {
        if (s <= 0f) return 0f;
        if (s >= Length) return 1f;

        int lo = 0, hi = Samples;
        // Binary search for the bracket where _arc[lo] < s <= _arc[hi], then linear interpolation
        // inside it.
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (_arc[mid] < s) lo = mid; else hi = mid;
        }

        float span = _arc[hi] - _arc[lo];
        // A zero-length span, from coincident samples, takes its lower end to avoid dividing by
        // zero.
        float frac = span > 1e-6f ? (s - _arc[lo]) / span : 0f;
        return (lo + frac) / Samples;
    }

    Vector2 Point(float t)
    {
        float u = 1f - t;
        return u * u * u * _p0 + 3f * u * u * t * _p1 + 3f * u * t * t * _p2 + t * t * t * _p3;
    }

    Vector2 FirstDerivative(float t)
    {
        float u = 1f - t;
        return 3f * u * u * (_p1 - _p0) + 6f * u * t * (_p2 - _p1) + 3f * t * t * (_p3 - _p2);
    }

    Vector2 SecondDerivative(float t) =>
        6f * (1f - t) * (_p2 - 2f * _p1 + _p0) + 6f * t * (_p3 - 2f * _p2 + _p1);

    static Vector2 SafeNormal(Vector2 v, Vector2 fallback) =>
        v.sqrMagnitude > 1e-8f ? v.normalized :
        fallback.sqrMagnitude > 1e-8f ? fallback.normalized : Vector2.right;
}
