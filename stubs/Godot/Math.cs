// Stand-in for the Godot 4 C# API math value types: Vector2, Vector2I, Rect2, Rect2I, Color, Colors,
// Transform2D and Mathf — only the members the game calls, plus the operators and equality they need.
using System;
using System.Globalization;

namespace Godot
{
	/// <summary>
	/// Arithmetic follows Godot's formulas, including a zero-length vector normalizing to zero and
	/// IsEqualApprox's relative tolerance with a floor of 1e-6; Transform2D.AffineInverse differs
	/// in its zero-determinant case.
	/// </summary>
	public struct Vector2 : IEquatable<Vector2>
	{
		public float X;
		public float Y;

		public Vector2(float x, float y) { X = x; Y = y; }

		public static Vector2 Zero => new Vector2(0, 0);
		public static Vector2 One => new Vector2(1, 1);

		public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
		public readonly float LengthSquared() => X * X + Y * Y;

		public readonly Vector2 Normalized()
		{
			float len = Length();
			return len == 0 ? Zero : new Vector2(X / len, Y / len);
		}

		public readonly Vector2 Lerp(Vector2 to, float weight) =>
			new Vector2(X + (to.X - X) * weight, Y + (to.Y - Y) * weight);

		public readonly Vector2 Round() => new Vector2(MathF.Round(X), MathF.Round(Y));

		public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
		public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
		public static Vector2 operator -(Vector2 v) => new Vector2(-v.X, -v.Y);
		public static Vector2 operator *(Vector2 a, Vector2 b) => new Vector2(a.X * b.X, a.Y * b.Y);
		public static Vector2 operator *(Vector2 v, float s) => new Vector2(v.X * s, v.Y * s);
		public static Vector2 operator /(Vector2 v, float s) => new Vector2(v.X / s, v.Y / s);
		public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
		public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

		public readonly bool Equals(Vector2 other) => this == other;
		public override readonly bool Equals(object obj) => obj is Vector2 v && this == v;
		public override readonly int GetHashCode() => HashCode.Combine(X, Y);
		public override readonly string ToString() =>
			string.Format(CultureInfo.InvariantCulture, "({0}, {1})", X, Y);
	}

	public struct Vector2I : IEquatable<Vector2I>
	{
		public int X;
		public int Y;

		public Vector2I(int x, int y) { X = x; Y = y; }

		public static Vector2I Zero => new Vector2I(0, 0);
		public static Vector2I Down => new Vector2I(0, 1);

		public static Vector2I operator +(Vector2I a, Vector2I b) => new Vector2I(a.X + b.X, a.Y + b.Y);
		public static Vector2I operator -(Vector2I a, Vector2I b) => new Vector2I(a.X - b.X, a.Y - b.Y);
		public static Vector2I operator /(Vector2I v, int d) => new Vector2I(v.X / d, v.Y / d);
		public static bool operator ==(Vector2I a, Vector2I b) => a.X == b.X && a.Y == b.Y;
		public static bool operator !=(Vector2I a, Vector2I b) => !(a == b);
		public static implicit operator Vector2(Vector2I v) => new Vector2(v.X, v.Y);

		public readonly bool Equals(Vector2I other) => this == other;
		public override readonly bool Equals(object obj) => obj is Vector2I v && this == v;
		public override readonly int GetHashCode() => HashCode.Combine(X, Y);
		public override readonly string ToString() => FormattableString.Invariant($"({X}, {Y})");
	}

	public struct Rect2
	{
		public Vector2 Position { get; set; }
		public Vector2 Size { get; set; }
		public Vector2 End
		{
			readonly get => Position + Size;
			set => Size = value - Position;
		}

		public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
		public Rect2(float x, float y, float width, float height)
		{
			Position = new Vector2(x, y);
			Size = new Vector2(width, height);
		}
	}

	public struct Rect2I
	{
		public Vector2I Position { get; set; }
		public Vector2I Size { get; set; }
		public Vector2I End
		{
			readonly get => Position + Size;
			set => Size = value - Position;
		}

		public Rect2I(Vector2I position, Vector2I size) { Position = position; Size = size; }
		public Rect2I(int x, int y, int width, int height)
		{
			Position = new Vector2I(x, y);
			Size = new Vector2I(width, height);
		}

		public readonly Vector2I GetCenter() => Position + Size / 2;

		public static implicit operator Rect2(Rect2I r) => new Rect2(r.Position, r.Size);
	}

	public struct Color : IEquatable<Color>
	{
		public float R;
		public float G;
		public float B;
		public float A;

		public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }

		public readonly Color Lerp(Color to, float weight) => new Color(
			R + (to.R - R) * weight,
			G + (to.G - G) * weight,
			B + (to.B - B) * weight,
			A + (to.A - A) * weight);

		public readonly Color Darkened(float amount) =>
			new Color(R * (1f - amount), G * (1f - amount), B * (1f - amount), A);

		public readonly Color Lightened(float amount) =>
			new Color(R + (1f - R) * amount, G + (1f - G) * amount, B + (1f - B) * amount, A);

		public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
	}

	public static class Colors
	{
		public static Color White => new Color(1, 1, 1, 1);
		public static Color Red => new Color(1, 0, 0, 1);
		public static Color Green => new Color(0, 1, 0, 1);
		public static Color Blue => new Color(0, 0, 1, 1);
	}

	// Affine 2D transform: columns X and Y (basis) and Origin (translation).
	public struct Transform2D
	{
		public Vector2 X;
		public Vector2 Y;
		public Vector2 Origin;

		public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos)
		{
			X = xAxis;
			Y = yAxis;
			Origin = originPos;
		}

		public static Transform2D Identity => new Transform2D(new Vector2(1, 0), new Vector2(0, 1), Vector2.Zero);

		/// <summary>
		/// A zero determinant is not checked, so the result holds infinities or NaN; Godot's C#
		/// AffineInverse throws InvalidOperationException instead.
		/// </summary>
		public readonly Transform2D AffineInverse()
		{
			float det = X.X * Y.Y - X.Y * Y.X;
			var ix = new Vector2(Y.Y / det, -X.Y / det);
			var iy = new Vector2(-Y.X / det, X.X / det);
			var inv = new Transform2D(ix, iy, Vector2.Zero);
			inv.Origin = -inv.BasisXform(Origin);
			return inv;
		}

		private readonly Vector2 BasisXform(Vector2 v) => X * v.X + Y * v.Y;

		public static Vector2 operator *(Transform2D t, Vector2 v) => t.BasisXform(v) + t.Origin;
	}

	public static class Mathf
	{
		public const float Pi = MathF.PI;
		public const float Tau = MathF.PI * 2f;
		private const float Epsilon = 1e-06f;

		public static float Abs(float s) => MathF.Abs(s);
		public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
		public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
		public static float Cos(float s) => MathF.Cos(s);
		public static float Sin(float s) => MathF.Sin(s);
		public static float Sqrt(float s) => MathF.Sqrt(s);
		public static float Pow(float x, float y) => MathF.Pow(x, y);
		public static float Max(float a, float b) => a > b ? a : b;
		public static int Max(int a, int b) => a > b ? a : b;
		public static float Min(float a, float b) => a < b ? a : b;
		public static int Min(int a, int b) => a < b ? a : b;
		public static float Round(float s) => MathF.Round(s);
		public static int RoundToInt(float s) => (int)MathF.Round(s);
		public static int FloorToInt(float s) => (int)MathF.Floor(s);
		public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
		public static int Sign(int s) => s == 0 ? 0 : s < 0 ? -1 : 1;

		// 20 * log10(linear): decibels of a linear amplitude.
		public static float LinearToDb(float linear) => 20f * MathF.Log10(linear);

		public static bool IsEqualApprox(float a, float b)
		{
			if (a == b)
				return true;
			float tolerance = Math.Max(Epsilon * MathF.Abs(a), Epsilon);
			return MathF.Abs(a - b) < tolerance;
		}
	}
}
