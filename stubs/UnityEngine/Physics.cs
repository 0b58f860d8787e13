// Stand-in for the Unity engine's physics (UnityEngine.PhysicsModule): rigid bodies that integrate
// velocity, forces and gravity on each fixed step and rest on a flat floor at height 0 (the Default
// layer); queries against that floor and the enabled colliders' world bounds; collision messages
// when two bodies' collider bounds touch.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
	public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
	[Flags] public enum RigidbodyConstraints { None = 0, FreezeRotation = 112, FreezeAll = 126 }

	public class Rigidbody : Component
	{
		public Vector3 linearVelocity, angularVelocity;
		public float mass = 1f, linearDamping, angularDamping = 0.05f;
		public bool isKinematic, useGravity = true;
		public RigidbodyConstraints constraints;
		Vector3 force, torque;

		public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
		public Vector3 position { get => transform.position; set => transform.position = value; }
		public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
		/// <summary>
		/// Unity puts this at the body's centre of mass; this stub uses the transform's position.
		/// </summary>
		public Vector3 worldCenterOfMass => transform.position;

		public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
		{
			if (isKinematic) return;
			switch (mode)
			{
				case ForceMode.Force: force += f / mass; break;
				case ForceMode.Acceleration: force += f; break;
				case ForceMode.Impulse: linearVelocity += f / mass; break;
				default: linearVelocity += f; break;
			}
		}
		public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force)
		{
			if (isKinematic) return;
			// Force mode divides by mass here, whereas Unity applies torque through the body's
			// inertia tensor.
			if (mode == ForceMode.Force || mode == ForceMode.Acceleration) torque += mode == ForceMode.Force ? t / mass : t;
			else angularVelocity += mode == ForceMode.Impulse ? t / mass : t;
		}
		public void AddForceAtPosition(Vector3 f, Vector3 at, ForceMode mode = ForceMode.Force)
		{
			AddForce(f, mode);
			AddTorque(Vector3.Cross(at - transform.position, f), mode);
		}
		public Vector3 GetPointVelocity(Vector3 p) => linearVelocity + Vector3.Cross(angularVelocity, p - transform.position);

		// One fixed step: forces, gravity and damping, then the move, then the floor.
		internal void Integrate(float dt)
		{
			if (isKinematic || !gameObject.activeInHierarchy) { force = torque = Vector3.zero; return; }
			Vector3 a = force + (useGravity ? Physics.gravity : Vector3.zero);
			linearVelocity = (linearVelocity + a * dt) * MathF.Max(0f, 1f - linearDamping * dt);
			angularVelocity = (angularVelocity + torque * dt) * MathF.Max(0f, 1f - angularDamping * dt);
			force = torque = Vector3.zero;
			transform.position += linearVelocity * dt;
			if ((constraints & RigidbodyConstraints.FreezeRotation) == 0 && angularVelocity.sqrMagnitude > 1e-8f)
				transform.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity) * transform.rotation;
			float bottom = float.MaxValue;
			foreach (Collider c in Colliders()) bottom = MathF.Min(bottom, c.bounds.min.y);
			if (bottom == float.MaxValue) bottom = transform.position.y;
			if (bottom < 0f)
			{
				transform.position += Vector3.up * -bottom;
				if (linearVelocity.y < 0f) linearVelocity.y = 0f;
				// Friction on the floor.
				linearVelocity.x *= 0.9f; linearVelocity.z *= 0.9f;
				angularVelocity *= 0.9f;
			}
		}

		internal IEnumerable<Collider> Colliders() =>
			GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger && c.attachedRigidbody == this);
	}

	public class Collider : Component
	{
		bool on = true;
		public bool enabled { get => on; set => on = value; }
		public bool isTrigger;
		public PhysicsMaterial sharedMaterial, material;
		public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
		public virtual Bounds bounds => new(transform.position, Vector3.zero);
		public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);

		// The world bounds of a local box.
		protected Bounds World(Vector3 center, Vector3 size)
		{
			Transform t = transform;
			Vector3 c = t.TransformPoint(center), half = Vector3.Scale(size * 0.5f, t.lossyScale);
			Vector3 e = Vector3.zero;
			for (int i = 0; i < 3; i++)
			{
				Vector3 axis = Vector3.zero; axis[i] = half[i];
				Vector3 w = t.rotation * axis;
				e += new Vector3(MathF.Abs(w.x), MathF.Abs(w.y), MathF.Abs(w.z));
			}
			return new Bounds(c, e * 2f);
		}
	}

	public class BoxCollider : Collider
	{
		public Vector3 center, size = Vector3.one;
		public override Bounds bounds => World(center, size);
	}

	public class SphereCollider : Collider
	{
		public Vector3 center;
		public float radius = 0.5f;
		public override Bounds bounds => World(center, Vector3.one * radius * 2f);
	}

	public class CapsuleCollider : Collider
	{
		public Vector3 center;
		public float radius = 0.5f, height = 2f;
		public int direction = 1;
		public override Bounds bounds
		{
			get
			{
				Vector3 size = Vector3.one * radius * 2f;
				size[direction] = MathF.Max(height, radius * 2f);
				return World(center, size);
			}
		}
	}

	/// <summary>
	/// The convex flag and the mesh are ignored; the bounds are the base class's zero-size box at
	/// the transform's position, unlike Unity, which uses the mesh.
	/// </summary>
	public class MeshCollider : Collider { public bool convex; }
	public class PhysicsMaterial : Object { }

	public class Joint : Component { }

	public struct RaycastHit
	{
		public Vector3 point, normal;
		public float distance;
		public Collider collider { get; set; }
		public Transform transform => collider ? collider.transform : null;
		public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
	}

	public struct ContactPoint
	{
		public Vector3 point, normal;
		public Collider thisCollider, otherCollider;
	}

	public class Collision
	{
		internal ContactPoint[] contacts = Array.Empty<ContactPoint>();
		public Collider collider { get; internal set; }
		public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
		public GameObject gameObject => collider ? collider.gameObject : null;
		public Transform transform => collider ? collider.transform : null;
		public Vector3 relativeVelocity { get; internal set; }
		public Vector3 impulse { get; internal set; }
		public int contactCount => contacts.Length;
		public ContactPoint GetContact(int i) => contacts[i];
	}

	public static class Physics
	{
		public static Vector3 gravity = new(0f, -9.81f, 0f);
		public const int DefaultRaycastLayers = -5;
		public const int AllLayers = -1;
		static readonly HashSet<(Rigidbody, Rigidbody)> touching = new();

		/// <summary>
		/// UseGlobal is treated like Ignore here, so triggers are hit only with Collide, while
		/// Unity's default global setting lets queries hit triggers.
		/// </summary>
		static bool Hits(Collider c, int mask, QueryTriggerInteraction q) =>
			c && c.enabled && c.gameObject.activeInHierarchy && (mask & 1 << c.gameObject.layer) != 0 && (!c.isTrigger || q == QueryTriggerInteraction.Collide);

		static IEnumerable<Collider> All(int mask, QueryTriggerInteraction q) =>
			Engine.Components<Collider>(true).Where(c => Hits(c, mask, q));

		static bool Floor(int mask) => (mask & 1) != 0;

		// Every hit along a ray, the floor's included, nearest first.
		static List<RaycastHit> Cast(Vector3 origin, Vector3 dir, float max, int mask, QueryTriggerInteraction q, float grow = 0f)
		{
			List<RaycastHit> hits = new();
			if (dir.sqrMagnitude < 1e-10f) return hits;
			Ray r = new(origin, dir);
			foreach (Collider c in All(mask, q))
			{
				Bounds b = c.bounds; b.Expand(grow * 2f);
				if (b.Contains(origin)) continue;
				if (b.IntersectRay(r, out float d) && d <= max)
					hits.Add(new RaycastHit { point = r.GetPoint(d), distance = d, collider = c, normal = Normal(b, r.GetPoint(d)) });
			}
			if (Floor(mask) && r.direction.y < 0f && origin.y - grow >= 0f)
			{
				float d = (origin.y - grow) / -r.direction.y;
				if (d <= max) hits.Add(new RaycastHit { point = r.GetPoint(d) - Vector3.up * grow, distance = d, normal = Vector3.up });
			}
			hits.Sort((a, b) => a.distance.CompareTo(b.distance));
			return hits;
		}

		static Vector3 Normal(Bounds b, Vector3 p)
		{
			Vector3 l = p - b.center, n = Vector3.zero;
			float best = -1f;
			for (int i = 0; i < 3; i++)
			{
				float f = b.extents[i] > 1e-5f ? MathF.Abs(l[i]) / b.extents[i] : 0f;
				if (f > best) { best = f; n = Vector3.zero; n[i] = MathF.Sign(l[i]); }
			}
			return n;
		}

		public static bool Raycast(Vector3 o, Vector3 d, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
			Cast(o, d, max, mask, q).Count > 0;
		public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
		{
			List<RaycastHit> h = Cast(o, d, max, mask, q);
			hit = h.FirstOrDefault();
			return h.Count > 0;
		}
		public static bool Raycast(Ray r, out RaycastHit hit, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
			Raycast(r.origin, r.direction, out hit, max, mask, q);
		public static int RaycastNonAlloc(Vector3 o, Vector3 d, RaycastHit[] results, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
		{
			List<RaycastHit> h = Cast(o, d, max, mask, q);
			int n = Math.Min(h.Count, results.Length);
			for (int i = 0; i < n; i++) results[i] = h[i];
			return n;
		}

		public static bool SphereCast(Vector3 o, float radius, Vector3 d, out RaycastHit hit, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
		{
			List<RaycastHit> h = Cast(o, d, max, mask, q, radius);
			hit = h.FirstOrDefault();
			return h.Count > 0;
		}
		public static bool BoxCast(Vector3 center, Vector3 half, Vector3 d, Quaternion rot, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
			BoxCast(center, half, d, out _, rot, max, mask, q);
		public static bool BoxCast(Vector3 center, Vector3 half, Vector3 d, out RaycastHit hit, Quaternion rot, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
		{
			// Rotation is ignored here: the box becomes a ray whose target bounds are grown by the
			// largest half extent.
			List<RaycastHit> h = Cast(center, d, max, mask, q, MathF.Max(half.x, MathF.Max(half.y, half.z)));
			hit = h.FirstOrDefault();
			return h.Count > 0;
		}

		public static Collider[] OverlapSphere(Vector3 p, float radius, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
			All(mask, q).Where(c => c.bounds.SqrDistance(p) <= radius * radius).ToArray();
		/// <summary>
		/// The rotation argument is ignored, so the query box is always axis-aligned.
		/// </summary>
		public static Collider[] OverlapBox(Vector3 center, Vector3 half, Quaternion rot = default, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
			All(mask, q).Where(c => c.bounds.Intersects(new Bounds(center, half * 2f))).ToArray();
		public static bool CheckBox(Vector3 center, Vector3 half, Quaternion rot = default, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
			Floor(mask) && center.y - half.y < 0f || OverlapBox(center, half, rot, mask, q).Length > 0;
		public static bool CheckCapsule(Vector3 a, Vector3 b, float radius, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
		{
			Bounds box = new((a + b) * 0.5f, Vector3.zero);
			box.Encapsulate(a); box.Encapsulate(b); box.Expand(radius * 2f);
			return Floor(mask) && box.min.y < 0f || All(mask, q).Any(c => c.bounds.Intersects(box));
		}

		/// <summary>One fixed step: every body moves, then touching bodies get their collision messages.</summary>
		internal static void Simulate(float dt)
		{
			Rigidbody[] bodies = Engine.Components<Rigidbody>(true);
			foreach (Rigidbody b in bodies) b.Integrate(dt);
			HashSet<(Rigidbody, Rigidbody)> now = new();
			var shapes = bodies.Select(b => (b, cols: b.Colliders().ToArray())).Where(x => x.cols.Length > 0).ToArray();
			for (int i = 0; i < shapes.Length; i++)
				for (int j = i + 1; j < shapes.Length; j++)
					foreach (Collider ca in shapes[i].cols)
					{
						Collider cb = shapes[j].cols.FirstOrDefault(c => c.bounds.Intersects(ca.bounds));
						if (!cb) continue;
						var pair = (shapes[i].b, shapes[j].b);
						now.Add(pair);
						// OnCollisionExit is never sent here, even when a pair from the last step
						// has stopped touching. The bodies are also never pushed apart, unlike in
						// Unity.
						string msg = touching.Contains(pair) ? "OnCollisionStay" : "OnCollisionEnter";
						Send(pair.Item1, ca, cb, msg);
						Send(pair.Item2, cb, ca, msg);
						break;
					}
			touching.Clear();
			touching.UnionWith(now);
		}

		static void Send(Rigidbody to, Collider mine, Collider other, string msg)
		{
			if (!to) return;
			Bounds overlap = mine.bounds;
			Vector3 point = (overlap.ClosestPoint(other.bounds.center) + other.bounds.ClosestPoint(overlap.center)) * 0.5f;
			Rigidbody ob = other.attachedRigidbody;
			// The impulse of the collision is left at zero, unlike in Unity.
			Collision c = new()
			{
				collider = other,
				relativeVelocity = (ob ? ob.linearVelocity : Vector3.zero) - to.linearVelocity,
				contacts = new[] { new ContactPoint { point = point, normal = (overlap.center - other.bounds.center).normalized, thisCollider = mine, otherCollider = other } },
			};
			foreach (MonoBehaviour m in to.GetComponents<MonoBehaviour>())
				if (m.enabled && m) m.Call(msg, c);
		}
	}
}
