// Stand-in for the Godot engine: the math types that src/ uses, in Godot's conventions
// (Euler angles in YXZ order, Basis columns X, Y, Z), handed on to System.Numerics where it fits.
using System;
using N = System.Numerics;

namespace Godot;

public record struct Vector2(float X, float Y)
{
    public static readonly Vector2 Zero = new(0, 0), One = new(1, 1);
    public float Length() => MathF.Sqrt(X * X + Y * Y);
    public Vector2 Normalized() => Length() == 0 ? Zero : this / Length();
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
    public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
}

public record struct Vector3(float X, float Y, float Z)
{
    public static readonly Vector3 Zero = new(0, 0, 0), Up = new(0, 1, 0);
    public float Dot(Vector3 b) => X * b.X + Y * b.Y + Z * b.Z;
    public Vector3 Cross(Vector3 b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
    public float LengthSquared() => Dot(this);
    public float Length() => MathF.Sqrt(LengthSquared());
    public Vector3 Normalized() => Length() == 0 ? Zero : this / Length();
    public Vector3 Project(Vector3 onNormal) => onNormal * (Dot(onNormal) / onNormal.LengthSquared());
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3 operator -(Vector3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3 operator *(Vector3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3 operator *(float s, Vector3 a) => a * s;
    public static Vector3 operator /(Vector3 a, float s) => new(a.X / s, a.Y / s, a.Z / s);
    /// <summary>
    /// Prints at most two decimals, while Godot's Vector3 prints the full float values; State
    /// relies on this shorter form.
    /// </summary>
    public override string ToString() => $"({X:0.##}, {Y:0.##}, {Z:0.##})";
}

public record struct Quaternion(float X, float Y, float Z, float W)
{
    public static readonly Quaternion Identity = new(0, 0, 0, 1);
    N.Quaternion Numerics => new(X, Y, Z, W);
    static Quaternion From(N.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
    public static Quaternion FromEuler(Vector3 euler) => From(N.Quaternion.CreateFromYawPitchRoll(euler.Y, euler.X, euler.Z));
    public static Quaternion FromAxisAngle(Vector3 axis, float angle) => From(N.Quaternion.CreateFromAxisAngle(new(axis.X, axis.Y, axis.Z), angle));
    public Quaternion Normalized() => From(N.Quaternion.Normalize(Numerics));
    public Quaternion Inverse() => From(N.Quaternion.Inverse(Numerics));
    public Quaternion Slerp(Quaternion to, float weight) => From(N.Quaternion.Slerp(Numerics, to.Numerics, weight));
    public Vector3 GetEuler()
    {
        var basis = new Basis(this);
        return new(MathF.Asin(-Math.Clamp(basis.Z.Y, -1, 1)), MathF.Atan2(basis.Z.X, basis.Z.Z), MathF.Atan2(basis.X.Y, basis.Y.Y));
    }
    public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.Numerics * b.Numerics);
    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var r = N.Vector3.Transform(new(v.X, v.Y, v.Z), q.Numerics);
        return new(r.X, r.Y, r.Z);
    }
}

public record struct Basis(Vector3 X, Vector3 Y, Vector3 Z)
{
    public Basis(Quaternion q) : this(q * new Vector3(1, 0, 0), q * Vector3.Up, q * new Vector3(0, 0, 1)) { }
    public Vector3 Column0 => X;
    public Vector3 Column2 => Z;
}

public record struct Transform3D(Basis Basis, Vector3 Origin)
{
    public static readonly Transform3D Identity = new(new Basis(Quaternion.Identity), Vector3.Zero);
}

public record struct Plane(Vector3 Normal)
{
    public Vector3 Project(Vector3 point) => point - Normal * Normal.Dot(point);
}

public record struct Rect2(Vector2 Position, Vector2 Size);

public static class Mathf
{
    public static float Max(float a, float b) => Math.Max(a, b);
    /// <summary>
    /// Math.Clamp throws ArgumentException when min is greater than max, while Godot's Mathf.Clamp
    /// returns a value without throwing.
    /// </summary>
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    public static float DegToRad(float deg) => deg * MathF.PI / 180;
    public static float RadToDeg(float rad) => rad * 180 / MathF.PI;
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float MoveToward(float from, float to, float delta) => Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;

    // The shortest signed turn from one angle to another.
    public static float AngleDifference(float from, float to)
    {
        var difference = (to - from) % (2 * MathF.PI);
        return 2 * difference % (2 * MathF.PI) - difference;
    }
}
