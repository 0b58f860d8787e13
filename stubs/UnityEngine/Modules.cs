// Stand-in for the Unity engine's other modules: rendering (materials keep their properties, the
// camera projects, renderers draw nothing), audio (keeps values, plays nothing), the animator, UI,
// animation constraints, events, and the NavMesh (the floor is walkable; an agent moves toward its
// destination at its speed).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine
{
	public class Shader : Object
	{
		static readonly Dictionary<string, Shader> found = new();
		/// <summary>
		/// Unlike Unity, whose Shader.Find returns null for a name it cannot find, this stub never
		/// fails: it makes a shader for any name and gives that same instance back on later calls.
		/// </summary>
		public static Shader Find(string n) => found.TryGetValue(n, out Shader s) ? s : found[n] = new Shader { name = n };
	}

	/// <summary>A material keeps the properties set on it; a property counts once it has been set.</summary>
	public class Material : Object
	{
		public Shader shader;
		readonly Dictionary<string, object> props = new();
		public Material(Shader s) { shader = s; }
		public Material(Material m) { shader = m.shader; name = m.name; foreach (var p in m.props) props[p.Key] = p.Value; }
		Material() { }
		public bool HasProperty(string n) => props.ContainsKey(n);
		public void SetFloat(string n, float v) => props[n] = v;
		public float GetFloat(string n) => props.TryGetValue(n, out object v) && v is float f ? f : 0f;
		public void SetColor(string n, Color v) => props[n] = v;
		public Color GetColor(string n) => props.TryGetValue(n, out object v) && v is Color c ? c : default;
		public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
		public Vector2 mainTextureOffset { get => props.TryGetValue("_MainTex_ST", out object v) ? (Vector2)v : Vector2.zero; set => props["_MainTex_ST"] = value; }
	}

	public class Mesh : Object { }
	public class MeshFilter : Component { public Mesh sharedMesh, mesh; }

	public class Renderer : Component
	{
		bool on = true;
		public bool enabled { get => on; set => on = value; }
		public Material sharedMaterial
		{
			get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
			set => sharedMaterials = value ? new[] { value } : Array.Empty<Material>();
		}
		public Material[] sharedMaterials = Array.Empty<Material>();
		// Reading material gives this renderer its own copy, as the engine does.
		bool own;
		public Material material
		{
			get { if (!own && sharedMaterial) { sharedMaterial = new Material(sharedMaterial); own = true; } return sharedMaterial; }
			set { sharedMaterial = value; own = true; }
		}
		public Material[] materials
		{
			get { if (!own) { sharedMaterials = sharedMaterials.Select(m => m ? new Material(m) : m).ToArray(); own = true; } return sharedMaterials; }
			set { sharedMaterials = value; own = true; }
		}
		public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
		/// <summary>
		/// Unity computes renderer bounds from the mesh it draws; this stub gives a fixed 0.2 unit
		/// box centred on the transform's position, whatever the mesh or scale.
		/// </summary>
		public Bounds bounds => new(transform.position, Vector3.one * 0.2f);
	}
	public class MeshRenderer : Renderer { }
	public class SkinnedMeshRenderer : Renderer { }

	public enum LineAlignment { View, TransformZ }
	public enum LineTextureMode { Stretch, Tile }
	public class LineRenderer : Renderer
	{
		Vector3[] points = new Vector3[2];
		public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
		public void SetPosition(int i, Vector3 p) => points[i] = p;
		public LineAlignment alignment;
		public LineTextureMode textureMode;
		public bool useWorldSpace = true;
		public float widthMultiplier = 1f;
		public AnimationCurve widthCurve = new();
		public Gradient colorGradient = new();
		public Color startColor = Color.white, endColor = Color.white;
		public int numCapVertices;
	}

	public class Light : Behaviour
	{
		public float intensity = 1f, range = 10f;
		public Color color = Color.white;
	}

	/// <summary>The camera projects world points into its viewport (a 70 degree, 16:9 view).</summary>
	public class Camera : Behaviour
	{
		public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
		public float fieldOfView = 70f, aspect = 16f / 9f;
		public Vector3 WorldToViewportPoint(Vector3 p)
		{
			Vector3 l = transform.InverseTransformDirection(p - transform.position);
			float h = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), z = MathF.Abs(l.z) < 1e-5f ? 1e-5f : l.z;
			return new Vector3(0.5f + l.x / (z * h * aspect) * 0.5f, 0.5f + l.y / (z * h) * 0.5f, l.z);
		}
	}

	/// <summary>Particles keep their play state and emit nothing visible.</summary>
	public class ParticleSystem : Component
	{
		public bool isPlaying { get; private set; }
		public int emitted;
		public void Play(bool children = true) { isPlaying = true; foreach (ParticleSystem p in Children(children)) p.isPlaying = true; }
		public void Stop(bool children, ParticleSystemStopBehavior how) { Stop(children); if (how == ParticleSystemStopBehavior.StopEmittingAndClear) Clear(children); }
		public void Stop(bool children = true) { isPlaying = false; foreach (ParticleSystem p in Children(children)) p.isPlaying = false; }
		/// <summary>
		/// The children argument is ignored here, and particles on children are never cleared,
		/// whereas Unity also clears child systems when it is true.
		/// </summary>
		public void Clear(bool children = true) { emitted = 0; }
		IEnumerable<ParticleSystem> Children(bool on) => on ? GetComponentsInChildren<ParticleSystem>(true).Where(p => p != this) : Array.Empty<ParticleSystem>();
	}

	public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
	public class ParticleSystemRenderer : Renderer { }
	public class TrailRenderer : Renderer { }

	public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
	/// <summary>Keeps its parameters; events are sent by name to the scripts beside it.</summary>
	public class Animator : Behaviour
	{
		readonly Dictionary<string, object> values = new();
		public float speed = 1f;
		public AnimatorCullingMode cullingMode;
		public void SetBool(string n, bool v) => values[n] = v;
		public void SetFloat(string n, float v) => values[n] = v;
		public float GetFloat(string n) => values.TryGetValue(n, out object v) && v is float f ? f : 0f;
		public void SetTrigger(string n) => values[n] = true;
		public void Rebind() => values.Clear();
		/// <summary>
		/// Does nothing here, while Unity's Animator.Update advances the state machine by the given
		/// time.
		/// </summary>
		public void Update(float dt) { }
	}

	public class AudioClip : Object
	{
		public int samples, channels, frequency;
		float[] data;
		public float length => frequency > 0 ? (float)samples / frequency : 0f;
		public static AudioClip Create(string name, int samples, int channels, int frequency, bool stream) =>
			new() { name = name, samples = samples, channels = channels, frequency = frequency, data = new float[samples * channels] };
		public bool SetData(float[] d, int offset) { Array.Copy(d, 0, data, offset, Math.Min(d.Length, data.Length - offset)); return true; }
	}

	public enum AudioRolloffMode { Logarithmic, Linear, Custom }

	/// <summary>Plays nothing; keeps what it was asked to play.</summary>
	public class AudioSource : Behaviour
	{
		public AudioClip clip;
		public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f;
		public bool playOnAwake = true, loop;
		public AudioRolloffMode rolloffMode;
		public AudioMixerGroup outputAudioMixerGroup;
		public readonly List<AudioClip> played = new();
		public bool isPlaying { get; private set; }
		/// <summary>
		/// Unlike Unity, isPlaying stays true until Stop is called, even after a clip that does not
		/// loop would have ended.
		/// </summary>
		public void Play() { isPlaying = true; if (clip) played.Add(clip); }
		public void Stop() => isPlaying = false;
		/// <summary>
		/// PlayOneShot only records the clip here; isPlaying is left unchanged, while in Unity it
		/// reports true while a one-shot sound plays.
		/// </summary>
		public void PlayOneShot(AudioClip c, float volumeScale = 1f) { if (c) played.Add(c); }
	}

	public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
	public class Canvas : Behaviour
	{
		public RenderMode renderMode;
		public int sortingOrder;
	}

	public class RectTransform : Transform
	{
		public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition;
	}

}

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Audio
{
	public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Events
{
	[Serializable]
	public class UnityEvent
	{
		// Listeners added at run time are not part of a copy.
		[NonSerialized] readonly List<Action> listeners = new();
		public void AddListener(Action a) => listeners.Add(a);
		public void Invoke() { foreach (Action a in listeners.ToArray()) a(); }
	}
}

namespace UnityEngine.UI
{
	public class Graphic : Behaviour
	{
		public Color color = Color.white;
		public bool raycastTarget = true;
	}
	public class Image : Graphic { }
	public class CanvasScaler : Behaviour
	{
		public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
		public ScaleMode uiScaleMode;
		public Vector2 referenceResolution;
		public float matchWidthOrHeight;
	}
}

namespace UnityEngine.Animations
{
	public class ParentConstraint : Behaviour { }
	public class PositionConstraint : Behaviour { }
}

namespace UnityEngine.AI
{
	public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

	public struct NavMeshHit
	{
		public Vector3 position, normal;
		public float distance;
		public bool hit;
	}

	public class NavMeshPath
	{
		public Vector3[] corners = Array.Empty<Vector3>();
		public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
	}

	public struct OffMeshLinkData
	{
		public Vector3 endPos;
		public bool valid;
	}

	/// <summary>The walkable surface is the floor at height 0.</summary>
	public static class NavMesh
	{
		/// <summary>
		/// The area mask is ignored here; only the distance to the floor decides the result.
		/// </summary>
		public static bool SamplePosition(Vector3 p, out NavMeshHit hit, float maxDistance, int areaMask)
		{
			Vector3 on = new(p.x, 0f, p.z);
			float d = MathF.Abs(p.y);
			hit = d <= maxDistance ? new NavMeshHit { position = on, distance = d, hit = true, normal = Vector3.up } : default;
			return d <= maxDistance;
		}
		/// <summary>
		/// Always succeeds with a straight two-corner path on the floor, even where Unity would
		/// report a partial or invalid path.
		/// </summary>
		public static bool CalculatePath(Vector3 from, Vector3 to, int areaMask, NavMeshPath path)
		{
			path.corners = new[] { new Vector3(from.x, 0f, from.z), new Vector3(to.x, 0f, to.z) };
			path.status = NavMeshPathStatus.PathComplete;
			return true;
		}
		// The floor has no edges, so a ray along it never meets one.
		public static bool Raycast(Vector3 from, Vector3 to, out NavMeshHit hit, int areaMask)
		{
			hit = new NavMeshHit { position = new Vector3(to.x, 0f, to.z), distance = (to - from).magnitude };
			return false;
		}
	}

	/// <summary>Moves its object along the floor toward its destination at its speed.</summary>
	public class NavMeshAgent : Behaviour
	{
		public float speed = 3.5f, acceleration = 8f, angularSpeed = 120f, radius = 0.5f, stoppingDistance;
		public bool updatePosition = true, updateRotation = true, isStopped;
		public Vector3 velocity;
		Vector3? target;
		public bool isOnOffMeshLink => false;
		public OffMeshLinkData currentOffMeshLinkData => default;
		public bool hasPath => target.HasValue;
		public Vector3 destination { get => target ?? transform.position; set => SetDestination(value); }
		public Vector3 steeringTarget => destination;
		static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);
		public bool SetDestination(Vector3 p) { target = new Vector3(p.x, 0f, p.z); return true; }
		public void ResetPath() { target = null; velocity = Vector3.zero; }
		public bool Warp(Vector3 p) { transform.position = new Vector3(p.x, 0f, p.z); velocity = Vector3.zero; return true; }

		// The engine moves its agents after the scripts' Update.
		internal void Tick()
		{
			if (!enabled) return;
			if (!target.HasValue || isStopped) { velocity = Vector3.zero; return; }
			Vector3 here = transform.position, to = target.Value - Flat(here);
			float dist = to.magnitude;
			if (dist <= MathF.Max(stoppingDistance, 0.01f)) { velocity = Vector3.zero; return; }
			float step = MathF.Min(speed * Time.deltaTime, dist);
			// Velocity jumps straight to full speed here, and acceleration is never used, while
			// Unity's agent speeds up at its acceleration.
			velocity = to / dist * speed;
			if (updatePosition) transform.position = here + to / dist * step;
			if (updateRotation) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to), angularSpeed * Time.deltaTime);
		}
	}
}
