// Stand-in for the host game's level, directors, managers and SemiFunc helpers (global namespace):
// the plain behaviour the plug-in relies on, computed from the level as it stands.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Most managers here register themselves as a static instance in Awake, and the SemiFunc helpers
/// read those instances. PlayerGetList, for example, returns GameDirector.instance.PlayerList, or a
/// fresh empty list when no GameDirector exists. EnemyDirector.Spawn loads the first entry of a
/// setup's spawnObjects from Resources, instantiates it, adds its EnemyParent to enemiesSpawned and
/// then calls Spawn on that parent. EnemySpawn allows spawning only after
/// LevelGenerator.Instance.Generated is set. InputDown only reports the keys placed in KeysDown.
/// The two springs move toward their target by a fraction speed·dt, capped at 1: with speed 10 and
/// dt 0.02 they cover 20% of the remaining gap per call. Damping and bounce are never read.
/// </summary>
public class PrefabRef
{
	public string PrefabName;
	public string ResourcePath;
}

public class RarityPreset : ScriptableObject { }

public class EnemySetup : ScriptableObject
{
	public List<PrefabRef> spawnObjects = new();
	public RarityPreset rarityPreset;
	public bool levelsCompletedCondition;
	public int levelsCompletedMin, levelsCompletedMax;
}

/// <summary>Keeps the enemy setups by tier and the enemies spawned in the level.</summary>
public class EnemyDirector : MonoBehaviour
{
	public static EnemyDirector instance;
	public List<EnemySetup> enemiesDifficulty1 = new(), enemiesDifficulty2 = new(), enemiesDifficulty3 = new();
	public List<EnemyParent> enemiesSpawned = new();

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	private void Awake()
	{
		instance = this;
	}

	/// <summary>Spawns a setup's first prefab the way the level does: instantiated, then its parent spawned.</summary>
	public EnemyParent Spawn(EnemySetup setup, Vector3 at)
	{
		GameObject prefab = Resources.Load<GameObject>(setup.spawnObjects[0].ResourcePath);
		GameObject go = Instantiate(prefab, at, Quaternion.identity);
		EnemyParent parent = go.GetComponent<EnemyParent>();
		enemiesSpawned.Add(parent);
		parent.Spawn();
		return parent;
	}
}

public class LevelGenerator : MonoBehaviour
{
	public static LevelGenerator Instance;
	public bool Generated;
	private void Awake() { Instance = this; }
}

public class LevelPoint : MonoBehaviour
{
	public bool Truck, inStartRoom;
}

public class RoomVolume : MonoBehaviour { }

public class ValuableDirector : MonoBehaviour
{
	public static ValuableDirector instance;
	public List<ValuableObject> valuableList = new();
	private void Awake() { instance = this; }
}

public class RoundDirector : MonoBehaviour
{
	public static RoundDirector instance;
	public List<GameObject> extractionPointList = new();
	public bool allExtractionPointsCompleted;
	private void Awake() { instance = this; }
}

public class GameDirector : MonoBehaviour
{
	public static GameDirector instance;
	public enum gameState { Load, Start, Main, Outro, End }
	public gameState currentState = gameState.Main;
	public List<PlayerAvatar> PlayerList = new();
	public CameraShake CameraShake, CameraImpact;
	private void Awake() { instance = this; }
}

public class CameraShake : MonoBehaviour
{
	public float strength;
	public void ShakeDistance(float s, float min, float max, Vector3 at, float time) { strength = Mathf.Max(strength, s); }
}

public class StatsManager : MonoBehaviour
{
	public static StatsManager instance;
	public Dictionary<string, int> playerUpgradeStamina = new(), playerUpgradeStrength = new();
	private void Awake() { instance = this; }
}

public class AssetManager : MonoBehaviour
{
	public static AssetManager instance;
	public AnimationCurve animationCurvePopOut = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f), animationCurveEaseInOut = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
	private void Awake() { instance = this; }
}

public class AudioManager : MonoBehaviour
{
	public static AudioManager instance;
	public AudioMixerGroup SoundMasterGroup;
	private void Awake() { instance = this; }
}

public class GameplayManager : MonoBehaviour
{
	public static GameplayManager instance;
	public bool playerNames = true;
	private void Awake() { instance = this; }
}

public class CameraUtils : MonoBehaviour
{
	public static CameraUtils Instance;
	public Camera MainCamera;
	private void Awake() { Instance = this; }
}

public class SpectateCamera : MonoBehaviour
{
	public static SpectateCamera instance;
}

public class Map : MonoBehaviour
{
	public static Map Instance;
	public bool Active;
	private void Awake() { Instance = this; }
}

public enum InputKey { Chat, Jump, Crouch }

public static class SemiFunc
{
	public enum CosmeticType { Hat, Glasses, Body }

	/// <summary>Keys the run holds down this frame.</summary>
	public static readonly HashSet<InputKey> KeysDown = new();
	public static bool InputDown(InputKey k) => KeysDown.Contains(k);
	public static bool NoTextInputsActive() => true;

	public static bool IsMultiplayer() => PhotonNetwork.InRoom;
	public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
	public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || info.Sender == null || info.Sender.IsMasterClient;

	public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();

	public static PlayerAvatar PlayerGetNearestPlayerAvatarWithinRange(float range, Vector3 at, bool doRaycastCheck, LayerMask mask) =>
		PlayerGetList().Where(p => p && !p.isDisabled && Vector3.Distance(p.transform.position, at) <= range)
			.OrderBy(p => Vector3.Distance(p.transform.position, at)).FirstOrDefault();

	public static List<LevelPoint> LevelPointsGetAll() => Object.FindObjectsOfType<LevelPoint>().ToList();

	public static List<LevelPoint> LevelPointGetWithinDistance(Vector3 at, float min, float max) =>
		LevelPointsGetAll().Where(p => Vector3.Distance(p.transform.position, at) is float d && d >= min && d <= max).ToList();

	public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "Player", "PhysGrabObject", "Enemy");

	/// <summary>Clamps a direction to within <paramref name="angle"/> degrees of a forward one.</summary>
	public static Vector3 ClampDirection(Vector3 dir, Vector3 forward, float angle)
	{
		float a = Vector3.Angle(forward, dir);
		if (a <= angle || a < 1e-4f) return dir;
		return Vector3.Slerp(forward.normalized, dir.normalized, angle / a).normalized * dir.magnitude;
	}

	/// <summary>The game lets an enemy spawn once the level has been generated.</summary>
	public static bool EnemySpawn(Enemy enemy) => LevelGenerator.Instance && LevelGenerator.Instance.Generated;

	public static Quaternion SpringQuaternionGet(SpringQuaternion s, Quaternion target, float dt = -1f) => s.Get(target, dt < 0f ? Time.deltaTime : dt);
	public static float SpringFloatGet(SpringFloat s, float target, float dt = -1f) => s.Get(target, dt < 0f ? Time.deltaTime : dt);

	/// <summary>The force that pulls a body at <paramref name="from"/> to <paramref name="to"/>.</summary>
	public static Vector3 PhysFollowPosition(Vector3 from, Vector3 to, Vector3 velocity, float strength) =>
		(to - from) * strength * 10f - velocity * strength * 0.5f;

	/// <summary>The torque that turns a body toward a rotation.</summary>
	public static Vector3 PhysFollowRotation(Transform t, Quaternion target, Rigidbody rb, float strength)
	{
		Quaternion d = target * Quaternion.Inverse(t.rotation);
		if (d.w < 0f) d = new Quaternion(-d.x, -d.y, -d.z, -d.w);
		Vector3 axis = new Vector3(d.x, d.y, d.z);
		return axis * 2f * strength * 20f - (rb ? rb.angularVelocity : Vector3.zero) * strength;
	}
}

/// <summary>A damped spring toward a target rotation.</summary>
[System.Serializable]
public class SpringQuaternion
{
	public float damping = 0.5f, speed = 10f, maxAngle;
	public bool clamp;
	public float bounce;
	internal Quaternion current = Quaternion.identity;
	internal bool set;
	internal Quaternion Get(Quaternion target, float dt)
	{
		if (!set) { current = target; set = true; }
		current = Quaternion.Slerp(current, target, Mathf.Clamp01(speed * dt));
		if (clamp && Quaternion.Angle(current, target) > maxAngle) current = Quaternion.RotateTowards(target, current, maxAngle);
		return current;
	}
}

/// <summary>A damped spring toward a target value.</summary>
[System.Serializable]
public class SpringFloat
{
	public float damping = 0.5f, speed = 10f, min, max;
	public bool clamp;
	internal float current;
	internal float Get(float target, float dt)
	{
		current = Mathf.Lerp(current, target, Mathf.Clamp01(speed * dt));
		if (clamp) current = Mathf.Clamp(current, min, max);
		return current;
	}
}

public class WorldSpaceUIParent : MonoBehaviour
{
	public static WorldSpaceUIParent instance;
	public GameObject playerNamePrefab;
	private void Awake() { instance = this; }
}

/// <summary>A world-space UI element kept over a world position.</summary>
public class WorldSpaceUIChild : MonoBehaviour
{
	public Vector3 worldPosition;
	public virtual void Update() { }
}

public class WorldSpaceUIPlayerName : WorldSpaceUIChild
{
	public TMPro.TextMeshProUGUI text;
	public PlayerAvatar playerAvatar;
}

public class MenuManager : MonoBehaviour
{
	public static MenuManager instance;
	public enum MenuClickEffectType { Action, Confirm, Deny }
	public readonly List<MenuClickEffectType> clicks = new();
	private void Awake() { instance = this; }
	public void MenuEffectClick(MenuClickEffectType type, object page = null, float pitch = 1f, float volume = 1f, bool soundOnly = false, bool forceSound = false) => clicks.Add(type);
}

public class ItemInfoUI : MonoBehaviour
{
	public static ItemInfoUI instance;
	public string shown = "";
	private void Awake() { instance = this; }

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	public void ItemInfoText(ItemAttributes attributes, string message, bool enemy = false) => shown = message;
}

public class ItemAttributes : MonoBehaviour { }

public class Sound
{
	public AudioClip[] Sounds = System.Array.Empty<AudioClip>();
	public AudioSource Source;
	public readonly List<Vector3> played = new();
	public AudioSource Play(Vector3 at, float volume = 1f, float pitch = 1f, float falloff = 1f, float spread = 1f)
	{
		played.Add(at);
		return Source;
	}
}
