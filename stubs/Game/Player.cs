// Stand-in for the host game's player classes (global namespace): avatars with their visuals,
// tumble, health, grabber, torch, map tool, cosmetics, voice chat and chat, with the plain
// behaviour the plug-in relies on.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
	public static PlayerAvatar instance;
	public string playerName = "";
	public string steamID = "";
	public bool isLocal, isDisabled, deadSet, isTumbling, isCrouching, isCrawling;
	public PhotonView photonView;
	public Rigidbody rb;
	public PlayerAvatarVisuals playerAvatarVisuals;
	public PlayerTumble tumble;
	public PlayerHealth playerHealth;
	public PhysGrabber physGrabber;
	public PlayerHealthGrab healthGrab;
	public FlashlightController flashlightController;
	public MapToolController mapToolController;
	public PlayerVisionTarget PlayerVisionTarget;
	public PlayerVoiceChat voiceChat;
	public Sound jumpSound = new(), landSound = new(), standToCrouchSound = new(), crouchToStandSound = new();
	public int healedOther;
	internal float fallDamageResetUntil;

	private void Awake()
	{
		if (isLocal) instance = this;
		if (!photonView) photonView = GetComponent<PhotonView>();
	}

	public void HealedOther() => healedOther++;
	public void FallDamageResetSet(float time) => fallDamageResetUntil = Time.time + time;
}

public class PlayerVisionTarget : MonoBehaviour
{
	public Transform VisionTransform;
}

public class PlayerHealth : MonoBehaviour
{
	public int health = 100;
	public Gradient healthMaterialColor = new();
	public Sound hurtOther = new();
	public PlayerAvatar playerAvatar;
	internal float hurtFreezeUntil;

	public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
	{
		health = Mathf.Max(0, health - damage);
		if (health == 0 && playerAvatar) playerAvatar.deadSet = true;
	}
	public void HurtOther(int damage, Vector3 at, bool savingGrace, int enemyIndex = -1, bool ignoreHealthCheck = false) => Hurt(damage, savingGrace, enemyIndex);
	public void HurtFreezeOverride(float time) => hurtFreezeUntil = Time.time + time;
}

/// <summary>The grab point on a player's neck.</summary>
public class PlayerHealthGrab : MonoBehaviour
{
	public Transform followTransform;
}

/// <summary>A player's tumble: as a ball, grabbable through its own PhysGrabObject.</summary>
public class PlayerTumble : MonoBehaviour
{
	public PlayerAvatar playerAvatar;
	public Rigidbody rb;
	public PhysGrabObject physGrabObject;
	public HurtCollider hurtCollider;
	public bool isTumbling;
	public Sound impactSound = new(), tumbleLaunchSound = new();
	internal float stunUntil;
	internal float tumbleUntil, holdUntil, enemyHurtUntil;
	private Vector3 rest;

	private void Awake() => rest = transform.localPosition;

	public void TumbleRequest(bool on, bool playerInput)
	{
		// She gets up where her body lies, and it is back in its place on her.
		if (!on && isTumbling) { Follow(); transform.localPosition = rest; transform.localRotation = Quaternion.identity; }
		isTumbling = on;
		if (playerAvatar) playerAvatar.isTumbling = on;
		// A tumbling player is a loose body; standing, it is carried by the player.
		if (rb) rb.isKinematic = !on;
		// Only a tumbling player's body hurts what it hits.
		if (hurtCollider) hurtCollider.gameObject.SetActive(on);
		if (on && tumbleUntil < Time.time) tumbleUntil = Time.time + 1f;
	}
	public void TumbleStunTime(float time) => stunUntil = tumbleUntil = Time.time + time;
	public void TumbleOverrideTime(float time) => tumbleUntil = Time.time + time;
	public void OverrideTumbleHold(float time) => holdUntil = Time.time + time;
	public void OverrideEnemyHurt(float time) => enemyHurtUntil = Time.time + time;

	private void Update()
	{
		// A tumble ends once its time is up, nothing holds it and the body lies on the floor.
		if (isTumbling && Time.time > tumbleUntil && Time.time > holdUntil && transform.position.y < 0.05f) TumbleRequest(false, false);
		if (isTumbling) Follow();
	}

	/// <summary>While tumbling, the player is where her body is.</summary>
	private void Follow()
	{
		if (!playerAvatar) return;
		Vector3 at = transform.position;
		playerAvatar.transform.position = new Vector3(at.x, playerAvatar.transform.position.y, at.z);
		transform.position = at;
	}
}

public class PlayerController : MonoBehaviour
{
	public static PlayerController instance;
	public float EnergyStart = 40f, EnergySprintDrain = 1f, sprintRechargeAmount = 2f;
	public PlayerAvatar playerAvatarScript;
	private void Awake() { instance = this; }
}

/// <summary>A player's grabber: what it holds and the point it holds it by.</summary>
public class PhysGrabber : MonoBehaviour
{
	public static PhysGrabber instance;
	public PlayerAvatar playerAvatar;
	public PhysGrabObject grabbedPhysGrabObject;
	public StaticGrabObject grabbedStaticGrabObject;
	public Transform grabbedObjectTransform;
	public Transform physGrabPoint;
	public Vector3 localGrabPosition;
	public bool grabbed;
	public PhysGrabBeam physGrabBeamComponent;

	private void Awake()
	{
		if (playerAvatar && playerAvatar.isLocal) instance = this;
	}

	/// <summary>Grabs what the ray from the grab point meets: a static grab point or a physics object.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void StartGrabbingPhysObject(RaycastHit hit, bool isHinge = false)
	{
		grabbed = true;
		StaticGrabObject s = hit.collider ? hit.collider.GetComponentInParent<StaticGrabObject>() : null;
		PhysGrabObject o = hit.collider ? hit.collider.GetComponentInParent<PhysGrabObject>() : null;
		grabbedObjectTransform = s ? s.transform : o ? o.transform : null;
		if (physGrabPoint) physGrabPoint.position = hit.point;
		if (grabbedObjectTransform) localGrabPosition = grabbedObjectTransform.InverseTransformPoint(hit.point);
		if (s)
		{
			grabbedStaticGrabObject = s;
			s.GrabLink(playerAvatar ? playerAvatar.photonView.ViewID : 0, hit.point);
			if (!s.playerGrabbing.Contains(this)) s.playerGrabbing.Add(this);
		}
		else if (o)
		{
			grabbedPhysGrabObject = o;
			if (!o.playerGrabbing.Contains(this)) o.playerGrabbing.Add(this);
		}
	}

	public int releaseOverrideView;
	public void OverrideGrabRelease(int viewID, float time)
	{
		releaseOverrideView = viewID;
		ReleaseObject();
	}

	/// <summary>While the local player holds an enemy, the item info shows its name.</summary>
	private void Update()
	{
		EnemyRigidbody e = grabbedPhysGrabObject ? grabbedPhysGrabObject.GetComponent<EnemyRigidbody>() : null;
		if (this == instance && e && ItemInfoUI.instance) ItemInfoUI.instance.ItemInfoText(null, e.enemy.EnemyParent.enemyName, true);
	}

	public void ReleaseObject()
	{
		if (grabbedStaticGrabObject) grabbedStaticGrabObject.playerGrabbing.Remove(this);
		if (grabbedPhysGrabObject) grabbedPhysGrabObject.playerGrabbing.Remove(this);
		grabbedStaticGrabObject = null;
		grabbedPhysGrabObject = null;
		grabbed = false;
	}
}

public class PhysGrabBeam : MonoBehaviour
{
	public LineRenderer lineRenderer;
	public Material lineMaterial;
	public Vector2 scrollSpeed = new(5f, 0f), originalScrollSpeed;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
	public enum Pose { Stand, Crouch, Money, Tumble }
	public PlayerAvatar playerAvatar;
	public PlayerAvatarRightArm playerAvatarRightArm;
	public PlayerEyes playerEyes;
	public PlayerCosmetics playerCosmetics;
	public Transform headLookAtTransform, headUpTransform, headSideTransform, bodyTopUpTransform, bodyTopSideTransform;
	public Transform leanTransform, tiltTransform, legTwistTransform, headBottomFlatTransform, bodyTopFlatTransform;
	public SpringQuaternion bodySpring, leanSpring, tiltSpring, legTwistSpring, lookSideSpring;
	public SpringFloat lookUpSpring;
}

public class PlayerEyes : MonoBehaviour
{
	public Transform eyeLeft, eyeRight;
}

public class PlayerAvatarRightArm : MonoBehaviour
{
	public Transform rightArmTransform, rightArmParentTransform, grabberTransform, grabberTransformTarget, grabberClawParent, grabberOrb;
	public Transform[] grabberClawChildren;
	public Light grabberLight;
	public Vector3 basePose, grabberPose, mapPose;
	public AnimationCurve grabberClawHideCurve = new(), grabberClawChildCurve = new();
	public SpringQuaternion grabberSteerSpring;
}

public class PlayerAvatarLeftArm : MonoBehaviour
{
	public Transform leftArmTransform;
	public Vector3 basePose, flashlightPose;
}

public class FlashlightController : MonoBehaviour
{
	public Transform FollowTransformClient;
	public Light spotlight;
	public Behaviour halo;
	public MeshRenderer mesh, meshShadows;
	public Transform hideTransform;
}

public class FlashlightTilt : MonoBehaviour { }

public class MapToolController : MonoBehaviour
{
	public Transform FollowTransformClient, VisualTransform, HideTransform;
	public MeshRenderer DisplayMesh;
	public GameObject LocalShadowsParent;
	public Material DisplayMaterialClient;
	public Sound SoundStart = new(), SoundStop = new();
	public bool Active;
}

public class PlayerMaterial : MonoBehaviour
{
	public Material material;
}

public class CosmeticAsset : ScriptableObject
{
	public List<CosmeticCustomCondition.Type> customTypeList = new();
}

public class CosmeticTypeAsset : ScriptableObject
{
	public List<CosmeticCustomCondition.Type> customTypeList = new();
}

public class Cosmetic : MonoBehaviour
{
	public SemiFunc.CosmeticType type;
	public CosmeticAsset cosmeticAsset;
	public CosmeticTypeAsset cosmeticTypeAsset;
}

public class PlayerCosmetics : MonoBehaviour
{
	public List<Cosmetic> cosmeticEquipped = new();
	public List<CosmeticCustomCondition> conditionsCustom = new();
}

public class CosmeticCustomCondition : MonoBehaviour
{
	public enum Type { ColorLowHealth, BottomUnderHead, TopUnderHead }
	public Type type;
	public List<Type> types = new();
}

public class CosmeticHideCondition : MonoBehaviour
{
	public List<SemiFunc.CosmeticType> cosmeticTypeList = new();
	public List<CosmeticAsset> cosmeticList = new();
	public List<CosmeticCustomCondition.Type> customList = new();
	public List<PlayerAvatarVisuals.Pose> playerPosesList = new();
}

public class CosmeticOffsetCondition : MonoBehaviour
{
	[System.Serializable]
	public class Offset
	{
		public List<SemiFunc.CosmeticType> cosmeticTypes = new();
		public List<CosmeticAsset> cosmetics = new();
		public List<CosmeticCustomCondition.Type> customTypes = new();
		public List<PlayerAvatarVisuals.Pose> playerPoses = new();
		public Vector3 position, rotation, scale = Vector3.one;
		public float lerpSpeed;
	}
	public List<Offset> offsets = new();
	public Vector3 positionDefault, rotationDefault, scaleDefault;
}

public class CosmeticSwitchCondition : MonoBehaviour
{
	[System.Serializable]
	public class Setup
	{
		public Transform transformActive, transformInactive;
		public List<SemiFunc.CosmeticType> cosmeticTypes = new();
		public List<CosmeticAsset> cosmetics = new();
		public List<CosmeticCustomCondition.Type> customTypes = new();
		public List<PlayerAvatarVisuals.Pose> playerPoses = new();
	}
	public List<Setup> setups = new();
}

public class VoiceRecorder : Behaviour
{
	public bool TransmitEnabled;
}

public class LocalVoicePlaybackProcessor
{
	public bool CaptureEnabled = true;
	public void CaptureEnabledSet(bool on) => CaptureEnabled = on;
}

/// <summary>A player's voice: each tick the game switches transmitting on while the mic is in use.</summary>
public class PlayerVoiceChat : MonoBehaviour
{
	public PlayerAvatar playerAvatar;
	public VoiceRecorder recorder;
	public LocalVoicePlaybackProcessor localVoicePlaybackProcessor = new();
	public bool MicrophoneOwnerIsLocal() => playerAvatar && playerAvatar.isLocal;

	private void Awake()
	{
		if (!recorder) recorder = gameObject.AddComponent<VoiceRecorder>();
	}

	private void Update()
	{
		TransmitEnabledTick();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void TransmitEnabledTick()
	{
		recorder.TransmitEnabled = true;
		localVoicePlaybackProcessor.CaptureEnabledSet(true);
	}
}

public class ChatUI : MonoBehaviour
{
	public static ChatUI instance;
	public TextMeshProUGUI chatText;
	public bool shown;
	private void Awake() { instance = this; }
	public void Hide() => shown = false;
	public void Show() => shown = true;
}

/// <summary>The chat: shut until the chat key opens it, then open until a message is sent.</summary>
public class ChatManager : MonoBehaviour
{
	public static ChatManager instance;
	public enum ChatState { Inactive, Active, Possessed, Send }
	public ChatState chatState;
	public string chatMessage = "";
	public bool chatActive;
	private void Awake() { instance = this; }

	public void StateSet(ChatState s) => chatState = s;

	private void Update()
	{
		if (chatState == ChatState.Inactive) StateInactive();
		else if (chatState == ChatState.Active) StateActive();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void StateInactive()
	{
		chatActive = false;
		if (SemiFunc.NoTextInputsActive() && SemiFunc.InputDown(InputKey.Chat))
		{
			StateSet(ChatState.Active);
			if (ChatUI.instance) ChatUI.instance.Show();
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void StateActive()
	{
		chatActive = true;
	}
}
