// Stand-in for the Unity engine's maths (UnityEngine.CoreModule): vectors, quaternions, colours,
// bounds, curves and the seedable random numbers, computed as the engine computes them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
		public static Vector2 zero => new(0f, 0f);
		public static Vector2 one => new(1f, 1f);
		public float magnitude => MathF.Sqrt(x * x + y * y);
		public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
		public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
		public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
		public static Vector2 operator *(float d, Vector2 a) => new(a.x * d, a.y * d);
		/// <summary>
		/// Compares x and y exactly in this stub, while Unity's Vector2 == treats vectors as equal
		/// when their difference has a squared length under 1e-10, as the Vector3 operator below
		/// does.
		/// </summary>
		public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
		public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
		public override bool Equals(object o) => o is Vector2 v && this == v;
		public override int GetHashCode() => System.HashCode.Combine(x, y);
		public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);
		public override string ToString() => $"({x:0.00}, {y:0.00})";
	}

	public struct Vector3
	{
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public Vector3(float x, float y) { this.x = x; this.y = y; z = 0f; }

		public static Vector3 zero => new(0f, 0f, 0f);
		public static Vector3 one => new(1f, 1f, 1f);
		public static Vector3 up => new(0f, 1f, 0f);
		public static Vector3 down => new(0f, -1f, 0f);
		public static Vector3 forward => new(0f, 0f, 1f);
		public static Vector3 back => new(0f, 0f, -1f);
		public static Vector3 right => new(1f, 0f, 0f);
		public static Vector3 left => new(-1f, 0f, 0f);

		public float this[int i]
		{
			// Any index other than 0 or 1 reads or writes z in this stub, whereas Unity throws
			// IndexOutOfRangeException for an index outside 0 to 2.
			get => i == 0 ? x : i == 1 ? y : z;
			set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
		}
		public float sqrMagnitude => x * x + y * y + z * z;
		public float magnitude => MathF.Sqrt(sqrMagnitude);
		public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
		public void Normalize() => this = normalized;

		public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
		public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
		public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
		public static Vector3 operator *(float d, Vector3 a) => a * d;
		public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
		public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
		public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
		public override bool Equals(object o) => o is Vector3 v && this == v;
		public override int GetHashCode() => HashCode.Combine(x, y, z);
		public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";

		public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
		public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
		public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
		public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
		public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
		public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
		public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));
		public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => a + (b - a) * t;
		public static Vector3 MoveTowards(Vector3 a, Vector3 b, float d)
		{
			Vector3 v = b - a; float m = v.magnitude;
			return m <= d || m == 0f ? b : a + v / m * d;
		}
		public static Vector3 Project(Vector3 v, Vector3 n) { float s = Dot(n, n); return s < 1e-10f ? zero : n * (Dot(v, n) / s); }
		public static Vector3 ProjectOnPlane(Vector3 v, Vector3 n) => v - Project(v, n);
		public static float Angle(Vector3 a, Vector3 b)
		{
			float d = MathF.Sqrt(a.sqrMagnitude * b.sqrMagnitude);
			return d < 1e-15f ? 0f : MathF.Acos(Mathf.Clamp(Dot(a, b) / d, -1f, 1f)) * Mathf.Rad2Deg;
		}
		public static float SignedAngle(Vector3 a, Vector3 b, Vector3 axis) => Angle(a, b) * MathF.Sign(Dot(axis, Cross(a, b)));
		public static Vector3 ClampMagnitude(Vector3 v, float m) => v.sqrMagnitude > m * m ? v.normalized * m : v;
		/// <summary>
		/// A plain clamped Lerp in this stub, so the result cuts straight across between the
		/// vectors. Unity's Slerp turns the direction through the angle and interpolates the length
		/// separately, so results differ except when a and b are parallel.
		/// </summary>
		public static Vector3 Slerp(Vector3 a, Vector3 b, float t) => Lerp(a, b, t);
	}

	public struct Quaternion
	{
		public float x, y, z, w;
		public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
		public static Quaternion identity => new(0f, 0f, 0f, 1f);

		public static Quaternion operator *(Quaternion a, Quaternion b) => new(
			a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
			a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
			a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
			a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
		public static Vector3 operator *(Quaternion q, Vector3 v)
		{
			Vector3 u = new(q.x, q.y, q.z);
			return 2f * Vector3.Dot(u, v) * u + (q.w * q.w - Vector3.Dot(u, u)) * v + 2f * q.w * Vector3.Cross(u, v);
		}
		public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
		public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
		public override bool Equals(object o) => o is Quaternion q && this == q;
		public override int GetHashCode() => HashCode.Combine(x, y, z, w);

		public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
		public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
		Quaternion Norm() { float m = MathF.Sqrt(Dot(this, this)); return m < 1e-8f ? identity : new(x / m, y / m, z / m, w / m); }
		public Quaternion normalized => Norm();

		public static Quaternion AngleAxis(float angle, Vector3 axis)
		{
			axis = axis.normalized;
			float h = angle * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
			return new(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
		}
		// Unity's order: Z, then X, then Y.
		public static Quaternion Euler(float x, float y, float z) =>
			AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
		public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

		public Vector3 eulerAngles
		{
			get
			{
				Vector3 f = this * Vector3.forward, u = this * Vector3.up;
				float pitch = MathF.Asin(Mathf.Clamp(-f.y, -1f, 1f)) * Mathf.Rad2Deg;
				float yaw = MathF.Atan2(f.x, f.z) * Mathf.Rad2Deg;
				Quaternion noRoll = Euler(pitch, yaw, 0f);
				Vector3 u0 = noRoll * Vector3.up;
				float roll = Vector3.SignedAngle(u0, u, f);
				return new Vector3(Mathf.Repeat(pitch, 360f), Mathf.Repeat(yaw, 360f), Mathf.Repeat(roll, 360f));
			}
			set => this = Euler(value);
		}

		public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
		public static Quaternion LookRotation(Vector3 forward, Vector3 up)
		{
			if (forward.sqrMagnitude < 1e-10f) return identity;
			forward = forward.normalized;
			Vector3 right = Vector3.Cross(up, forward);
			if (right.sqrMagnitude < 1e-10f) right = Vector3.Cross(Vector3.forward, forward);
			if (right.sqrMagnitude < 1e-10f) right = Vector3.right;
			right = right.normalized;
			Vector3 u = Vector3.Cross(forward, right);
			// From the rotation matrix with columns right, up, forward.
			float m00 = right.x, m01 = u.x, m02 = forward.x, m10 = right.y, m11 = u.y, m12 = forward.y, m20 = right.z, m21 = u.z, m22 = forward.z;
			float tr = m00 + m11 + m22;
			Quaternion q;
			if (tr > 0f) { float s = MathF.Sqrt(tr + 1f) * 2f; q = new((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s); }
			else if (m00 > m11 && m00 > m22) { float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f; q = new(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
			else if (m11 > m22) { float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f; q = new((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s); }
			else { float s = MathF.Sqrt(1f + m22 - m00 - m11) * 2f; q = new((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s); }
			return q.Norm();
		}

		public static Quaternion FromToRotation(Vector3 from, Vector3 to)
		{
			from = from.normalized; to = to.normalized;
			float d = Vector3.Dot(from, to);
			if (d > 0.999999f) return identity;
			if (d < -0.999999f)
			{
				Vector3 axis = Vector3.Cross(Vector3.right, from);
				if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, from);
				return AngleAxis(180f, axis);
			}
			Vector3 c = Vector3.Cross(from, to);
			return new Quaternion(c.x, c.y, c.z, 1f + d).Norm();
		}

		public static float Angle(Quaternion a, Quaternion b)
		{
			float d = MathF.Min(MathF.Abs(Dot(a, b)), 1f);
			return d > 0.999999f ? 0f : MathF.Acos(d) * 2f * Mathf.Rad2Deg;
		}
		public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
		{
			float d = Dot(a, b);
			if (d < 0f) { b = new(-b.x, -b.y, -b.z, -b.w); d = -d; }
			if (d > 0.9995f) return new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t).Norm();
			float th = MathF.Acos(d), s = MathF.Sin(th), wa = MathF.Sin((1f - t) * th) / s, wb = MathF.Sin(t * th) / s;
			return new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb).Norm();
		}
		public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));
		/// <summary>
		/// Falls through to SlerpUnclamped here, while Unity's Quaternion.LerpUnclamped
		/// interpolates the four components linearly and then normalizes. The two agree at the ends
		/// but differ in between when the rotations are far apart.
		/// </summary>
		public static Quaternion LerpUnclamped(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, t);
		public static Quaternion RotateTowards(Quaternion a, Quaternion b, float maxDegrees)
		{
			float angle = Angle(a, b);
			return angle == 0f ? b : SlerpUnclamped(a, b, MathF.Min(1f, maxDegrees / angle));
		}
		public override string ToString() => $"({x:0.000}, {y:0.000}, {z:0.000}, {w:0.000})";
	}

	public struct Color
	{
		public float r, g, b, a;
		public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
		public static Color white => new(1f, 1f, 1f);
		public static Color black => new(0f, 0f, 0f);
		public static Color red => new(1f, 0f, 0f);
		public static Color Lerp(Color x, Color y, float t)
		{
			t = Mathf.Clamp01(t);
			return new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
		}
		public static Color operator *(Color c, float f) => new(c.r * f, c.g * f, c.b * f, c.a * f);
		public override string ToString() => $"RGBA({r:0.000}, {g:0.000}, {b:0.000}, {a:0.000})";
	}

	public struct Bounds
	{
		public Vector3 center, extents;
		public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
		public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
		public Vector3 min => center - extents;
		public Vector3 max => center + extents;
		public bool Contains(Vector3 p) =>
			p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
		public bool Intersects(Bounds o) =>
			min.x <= o.max.x && max.x >= o.min.x && min.y <= o.max.y && max.y >= o.min.y && min.z <= o.max.z && max.z >= o.min.z;
		public void Encapsulate(Bounds o) { Vector3 lo = Vector3.Min(min, o.min), hi = Vector3.Max(max, o.max); center = (lo + hi) * 0.5f; extents = (hi - lo) * 0.5f; }
		public void Encapsulate(Vector3 p) => Encapsulate(new Bounds(p, Vector3.zero));
		public Vector3 ClosestPoint(Vector3 p) => Vector3.Min(Vector3.Max(p, min), max);
		public float SqrDistance(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude;
		public void Expand(float amount) => extents += Vector3.one * amount * 0.5f;
		public bool IntersectRay(Ray r, out float distance)
		{
			float t0 = 0f, t1 = float.MaxValue;
			for (int i = 0; i < 3; i++)
			{
				float o = r.origin[i], d = r.direction[i], lo = min[i], hi = max[i];
				if (MathF.Abs(d) < 1e-8f) { if (o < lo || o > hi) { distance = 0f; return false; } continue; }
				float a = (lo - o) / d, b = (hi - o) / d;
				if (a > b) (a, b) = (b, a);
				t0 = MathF.Max(t0, a); t1 = MathF.Min(t1, b);
				if (t0 > t1) { distance = 0f; return false; }
			}
			distance = t0;
			return true;
		}
		public override string ToString() => $"Center: {center}, Extents: {extents}";
	}

	public struct Ray
	{
		public Vector3 origin, direction;
		public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
		public Vector3 GetPoint(float d) => origin + direction * d;
	}

	public static class Mathf
	{
		public const float PI = MathF.PI;
		public const float Deg2Rad = PI / 180f;
		public const float Rad2Deg = 180f / PI;
		public const float Epsilon = float.Epsilon;
		public static float Abs(float f) => MathF.Abs(f);
		public static int Abs(int i) => Math.Abs(i);
		public static float Sign(float f) => f >= 0f ? 1f : -1f;
		public static float Sqrt(float f) => MathF.Sqrt(f);
		public static float Sin(float f) => MathF.Sin(f);
		public static float Cos(float f) => MathF.Cos(f);
		public static float Atan(float f) => MathF.Atan(f);
		public static float Atan2(float y, float x) => MathF.Atan2(y, x);
		public static float Acos(float f) => MathF.Acos(f);
		public static float Exp(float f) => MathF.Exp(f);
		public static float Pow(float f, float p) => MathF.Pow(f, p);
		public static float Floor(float f) => MathF.Floor(f);
		public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
		public static float Min(float a, float b) => a < b ? a : b;
		/// <summary>
		/// Throws InvalidOperationException through LINQ when given no values, as does Max below,
		/// whereas Unity's params overloads return 0 for an empty array.
		/// </summary>
		public static float Min(params float[] v) => v.Min();
		public static int Min(int a, int b) => a < b ? a : b;
		public static float Max(float a, float b) => a > b ? a : b;
		public static float Max(params float[] v) => v.Max();
		public static int Max(int a, int b) => a > b ? a : b;
		public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
		public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
		public static float Clamp01(float v) => Clamp(v, 0f, 1f);
		public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
		public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
		public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
		public static float MoveTowards(float a, float b, float d) => MathF.Abs(b - a) <= d ? b : a + MathF.Sign(b - a) * d;
		public static float Repeat(float t, float len) => Clamp(t - MathF.Floor(t / len) * len, 0f, len);
		public static float SmoothStep(float a, float b, float t) { t = Clamp01(t); t = -2f * t * t * t + 3f * t * t; return b * t + a * (1f - t); }
		/// <summary>
		/// The floor of 1e-6 makes any two values within 1e-6 of zero count as equal, while Unity's
		/// floor is Mathf.Epsilon * 8, so near zero this stub accepts far larger differences.
		/// </summary>
		public static bool Approximately(float a, float b) => MathF.Abs(b - a) < MathF.Max(1e-6f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), 1e-6f);

		// Smooth gradient noise in [0, 1].
		public static float PerlinNoise(float x, float y)
		{
			// Blends hashed per-corner values with a fade curve rather than Unity's gradient
			// noise, so the numbers differ from Unity's for the same input. Integer inputs give
			// the raw hash of that corner instead of Unity's fixed midpoint value.
			static float Hash(int i, int j) { int h = i * 374761393 + j * 668265263; h = (h ^ (h >> 13)) * 1274126177; return ((h ^ (h >> 16)) & 0xffff) / 65535f; }
			static float Fade(float t) => t * t * (3f - 2f * t);
			int xi = (int)MathF.Floor(x), yi = (int)MathF.Floor(y);
			float xf = Fade(x - xi), yf = Fade(y - yi);
			float a = LerpUnclamped(Hash(xi, yi), Hash(xi + 1, yi), xf), b = LerpUnclamped(Hash(xi, yi + 1), Hash(xi + 1, yi + 1), xf);
			return LerpUnclamped(a, b, yf);
		}
	}

	public static class Random
	{
		/// <summary>
		/// Starts from a fixed seed of 1, so runs repeat unless InitState is called. Unity seeds
		/// its generator differently on each start.
		/// </summary>
		static System.Random rng = new(1);
		public static void InitState(int seed) => rng = new System.Random(seed);
		/// <summary>
		/// NextDouble never reaches 1, so value and the float Range never return their upper end,
		/// while Unity documents both as inclusive of it.
		/// </summary>
		public static float value => (float)Rng.NextDouble();
		public static float Range(float min, float max) => min + (max - min) * value;
		// The integer form leaves out its top.
		public static int Range(int min, int max) => max <= min ? min : Rng.Next(min, max);
		static System.Random Rng => Engine.constructing ? throw new InvalidOperationException("Random is not allowed to be called from a MonoBehaviour constructor (or instance field initializer); call it in Awake or Start instead.") : rng;
		public static Vector3 onUnitSphere
		{
			get
			{
				float z = Range(-1f, 1f), a = Range(0f, 2f * MathF.PI), r = MathF.Sqrt(1f - z * z);
				return new Vector3(r * MathF.Cos(a), r * MathF.Sin(a), z);
			}
		}
		public static Vector3 insideUnitSphere => onUnitSphere * MathF.Cbrt(value);
	}

	[Serializable]
	public struct Keyframe
	{
		public float time, value;
		public Keyframe(float time, float value) { this.time = time; this.value = value; }
	}

	/// <summary>A curve through its keys, eased between them.</summary>
	[Serializable]
	public class AnimationCurve
	{
		public Keyframe[] keys;
		public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
		public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => new(new Keyframe(t0, v0), new Keyframe(t1, v1));
		/// <summary>
		/// Eases every segment with SmoothStep, so the curve is flat at each key, and Keyframe here
		/// carries no tangents. Unity evaluates a Hermite curve from each key's tangents, so only
		/// curves with zero tangents, such as those EaseInOut builds, give the same values.
		/// </summary>
		public float Evaluate(float t)
		{
			if (keys == null || keys.Length == 0) return 0f;
			if (t <= keys[0].time) return keys[0].value;
			for (int i = 1; i < keys.Length; i++)
				if (t <= keys[i].time)
					return Mathf.SmoothStep(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t));
			return keys[^1].value;
		}
	}

	[Serializable]
	public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }

	[Serializable]
	public class Gradient
	{
		public GradientColorKey[] colorKeys = { new(Color.white, 0f), new(Color.white, 1f) };
		public Color Evaluate(float t)
		{
			if (t <= colorKeys[0].time) return colorKeys[0].color;
			for (int i = 1; i < colorKeys.Length; i++)
				if (t <= colorKeys[i].time)
					return Color.Lerp(colorKeys[i - 1].color, colorKeys[i].color, Mathf.InverseLerp(colorKeys[i - 1].time, colorKeys[i].time, t));
			return colorKeys[^1].color;
		}
	}

	[Serializable]
	public struct LayerMask
	{
		// The layers a level uses, by number.
		static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player", "PhysGrabObject", "Enemy", "PlayerVisuals", "StaticGrabObject", "RoomVolume", "PhysGrabObjectHinge", "PlayerOnlyCollision", "Triggers", "HideTriggers", "CollisionCheck", "PhysGrabObjectCart" };
		public int value;
		public static implicit operator int(LayerMask m) => m.value;
		public static implicit operator LayerMask(int v) => new LayerMask { value = v };
		public static int NameToLayer(string n) => Array.IndexOf(names, n) is int i && i >= 0 && n != "" ? i : -1;
		public static string LayerToName(int l) => l >= 0 && l < names.Length ? names[l] : "";
		public static int GetMask(params string[] ns) => ns.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
	}
}
