// Stand-in for the Unity engine's value types, maths and clock, as the mod uses them.
using System;
using System.Globalization;

namespace UnityEngine;

public struct Vector2
{
    public float x;
    public float y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }

    public static Vector2 zero => new Vector2(0f, 0f);

    public static Vector2 one => new Vector2(1f, 1f);
}

public struct Vector3
{
    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 zero => new Vector3(0f, 0f, 0f);

    public static Vector3 one => new Vector3(1f, 1f, 1f);

    public static Vector3 up => new Vector3(0f, 1f, 0f);

    public float sqrMagnitude => x * x + y * y + z * z;

    /// <summary>
    /// A zero vector gives NaN components here; Unity's normalized returns the zero vector for very
    /// short vectors.
    /// </summary>
    public Vector3 normalized => this * (1f / MathF.Sqrt(sqrMagnitude));

    public static Vector3 operator +(Vector3 left, Vector3 right)
    {
        return new Vector3(left.x + right.x, left.y + right.y, left.z + right.z);
    }

    public static Vector3 operator -(Vector3 left, Vector3 right)
    {
        return new Vector3(left.x - right.x, left.y - right.y, left.z - right.z);
    }

    public static Vector3 operator *(Vector3 vector, float factor)
    {
        return new Vector3(vector.x * factor, vector.y * factor, vector.z * factor);
    }

    public override string ToString()
    {
        return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }
}

public struct Quaternion
{
    public float x;
    public float y;
    public float z;
    public float w;

    // Builds the rotation whose forward (z) axis points along forward, with its y axis as close to
    // up as that allows, from the rotation matrix with columns right, up and forward.
    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        // A zero forward gives NaN here; Unity logs that the look rotation viewing vector is zero
        // and returns the identity.
        Vector3 f = forward.normalized;
        Vector3 r = Cross(upwards, f).normalized;
        Vector3 u = Cross(f, r);
        float trace = r.x + u.y + f.z;
        if (trace > 0f)
        {
            float s = MathF.Sqrt(trace + 1f) * 2f;
            return new Quaternion { w = 0.25f * s, x = (u.z - f.y) / s, y = (f.x - r.z) / s, z = (r.y - u.x) / s };
        }
        else if (r.x > u.y && r.x > f.z)
        {
            float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
            return new Quaternion { w = (u.z - f.y) / s, x = 0.25f * s, y = (u.x + r.y) / s, z = (f.x + r.z) / s };
        }
        else if (u.y > f.z)
        {
            float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
            return new Quaternion { w = (f.x - r.z) / s, x = (u.x + r.y) / s, y = 0.25f * s, z = (f.y + u.z) / s };
        }
        else
        {
            float s = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion { w = (r.y - u.x) / s, x = (f.x + r.z) / s, y = (f.y + u.z) / s, z = 0.25f * s };
        }
    }

    private static Vector3 Cross(Vector3 a, Vector3 b)
    {
        return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }
}

public struct Bounds
{
    public Bounds(Vector3 center, Vector3 size)
    {
        this.center = center;
        this.size = size;
    }

    public Vector3 center { get; private set; }

    public Vector3 size { get; private set; }

    public Vector3 min => center - size * 0.5f;

    public Vector3 max => center + size * 0.5f;

    public void Encapsulate(Bounds other)
    {
        Vector3 low = new Vector3(MathF.Min(min.x, other.min.x), MathF.Min(min.y, other.min.y), MathF.Min(min.z, other.min.z));
        Vector3 high = new Vector3(MathF.Max(max.x, other.max.x), MathF.Max(max.y, other.max.y), MathF.Max(max.z, other.max.z));
        center = (low + high) * 0.5f;
        size = high - low;
    }
}

public struct Color
{
    public float r;
    public float g;
    public float b;
    public float a;

    public Color(float r, float g, float b) : this(r, g, b, 1f)
    {
    }

    public Color(float r, float g, float b, float a)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    public static Color green => new Color(0f, 1f, 0f);

    public override string ToString()
    {
        return string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }
}

public static class Mathf
{
    public static float Clamp01(float value)
    {
        return Clamp(value, 0f, 1f);
    }

    public static float Clamp(float value, float min, float max)
    {
        return value < min ? min : value > max ? max : value;
    }

    public static float Abs(float value)
    {
        return Math.Abs(value);
    }

    public static float Max(float a, float b)
    {
        return Math.Max(a, b);
    }
}

/// <summary>
/// Unlike Unity, where unscaledTime is read-only, it has a public setter here and starts at zero.
/// </summary>
public static class Time
{
    // Advanced by the host, once a frame.
    public static float unscaledTime { get; set; }
}
