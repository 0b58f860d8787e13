using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace CtrlV;

// A copy of a player's avatar hung on a controlled character body: the copy is made from their real
// visuals (same models, same materials, same animator and the fitted spring settings), then every
// script and every physics piece is stripped off, so it only shows.

internal class Rig
{
	internal GameObject root;
	internal Animator animator;
	internal Material healthMat;
	internal Gradient healthGradient;

	// Controls the copy is wired to, found by where they were in the original, and left unset when
	// the original had no such thing.
	internal Transform headLookAt, headUp, headSide, bodyTopUp, bodyTopSide;
	internal Transform lean, tilt, legTwist, neck;
	// The collider of the player's neck grab.
	internal Collider neckShape;
	internal Transform eyeL, eyeR;
	private Quaternion eyeLRest, eyeRRest;
	// The pointing arm and the grabber's work.
	internal Transform arm, armParent, grabber, grabberTarget, clawParent, orb;
	// The left arm, lifted to shine the torch.
	private Transform leftArm;
	// The map tool, copied and switched on where the player's map is.
	private GameObject mapTool;
	private Transform mapFollow, mapDisplay;
	private Vector3 mapPose;
	private float mapScale;
	// Turning the head swings the arms with it; this keeps track of that turn.
	private float mapHeadRot;
	private bool mapWasOpen;
	// The map's own controller on the player, for its sounds.
	private MapToolController mapSource;
	private Vector3 leftBasePose, leftFlashPose, leftPose;
	private float leftHeadRot;
	private Transform[] claws;
	private Light grabberLight;
	private float grabberLightIntensity;
	private Vector3 basePose, grabberPose, poseCurrent;
	private float clawLerp, clawChildLerp, clawRotation;
	private AnimationCurve clawHideCurve, clawChildCurve;
	// The fitted settings, copied from the player's own so the copy moves the way the game moves the
	// player's models.
	internal SpringQuaternion bodySpring, leanSpring, tiltSpring, legTwistSpring, lookSideSpring, armSteerSpring;
	internal SpringFloat lookUpSpring;
	// The flashlight, copied in one piece.
	private GameObject flashlight;
	private Transform flashFollow;
	private Light spot;
	private Behaviour halo;
	private readonly List<Transform> flashTilts = new();
	// The beam, looks and all.
	private LineRenderer beam;
	private Material beamMat;
	private Vector3 beamMid;

	internal readonly List<Material> healthMats = new();
	private readonly List<Material> bodyMats = new(), eyeMats = new(), pupilMats = new(), otherMats = new();
	private readonly List<Renderer> renderers = new();
	private readonly List<bool> renderersOn = new();

	private bool shown = true;
	private float spotIntensity = 1f;
	private Vector2 beamScroll = new(5f, 0f);
	private bool sprintImpulse, crouchState, animTumbling;

	// How far the body has turned recently, for the turning pose.
	private float turnPrev, turnDiff, turnDir, turnResetTimer;
	// Leaning the body sideways into turns.
	private float sideSteer;
	// Tilting for a moment when a sprint starts or stops.
	private Vector3 tiltTarget;
	private float tiltTimer;
	private bool tiltSprint;
	// A flinch, leaning the body sideways and easing away.
	private float twitch;
	// The layer the copy's parts are switched to.
	private static int layerVisuals = -1;
	// The cosmetics, for poses to change the way they hang. The game reads the player's cosmetics
	// against where their head and body are and against what they are doing.
	private readonly List<CosHide> cosHides = new();
	private readonly List<CosOffset> cosOffsets = new();
	private readonly List<CosSwitch> cosSwitches = new();
	private readonly List<CosSignal> cosSignals = new();
	// The flat parts under the head and body, whose showing counts as a condition.
	private Transform headBottomFlat, bodyTopFlat;
	// The conditions the player's own worn cosmetics carry, in every pose.
	private readonly HashSet<CosmeticCustomCondition.Type> cosWornCustoms = new();
	// The conditions that count right now: what is worn, and what is going on.
	private readonly HashSet<CosmeticCustomCondition.Type> cosCustoms = new(), cosCustomsNext = new();
	// The pose the cosmetics were last shown, so the changes run once when it changes.
	private PlayerAvatarVisuals.Pose cosPose;
	private bool cosReady;
	private static readonly PlayerAvatarVisuals.Pose[] AllPoses =
		{ PlayerAvatarVisuals.Pose.Stand, PlayerAvatarVisuals.Pose.Crouch, PlayerAvatarVisuals.Pose.Money, PlayerAvatarVisuals.Pose.Tumble };
	private static readonly PlayerAvatarVisuals.Pose[] NoPoses = Array.Empty<PlayerAvatarVisuals.Pose>();
	private static readonly CosmeticCustomCondition.Type[] NoCustoms = Array.Empty<CosmeticCustomCondition.Type>();

	// A fitted spring's settings, so the copy moves the way the game moves the player's models.
	private static T CopySpring<T>(T s) where T : class => s switch
	{
		// Only the settings are copied, never the moving state, so the copy's springs never share
		// motion with the player's. A null spring matches neither type pattern and comes back
		// null.
		SpringQuaternion q => new SpringQuaternion { damping = q.damping, speed = q.speed,
			clamp = q.clamp, maxAngle = q.maxAngle, bounce = q.bounce } as T,
		SpringFloat f => new SpringFloat { damping = f.damping, speed = f.speed,
			clamp = f.clamp, min = f.min, max = f.max } as T,
		_ => s,
	};

	// Where a transform is, as a path of names from a root, so the same place can be found on the
	// copy of the visuals rather than on the player's own. Null when it is not under that root.
	private static string PathOf(Transform root, Transform t)
	{
		if (!t || !t.IsChildOf(root)) return null;
		List<string> parts = new();
		for (Transform c = t; c != root; c = c.parent) parts.Add(c.name);
		parts.Reverse();
		return string.Join("/", parts);
	}

	private static Transform Map(Transform srcRoot, Transform dstRoot, Transform t)
	{
		if (!t) return null;
		// IsChildOf is true for the root itself, which would give an empty path, so the root is
		// mapped directly.
		if (t == srcRoot) return dstRoot;
		string path = PathOf(srcRoot, t);
		return path != null ? dstRoot.Find(path) : null;
	}

	// Strips the script components off a copy, so it is only shown. Some cannot go before others
	// that depend on them, so up to four passes are made, and whatever is still left is disabled.
	private static void Strip(GameObject go)
	{
		for (int pass = 0; pass < 4; pass++)
		{
			MonoBehaviour[] all = go.GetComponentsInChildren<MonoBehaviour>(true);
			if (all.Length == 0) return;
			// Destroying from the end first removes later components before the earlier ones they
			// may need; a pass that finds nothing ends the loop.
			for (int i = all.Length - 1; i >= 0; i--)
				if (all[i]) UnityEngine.Object.DestroyImmediate(all[i]);
		}
		foreach (MonoBehaviour m in go.GetComponentsInChildren<MonoBehaviour>(true))
		{
			CvPlugin.Log.LogWarning($"Could not remove {m.GetType().Name} from a copy; disabling it.");
			m.enabled = false;
		}
	}

	internal static Rig Build(PlayerAvatar p, Transform parent)
	{
		PlayerAvatarVisuals src = p ? p.playerAvatarVisuals : null;
		if (!src) return null;

		if (layerVisuals < 0) layerVisuals = LayerMask.NameToLayer("PlayerVisuals");
		Rig r = new();
		// The copy is made under a switched-off holder, so none of the dressing up ever shows.
		GameObject holder = new("Ctrl+V Rig Holder");
		// Nothing instantiated under an inactive holder gets Awake or OnEnable, so the copied game
		// scripts never start before Strip removes them.
		holder.SetActive(false);

		try
		{
			// The copy is made from the player's own visuals, which also brings the fitted spring
			// settings along untouched.
			GameObject copy = UnityEngine.Object.Instantiate(src.gameObject, holder.transform);
			copy.name = "Ctrl+V Body";
			Transform srcRoot = src.transform, dst = copy.transform;
			PlayerAvatarRightArm srcArm = src.playerAvatarRightArm;

			r.headLookAt = Map(srcRoot, dst, src.headLookAtTransform);
			if (p.healthGrab)
			{
				r.neck = Map(srcRoot, dst, p.healthGrab.followTransform);
				r.neckShape = p.healthGrab.GetComponent<Collider>();
			}
			r.headUp = Map(srcRoot, dst, src.headUpTransform);
			r.headSide = Map(srcRoot, dst, src.headSideTransform);
			r.bodyTopUp = Map(srcRoot, dst, src.bodyTopUpTransform);
			r.bodyTopSide = Map(srcRoot, dst, src.bodyTopSideTransform);
			r.lean = Map(srcRoot, dst, src.leanTransform);
			r.tilt = Map(srcRoot, dst, src.tiltTransform);
			r.legTwist = Map(srcRoot, dst, src.legTwistTransform);
			if (src.playerEyes)
			{
				r.eyeL = Map(srcRoot, dst, src.playerEyes.eyeLeft);
				r.eyeR = Map(srcRoot, dst, src.playerEyes.eyeRight);
			}
			// Every tilt joint, since a torch may have more than one mesh.
			foreach (FlashlightTilt ft in src.GetComponentsInChildren<FlashlightTilt>(true))
			{
				Transform t = Map(srcRoot, dst, ft.transform);
				if (t) r.flashTilts.Add(t);
			}
			PlayerAvatarLeftArm srcLeft = src.GetComponent<PlayerAvatarLeftArm>();
			if (srcLeft)
			{
				r.leftArm = Map(srcRoot, dst, srcLeft.leftArmTransform);
				r.leftBasePose = srcLeft.basePose;
				// The torch held and shone: the same rest the player sets when the torch is out.
				r.leftFlashPose = srcLeft.flashlightPose;
				r.leftPose = srcLeft.basePose;
			}

			if (srcArm)
			{
				r.arm = Map(srcRoot, dst, srcArm.rightArmTransform);
				r.armParent = Map(srcRoot, dst, srcArm.rightArmParentTransform);
				r.grabber = Map(srcRoot, dst, srcArm.grabberTransform);
				r.grabberTarget = Map(srcRoot, dst, srcArm.grabberTransformTarget);
				r.clawParent = Map(srcRoot, dst, srcArm.grabberClawParent);
				r.orb = Map(srcRoot, dst, srcArm.grabberOrb);
				// A player with no claw children gets an empty array, never null.
				r.claws = new Transform[srcArm.grabberClawChildren?.Length ?? 0];
				for (int i = 0; i < r.claws.Length; i++)
					r.claws[i] = Map(srcRoot, dst, srcArm.grabberClawChildren[i]);
				Transform gl = Map(srcRoot, dst, srcArm.grabberLight ? srcArm.grabberLight.transform : null);
				r.grabberLight = gl ? gl.GetComponent<Light>() : null;
				// A light that was off or dim at copy time still gets at least 0.5 when the claws
				// are fully out.
				r.grabberLightIntensity = srcArm.grabberLight ? Mathf.Max(srcArm.grabberLight.intensity, 0.5f) : 1f;

				r.basePose = srcArm.basePose;
				r.grabberPose = srcArm.grabberPose;
				r.poseCurrent = srcArm.basePose;
				r.clawHideCurve = srcArm.grabberClawHideCurve;
				r.clawChildCurve = srcArm.grabberClawChildCurve;
				r.armSteerSpring = CopySpring(srcArm.grabberSteerSpring);
			}

			// The fitted settings, so it all moves the way the game moves the player's models.
			r.bodySpring = CopySpring(src.bodySpring) ?? new SpringQuaternion { speed = 15f, damping = 0.6f };
			r.leanSpring = CopySpring(src.leanSpring);
			r.tiltSpring = CopySpring(src.tiltSpring);
			r.legTwistSpring = CopySpring(src.legTwistSpring);
			r.lookSideSpring = CopySpring(src.lookSideSpring);
			r.lookUpSpring = CopySpring(src.lookUpSpring);
			// Where the player's torch is held, on the copy.
			Transform flashFollowSrc = p.flashlightController
				? Map(srcRoot, dst, p.flashlightController.FollowTransformClient) : null;

			// The cosmetics, for poses to change the way they hang.
			r.ReadCosmetics(src, copy.transform);

			// The parts' own material links are emptied, so nothing points the copy back at the
			// player's materials.
			foreach (PlayerMaterial pm in copy.GetComponentsInChildren<PlayerMaterial>(true)) pm.material = null;

			// No game script is wanted on the copy.
			Strip(copy);
			// What is left can bind the copy to the player's avatar and pull it about.
			foreach (Joint j in copy.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(j);
			foreach (Rigidbody b in copy.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(b);
			foreach (Collider c in copy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
			// The copy stays silent.
			foreach (AudioSource asrc in copy.GetComponentsInChildren<AudioSource>(true)) asrc.enabled = false;
			foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
				ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

			Dictionary<Material, Material> mats = new();
			foreach (Renderer rend in copy.GetComponentsInChildren<Renderer>(true))
			{
				// Particle, line and trail renderers are left as they are.
				if (rend is ParticleSystemRenderer || rend is LineRenderer || rend is TrailRenderer) continue;
				rend.gameObject.layer = layerVisuals;
				rend.shadowCastingMode = ShadowCastingMode.On;
				Material[] shared = rend.sharedMaterials;
				for (int i = 0; i < shared.Length; i++)
				{
					// Empty material slots stay empty.
					if (!shared[i]) continue;
					// Every material is its own instance, since the overlay and the health shine
					// would otherwise change them for every use, including the player's own.
					if (!mats.TryGetValue(shared[i], out Material m))
					{
						m = new Material(shared[i]) { name = shared[i].name };
						mats[shared[i]] = m;
						string name = shared[i].name;
						if (name.StartsWith("Player Avatar - Health") && !name.Contains("Shadow"))
							r.healthMats.Add(m);
						else if (name.StartsWith("Player Avatar - Eye"))
							r.eyeMats.Add(m);
						else if (name.StartsWith("Player Avatar - Pupil"))
							r.pupilMats.Add(m);
						else if (m.HasProperty("_ColorOverlayAmount"))
							r.bodyMats.Add(m);
						else
							r.otherMats.Add(m);
					}
					shared[i] = m;
				}
				rend.sharedMaterials = shared;
				r.renderers.Add(rend);
				// This records whether each renderer was on at build time, so that
				// SetVisible(true) turns back on only those renderers.
				r.renderersOn.Add(rend.enabled);
			}
			// The overlay starts off.
			foreach (Material m in mats.Values)
				if (m.HasProperty("_ColorOverlayAmount")) m.SetFloat("_ColorOverlayAmount", 0f);

			// When several health materials are found, the first one is used.
			r.healthMat = r.healthMats.Count > 0 ? r.healthMats[0] : null;
			CvPlugin.Debug($"[Ctrl+V] copied {p.playerName}: {mats.Count} materials, health light: " +
				(r.healthMats.Count > 0 ? string.Join(", ", r.healthMats.Select(x => x.name)) : "NONE"));
			r.healthGradient = p.playerHealth ? p.playerHealth.healthMaterialColor : null;

			// Off until the grabber is used, as it is on the real arm.
			if (r.clawParent) r.clawParent.gameObject.SetActive(false);
			if (r.grabberLight) r.grabberLight.intensity = 0f;
			// The orb is always shown.
			if (r.orb) r.orb.gameObject.SetActive(true);

			// The eyes' rests, and the head looking straight ahead.
			if (r.eyeL) r.eyeLRest = r.eyeL.localRotation;
			if (r.eyeR) r.eyeRRest = r.eyeR.localRotation;
			if (r.headLookAt) r.headLookAt.localRotation = Quaternion.identity;

			dst.SetParent(parent, false);
			dst.localPosition = Vector3.zero;
			dst.localRotation = Quaternion.identity;
			// The copy is scaled back to the avatar's own size, against whatever scale the body it
			// hangs under has.
			Vector3 parentScale = parent.lossyScale, avatarScale = srcRoot.lossyScale;
			// Example: an avatar with scale 1 under a body with lossy scale 2 gets a local scale
			// of 0.5. The 0.0001 floor keeps a zero parent scale from dividing by zero.
			dst.localScale = new Vector3(avatarScale.x / Mathf.Max(parentScale.x, 0.0001f),
				avatarScale.y / Mathf.Max(parentScale.y, 0.0001f),
				avatarScale.z / Mathf.Max(parentScale.z, 0.0001f));

			// The animation's events are passed on to the body.
			copy.AddComponent<CvAnimEvents>().body = parent.GetComponent<CvBody>();

			r.animator = copy.GetComponent<Animator>();
			r.root = copy;

			r.BuildFlashlight(p, flashFollowSrc);
			// The map tool, where the player itself keeps one.
			if (srcArm) r.mapPose = srcArm.mapPose;
			Transform mapFollowSrc = p.mapToolController
				? Map(srcRoot, dst, p.mapToolController.FollowTransformClient) : null;
			r.BuildMap(p, mapFollowSrc);
			r.BuildBeam(p);

			// The copy goes on once all of it is in place.
			copy.SetActive(true);
			// The animator is woken by hand and laid out at once.
			if (r.animator && copy.activeInHierarchy)
			{
				r.animator.enabled = true;
				// Kept animating even when it is out of view.
				r.animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
				// Rebind ties the animator to the copy's own bones once the copy is active, and
				// Update(0) lays out the first pose before it is drawn.
				r.animator.Rebind();
				r.animator.Update(0f);
			}
			return r;
		}
		catch (Exception e)
		{
			CvPlugin.Log.LogError($"Could not copy {(p ? p.playerName : "?")}: {e}");
			r.Destroy();
			return null;
		}
		finally
		{
			// The copy is reparented under the body before anything can go wrong late in the
			// build. If an earlier step fails, destroying the holder also removes the copy still
			// under it.
			UnityEngine.Object.Destroy(holder);
		}
	}

	// The torch, copied in one piece: its mesh, its light, its halo and the parts it tilts to keep
	// level, so it is the torch of that player's build rather than the game's own.
	private void BuildFlashlight(PlayerAvatar p, Transform follow)
	{
		FlashlightController srcF = p.flashlightController;
		if (!srcF || !follow) return;

		GameObject holder = new("Ctrl+V Flashlight Holder");
		holder.SetActive(false);
		GameObject copy = UnityEngine.Object.Instantiate(srcF.gameObject, holder.transform);
		copy.name = "Ctrl+V Flashlight";
		Transform src = srcF.transform;
		Transform mesh = Map(src, copy.transform, srcF.mesh ? srcF.mesh.transform : null);
		Transform meshShadows = Map(src, copy.transform, srcF.meshShadows ? srcF.meshShadows.transform : null);
		Transform spotT = Map(src, copy.transform, srcF.spotlight ? srcF.spotlight.transform : null);
		Transform hide = Map(src, copy.transform, srcF.hideTransform);
		Transform haloT = Map(src, copy.transform, srcF.halo ? srcF.halo.transform : null);
		// Whatever the player's torch levels itself with, whether that is the one mesh or several.
		foreach (FlashlightTilt ft in srcF.GetComponentsInChildren<FlashlightTilt>(true))
		{
			Transform t = Map(src, copy.transform, ft.transform);
			// These are added to the tilt joints already found on the avatar copy, so Level turns
			// both sets.
			if (t) flashTilts.Add(t);
		}
		CvPlugin.Debug($"[Ctrl+V] flashlight: {flashTilts.Count} tilt joints, arm pose {leftFlashPose}");
		// Only the looks are kept.
		Strip(copy);
		// Nothing on it collides or sounds.
		foreach (Collider c in copy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
		foreach (AudioSource a in copy.GetComponentsInChildren<AudioSource>(true)) a.enabled = false;

		// The hide offset is undone, so the torch shows where it is held.
		if (hide) { hide.localPosition = Vector3.zero; hide.localRotation = Quaternion.identity; }
		// The shadow-only mesh is not needed.
		if (meshShadows) meshShadows.gameObject.SetActive(false);
		// Every renderer on the visuals layer, casting shadows and switched on.
		foreach (Renderer rend in copy.GetComponentsInChildren<Renderer>(true))
		{
			if (rend is ParticleSystemRenderer) continue;
			rend.gameObject.layer = layerVisuals;
			rend.shadowCastingMode = ShadowCastingMode.On;
			rend.enabled = true;
		}
		// The mesh is shown.
		if (mesh) mesh.gameObject.SetActive(true);

		spot = spotT ? spotT.GetComponent<Light>() : null;
		// The halo, found by the type of the player's own halo.
		if (srcF.halo && haloT)
			foreach (Behaviour b in haloT.GetComponents<Behaviour>())
				if (b.GetType() == srcF.halo.GetType()) halo = b;
		// The intensity its other scripts hold it to.
		if (srcF.spotlight && srcF.spotlight.intensity > 0.1f) spotIntensity = srcF.spotlight.intensity;

		// The world position is kept; FlashlightFollow moves it to the hand every frame.
		copy.transform.SetParent(root.transform, true);
		UnityEngine.Object.Destroy(holder);
		flashlight = copy;
		flashFollow = follow;
	}

	// The map tool, copied from the player's own so it is the map of that player's build and has
	// that player's own display: copied in one piece, with the scripts stripped off.
	private void BuildMap(PlayerAvatar p, Transform follow)
	{
		MapToolController srcMap = p.mapToolController;
		// The tool's parent is what gets copied, so a map with no parent is skipped.
		if (!srcMap || !follow || !srcMap.transform.parent) return;

		Transform srcParent = srcMap.transform.parent;
		GameObject holder = new("Ctrl+V Map Holder");
		holder.SetActive(false);
		// The tool's whole tree is copied, so whatever else is mounted on it comes along.
		GameObject copy = UnityEngine.Object.Instantiate(srcParent.gameObject, holder.transform);
		copy.name = "Ctrl+V Map";
		Transform visual = Map(srcParent, copy.transform, srcMap.VisualTransform);
		Transform hide = Map(srcParent, copy.transform, srcMap.HideTransform);
		Transform display = Map(srcParent, copy.transform, srcMap.DisplayMesh ? srcMap.DisplayMesh.transform : null);
		Transform shadows = Map(srcParent, copy.transform, srcMap.LocalShadowsParent ? srcMap.LocalShadowsParent.transform : null);

		// Only the looks are kept.
		Strip(copy);
		foreach (Collider c in copy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
		foreach (AudioSource a in copy.GetComponentsInChildren<AudioSource>(true)) a.enabled = false;
		// The hide rotation is undone.
		if (hide) hide.localRotation = Quaternion.identity;
		// The shadow-only parts are not needed.
		if (shadows) shadows.gameObject.SetActive(false);
		if (visual) visual.gameObject.SetActive(true);
		// The display's own material is put back to what the player's own map's is showing with,
		// since the copy's own script is stripped and will not change it.
		if (display && srcMap.DisplayMaterialClient)
		{
			MeshRenderer dm = display.GetComponent<MeshRenderer>();
			if (dm) dm.sharedMaterial = srcMap.DisplayMaterialClient;
		}
		// On the visuals layer, casting shadows.
		foreach (Renderer rend in copy.GetComponentsInChildren<Renderer>(true))
		{
			if (rend is ParticleSystemRenderer) continue;
			rend.gameObject.layer = layerVisuals;
			rend.shadowCastingMode = ShadowCastingMode.On;
		}
		copy.transform.SetParent(root.transform, true);
		UnityEngine.Object.Destroy(holder);
		// The holder's deferred Destroy no longer reaches the copy, since the copy has already
		// been moved under the root.
		copy.SetActive(false);  // switched on and off as it is taken out and put away

		mapTool = copy;
		mapFollow = follow;
		// The display's own surface; the tool's own root where there is no display.
		mapDisplay = display ? display : copy.transform;
		mapSource = srcMap;
	}

	// A point on the copy's map display; ahead of the copy where there is no display.
	internal Vector3 MapDisplayPoint => mapDisplay
		? mapDisplay.position : root.transform.position + root.transform.forward * 0.4f + Vector3.up;

	// The map tool, taken out and put away where the player's own is.
	internal void MapFollow(CvBody b, float dt)
	{
		if (!mapTool || !mapFollow) return;
		// Out while this body has its map open, is shown and is on its feet.
		bool want = b.mapOpen && shown && !b.Tumbling;
		// The tool's own sound where it is taken out and put away.
		if (want != mapWasOpen)
		{
			mapWasOpen = want;
			Sound s = mapSource ? (want ? mapSource.SoundStart : mapSource.SoundStop) : null;
			if (s != null) s.Play(mapFollow.position);
		}
		// The map opens over 0.25 s and closes over about 0.17 s. SmoothStep eases the scale at
		// both ends.
		mapScale = Mathf.MoveTowards(mapScale, want ? 1f : 0f, (want ? 4f : 6f) * dt);
		// Grown in and out, and hidden once it is all but gone.
		bool visible = mapScale > 0.01f;
		if (mapTool.activeSelf != visible) mapTool.SetActive(visible);
		if (!visible) return;
		mapTool.transform.position = mapFollow.position;
		mapTool.transform.rotation = mapFollow.rotation;
		mapTool.transform.localScale = mapFollow.localScale * Mathf.SmoothStep(0f, 1f, mapScale);
	}

	// The beam between the grabber and what it holds, copied from the player's own line renderer
	// where it has one; hidden until the beam is on.
	private void BuildBeam(PlayerAvatar p)
	{
		PhysGrabBeam src = p.physGrabber ? p.physGrabber.physGrabBeamComponent : null;
		LineRenderer srcLine = src ? src.lineRenderer : null;
		GameObject go = new("Ctrl+V Beam");
		go.transform.SetParent(root.transform, false);
		beam = go.AddComponent<LineRenderer>();
		// Twenty points make up the curve drawn by Beam.
		beam.positionCount = 20;
		beam.useWorldSpace = true;
		beam.enabled = false;
		beam.shadowCastingMode = ShadowCastingMode.Off;
		if (srcLine)
		{
			beamMat = new Material(src.lineMaterial ? src.lineMaterial : srcLine.sharedMaterial);
			beam.sharedMaterial = beamMat;
			beam.widthCurve = srcLine.widthCurve;
			beam.widthMultiplier = srcLine.widthMultiplier;
			beam.colorGradient = srcLine.colorGradient;
			beam.textureMode = srcLine.textureMode;
			beam.numCapVertices = srcLine.numCapVertices;
			beam.alignment = srcLine.alignment;
			go.layer = srcLine.gameObject.layer;
			// The original scroll speed is preferred. The current speed is used only when the
			// original is zero.
			beamScroll = src.originalScrollSpeed != Vector2.zero ? src.originalScrollSpeed : src.scrollSpeed;
		}
		else
		{
			beam.widthMultiplier = 0.05f;
			beam.sharedMaterial = beamMat = new Material(Shader.Find("Sprites/Default"));
			beam.startColor = beam.endColor = new Color(0.4f, 0.9f, 1f, 0.8f);
		}
	}

	internal void Destroy()
	{
		if (root) UnityEngine.Object.Destroy(root);
		// Materials made with new Material are not freed along with the root, so each is destroyed
		// here.
		foreach (Material m in bodyMats) if (m) UnityEngine.Object.Destroy(m);
		foreach (Material m in eyeMats) if (m) UnityEngine.Object.Destroy(m);
		foreach (Material m in pupilMats) if (m) UnityEngine.Object.Destroy(m);
		foreach (Material m in healthMats) if (m) UnityEngine.Object.Destroy(m);
		foreach (Material m in otherMats) if (m) UnityEngine.Object.Destroy(m);
		if (beamMat) UnityEngine.Object.Destroy(beamMat);
	}

	// Shown or hidden, keeping which renderers were on.
	internal void SetVisible(bool v)
	{
		for (int i = 0; i < renderers.Count; i++)
			if (renderers[i]) renderers[i].enabled = v && renderersOn[i];
		shown = v;
		// Hiding switches the torch off as well. Only FlashlightTick switches it back on.
		if (flashlight && !v) flashlight.SetActive(false);
	}

	internal void Twitch(float amount) => twitch += amount;

	// A few animator updates at once, so a copy only just turned on takes up its pose straight away
	// rather than easing into it over the next frames.
	internal void Settle(CvBody b, Vector3 velocity)
	{
		if (!animator || !animator.isActiveAndEnabled) return;
		// Four steps of 0.15 s move the animator 0.6 s ahead, and the springs 0.4 s.
		for (int i = 0; i < 4; i++)
		{
			Animate(b, velocity, 0.1f);
			animator.Update(0.15f);
		}
	}

	// Whether the player wears any of the given cosmetic types or cosmetics.
	private static bool Wears(PlayerCosmetics pc, List<SemiFunc.CosmeticType> types,
		List<CosmeticAsset> assets)
	{
		if (!pc) return false;
		if (types != null)
			foreach (SemiFunc.CosmeticType ty in types)
				if (pc.cosmeticEquipped.Exists(c => c && c.type == ty)) return true;
		if (assets != null)
			foreach (CosmeticAsset a in assets)
				if (pc.cosmeticEquipped.Exists(c => c && c.cosmeticAsset == a)) return true;
		return false;
	}

	/// <summary>
	/// Null or empty lists become one shared empty array, so Holds can loop over them without a
	/// null check.
	/// </summary>
	private static CosmeticCustomCondition.Type[] Arr(List<CosmeticCustomCondition.Type> l) =>
		l is { Count: > 0 } ? l.ToArray() : NoCustoms;

	private static PlayerAvatarVisuals.Pose[] Arr(List<PlayerAvatarVisuals.Pose> l) => l is { Count: > 0 } ? l.ToArray() : NoPoses;

	// Whether a rule applies right now: something the player wears asks for it, or what is going
	// on marks it, or the pose is one the rule shows in.
	private bool Holds(bool worn, CosmeticCustomCondition.Type[] customs, PlayerAvatarVisuals.Pose[] poses,
		PlayerAvatarVisuals.Pose pose)
	{
		if (worn) return true;
		foreach (CosmeticCustomCondition.Type t in customs) if (cosCustoms.Contains(t)) return true;
		return Array.IndexOf(poses, pose) >= 0;
	}

	// Takes down the player's pose-sensitive cosmetics.
	private void ReadCosmetics(PlayerAvatarVisuals src, Transform copy)
	{
		PlayerCosmetics pc = src.playerCosmetics;
		if (pc)
		{
			foreach (Cosmetic c in pc.cosmeticEquipped)
				if (c)
				{
					if (c.cosmeticAsset && c.cosmeticAsset.customTypeList != null)
						cosWornCustoms.UnionWith(c.cosmeticAsset.customTypeList);
					if (c.cosmeticTypeAsset && c.cosmeticTypeAsset.customTypeList != null)
						cosWornCustoms.UnionWith(c.cosmeticTypeAsset.customTypeList);
				}
			// Low health counts as worn when the player's own conditions carry it, even with no
			// worn cosmetic naming it.
			if (pc.conditionsCustom.Exists(x => x != null && x.type == CosmeticCustomCondition.Type.ColorLowHealth))
				cosWornCustoms.Add(CosmeticCustomCondition.Type.ColorLowHealth);
		}
		// What is going on right now also counts: parts that signal conditions while they are shown,
		// and the flat parts under the head and body.
		foreach (CosmeticCustomCondition c in copy.GetComponentsInChildren<CosmeticCustomCondition>(true))
			if (c.types is { Count: > 0 })
				cosSignals.Add(new CosSignal { t = c.transform, types = c.types.ToArray() });
		headBottomFlat = Map(src.transform, copy, src.headBottomFlatTransform);
		bodyTopFlat = Map(src.transform, copy, src.bodyTopFlatTransform);
		// Put away by pose.
		foreach (CosmeticHideCondition h in copy.GetComponentsInChildren<CosmeticHideCondition>(true))
			cosHides.Add(new CosHide
			{
				t = h.transform,
				worn = Wears(pc, h.cosmeticTypeList, h.cosmeticList),
				customs = Arr(h.customList),
				poses = Arr(h.playerPosesList),
			});
		// Moved where the pose puts it, from its own place for the pose.
		CosmeticOffsetCondition[] srcOffs = src.GetComponentsInChildren<CosmeticOffsetCondition>(true);
		CosmeticOffsetCondition[] dstOffs = copy.GetComponentsInChildren<CosmeticOffsetCondition>(true);
		for (int i = 0; i < dstOffs.Length; i++)
		{
			CosmeticOffsetCondition dst = dstOffs[i];
			// The copy's offset parts are paired with the player's by index, and only when both
			// counts match. A zero default scale is read as unset, and then the copy's own current
			// transform is used.
			CosmeticOffsetCondition so = i < srcOffs.Length && srcOffs.Length == dstOffs.Length
				? srcOffs[i] : null;
			CosOffset o = new() { t = dst.transform };
			if (so && so.scaleDefault != Vector3.zero)
			{
				o.pDef = so.positionDefault;
				o.rDef = so.rotationDefault;
				o.sDef = so.scaleDefault;
			}
			else
			{
				o.pDef = dst.transform.localPosition;
				o.rDef = dst.transform.localEulerAngles;
				o.sDef = dst.transform.localScale;
			}
			List<CosRule> rules = new();
			if (dst.offsets != null)
				foreach (CosmeticOffsetCondition.Offset of in dst.offsets)
					if (of != null)
						rules.Add(new CosRule
						{
							worn = Wears(pc, of.cosmeticTypes, of.cosmetics),
							customs = Arr(of.customTypes),
							poses = Arr(of.playerPoses),
							offset = of,
						});
			o.rules = rules.ToArray();
			cosOffsets.Add(o);
		}
		// Between parts, and between settings under one part.
		foreach (CosmeticSwitchCondition sc in copy.GetComponentsInChildren<CosmeticSwitchCondition>(true))
		{
			if (sc.setups == null) continue;
			foreach (CosmeticSwitchCondition.Setup su in sc.setups)
				if (su != null && (su.transformActive || su.transformInactive))
					cosSwitches.Add(new CosSwitch
					{
						on = su.transformActive,
						off = su.transformInactive,
						rule = new CosRule
						{
							worn = Wears(pc, su.cosmeticTypes, su.cosmetics),
							customs = Arr(su.customTypes),
							poses = Arr(su.playerPoses),
						},
					});
		}
		CvPlugin.Debug($"[Ctrl+V] pose cosmetics: {cosHides.Count} hide, {cosOffsets.Count} offset, " +
			$"{cosSwitches.Count} switch, {cosSignals.Count} signal, worn conditions: " +
			string.Join(", ", cosWornCustoms));
	}

	// Rebuilds the set of conditions that currently count and says whether it changed.
	private bool UpdateCustoms()
	{
		cosCustomsNext.Clear();
		cosCustomsNext.UnionWith(cosWornCustoms);
		foreach (CosSignal si in cosSignals)
			if (si.t && si.t.gameObject.activeInHierarchy)
				cosCustomsNext.UnionWith(si.types);
		// Read off whether the flat parts are shown.
		if (headBottomFlat && headBottomFlat.gameObject.activeInHierarchy)
			cosCustomsNext.Add(CosmeticCustomCondition.Type.BottomUnderHead);
		if (bodyTopFlat && bodyTopFlat.gameObject.activeInHierarchy)
			cosCustomsNext.Add(CosmeticCustomCondition.Type.TopUnderHead);
		// The two sets are double buffered, so a tick where nothing changes returns false and the
		// rules are not checked again.
		if (cosCustomsNext.SetEquals(cosCustoms)) return false;
		cosCustoms.Clear();
		cosCustoms.UnionWith(cosCustomsNext);
		return true;
	}

	// Puts the cosmetics where the pose wants them: the first time snaps, a change of pose eases.
	private void CosmeticsTick(PlayerAvatarVisuals.Pose pose, float dt)
	{
		bool instant = !cosReady;
		cosReady = true;
		// The single | is meant: UpdateCustoms must run every tick to refresh the condition set,
		// even on the first tick when instant already decides the result. It binds tighter than
		// ||, so this reads (UpdateCustoms() | instant) || pose != cosPose.
		bool recheck = UpdateCustoms() | instant || pose != cosPose;
		cosPose = pose;
		AssetManager am = AssetManager.instance;
		// Switches go by the parts' active state.
		if (recheck)
			foreach (CosSwitch w in cosSwitches)
			{
				bool on = Holds(w.rule.worn, w.rule.customs, w.rule.poses, pose);
				// The on part shows while the rule holds, and the off part shows while it does
				// not.
				if (w.on && w.on.gameObject.activeSelf != on) w.on.gameObject.SetActive(on);
				if (w.off && w.off.gameObject.activeSelf == on) w.off.gameObject.SetActive(!on);
			}
		foreach (CosHide h in cosHides)
		{
			if (!h.t) continue;
			if (recheck) h.hidden = Holds(h.worn, h.customs, h.poses, pose);
			if (instant)
			{
				h.lerp = h.hidden ? 0f : 1f;
				h.t.localScale = Vector3.one * h.lerp;
			}
			else if (!h.hidden && h.lerp < 1f)
			{
				// Parts pop back in over about 0.33 s and shrink away over 0.2 s. Without the
				// AssetManager, the ease is linear.
				h.lerp = Mathf.Clamp01(h.lerp + 3f * dt);
				h.t.localScale = Vector3.one * (am ? am.animationCurvePopOut.Evaluate(h.lerp) : h.lerp);
			}
			else if (h.hidden && h.lerp > 0f)
			{
				h.lerp = Mathf.Clamp01(h.lerp - 5f * dt);
				h.t.localScale = Vector3.one * (am ? am.animationCurveEaseInOut.Evaluate(h.lerp) : h.lerp);
			}
		}
		foreach (CosOffset o in cosOffsets)
		{
			if (!o.t) continue;
			CosmeticOffsetCondition.Offset cur = o.cur;
			if (recheck)
			{
				cur = null;
				foreach (CosRule ru in o.rules)
					if (Holds(ru.worn, ru.customs, ru.poses, pose)) { cur = ru.offset; break; }
			}
			if (instant || cur != o.cur)
			{
				o.cur = cur;
				// Easing starts from wherever the part is now, so a change partway through an ease
				// carries on from there without a jump.
				o.pPrev = o.t.localPosition;
				o.rPrev = o.t.localEulerAngles;
				o.sPrev = o.t.localScale;
				o.pNew = cur != null ? cur.position : o.pDef;
				o.rNew = cur != null ? cur.rotation : o.rDef;
				o.sNew = cur != null ? cur.scale : o.sDef;
				// A rule with no speed of its own keeps the last speed used, which starts at 3 per
				// second.
				if (cur is { lerpSpeed: > 0f }) o.speed = cur.lerpSpeed;
				o.lerp = instant ? 1f : 0f;
				if (instant)
				{
					o.t.localPosition = o.pNew;
					o.t.localRotation = Quaternion.Euler(o.rNew);
					o.t.localScale = o.sNew;
				}
			}
			if (o.lerp < 1f)
			{
				o.lerp += o.speed * dt;
				// The pop-out curve can overshoot, so unclamped lerps are used. Without the curve,
				// the progress is clamped to 0..1.
				float t = am ? am.animationCurvePopOut.Evaluate(o.lerp) : Mathf.Clamp01(o.lerp);
				o.t.localPosition = Vector3.LerpUnclamped(o.pPrev, o.pNew, t);
				o.t.localRotation = Quaternion.LerpUnclamped(Quaternion.Euler(o.rPrev), Quaternion.Euler(o.rNew), t);
				o.t.localScale = Vector3.LerpUnclamped(o.sPrev, o.sNew, t);
			}
		}
	}

	/// <summary>
	/// The turn is carried over so a freshly built copy does not read its first frame as a sudden
	/// turn. The arm pose is carried over so the arm does not snap back to rest.
	/// </summary>
	internal void CopyPoseFrom(Rig o)
	{
		if (o == null) return;
		turnPrev = o.turnPrev;
		poseCurrent = o.poseCurrent;
	}

	// The overlay on the avatar: body, eyes and pupils painted their own colours at the same
	// strength.
	internal void Flash(float amount, Color color)
	{
		foreach (Material m in bodyMats)
		{
			m.SetColor("_ColorOverlay", color);
			m.SetFloat("_ColorOverlayAmount", amount);
		}
		foreach (Material m in eyeMats)
		{
			m.SetColor("_ColorOverlay", Color.white);
			m.SetFloat("_ColorOverlayAmount", amount);
		}
		foreach (Material m in pupilMats)
		{
			m.SetColor("_ColorOverlay", Color.black);
			m.SetFloat("_ColorOverlayAmount", amount);
		}
	}

	// The copy's own whole-body position and rotation under the body it hangs on.
	internal void Pose(Vector3 localPosition, Quaternion localRotation)
	{
		if (!root) return;
		root.transform.localPosition = localPosition;
		root.transform.localRotation = localRotation;
	}

	internal void Animate(CvBody b, Vector3 velocity, float dt)
	{
		if (!root) return;
		Vector3 flat = new(velocity.x, 0f, velocity.z);
		float speed = flat.magnitude;
		bool moving = speed > 0.35f;
		// Moving starts above 0.35 m/s. Sprinting starts above 3.4 m/s, and never while crouched.
		bool sprint = speed > 3.4f && !b.crouching;
		Transform orient = root.transform;
		Transform yawSource = orient.parent ? orient.parent : orient;

		// How far the body has turned, held for a moment once it stops.
		float y = yawSource.eulerAngles.y, change = Quaternion.Angle(Quaternion.Euler(0, turnPrev, 0), Quaternion.Euler(0, y, 0));
		// turnDiff is the angle turned since the last frame. It is held for 0.2 s after the
		// turning stops, so the Turning flag and the side lean do not flicker.
		if (change != 0) { turnResetTimer = 0.2f; turnDiff = change; }
		else if (turnResetTimer > 0 && (turnResetTimer -= dt) <= 0) turnDiff = 0f;
		// A jump of 180 degrees or more is a wrap across 0/360 and leaves turnDir as it was.
		// Example: 359 to 1 gives a delta of 358, so it is skipped.
		float delta = turnPrev - y;
		if (Mathf.Abs(delta) < 180f && delta != 0f) turnDir = Mathf.Sign(delta);
		turnPrev = y;

		if (animator && b.Tumbling)
		{
			// The tumble is started once, and everything else is switched off under it.
			if (!animTumbling)
			{
				animator.SetTrigger("TumblingImpulse");
				animTumbling = true;
			}
			animator.SetBool("Tumbling", true);
			animator.SetBool("TumblingMove", b.TumbleMoving);
			animator.SetBool("Crouching", true);
			animator.SetBool("Crawling", true);
			animator.SetBool("Grabbing", false);
			animator.SetBool("Moving", false);
			animator.SetBool("Turning", false);
			animator.SetBool("Sprinting", false);
			animator.SetBool("Sliding", false);
			animator.SetBool("Jumping", false);
			animator.SetBool("Falling", false);
			animator.speed = 1f;
			sprintImpulse = false;
		}
		else if (animator)
		{
			animTumbling = false;
			animator.SetBool("Tumbling", false);
			animator.SetBool("TumblingMove", false);
			// The map only counts as grabbing when a map tool was copied.
			animator.SetBool("Grabbing", b.beamOn || (b.mapOpen && mapTool));
			animator.SetBool("Crouching", b.crouching);
			animator.SetBool("Crawling", false);
			animator.SetBool("Moving", moving);
			animator.SetBool("Turning", !moving && Mathf.Abs(turnDiff) > 0.5f);
			// The sprint is started with its impulse once, as on the player's own.
			if (sprint)
			{
				if (!sprintImpulse) animator.SetTrigger("SprintingImpulse");
				animator.SetBool("Sprinting", true);
				sprintImpulse = true;
			}
			else
			{
				animator.SetBool("Sprinting", false);
				sprintImpulse = false;
			}
			animator.SetBool("Sliding", false);
			animator.SetBool("Jumping", b.JumpRising);
			animator.SetBool("Falling", b.Airborne && !b.JumpRising);
			// Bigger strides as the body picks up speed.
			if (sprint) animator.speed = Mathf.Clamp(speed / 5f, 0.7f, 1.3f);
			else if (moving) animator.speed = Mathf.Clamp(speed / (b.crouching ? 1.4f : 2.6f), 0.6f, 1.25f);
			else animator.speed = 1f;
		}

		crouchState = b.crouching;

		// The cosmetics, for the pose the body is in.
		CosmeticsTick(b.Tumbling ? PlayerAvatarVisuals.Pose.Tumble
			: b.crouching ? PlayerAvatarVisuals.Pose.Crouch : PlayerAvatarVisuals.Pose.Stand, dt);

		// The head turns towards where the body looks, and back to straight ahead when it looks
		// nowhere.
		if (headLookAt)
		{
			if (b.hasLookPoint)
			{
				Vector3 d = b.lookPoint - headLookAt.position;
				// Held within 40 degrees of where the body faces.
				if (d.sqrMagnitude > 0.01f)
				{
					d = SemiFunc.ClampDirection(d, orient.forward, 40f);
					headLookAt.rotation = Quaternion.Slerp(headLookAt.rotation, Quaternion.LookRotation(d), 8f * dt);
				}
			}
			else headLookAt.localRotation = Quaternion.Slerp(headLookAt.localRotation, Quaternion.identity, 6f * dt);
		}

		// How far up it is looking, from where the look point is and where the head points.
		float headUpTarget = 0f;
		if (b.hasLookPoint && headLookAt)
		{
			Vector3 d = b.lookPoint - headLookAt.position;
			// Looking up gives a negative pitch. Example: a point 1 m up and 1 m away is atan2(1,
			// 1) = 45 degrees, so the pitch is -45 before it is blended with the head's own pitch.
			headUpTarget = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
		}
		float headLook = headLookAt ? headLookAt.localEulerAngles.x : 0f;
		// localEulerAngles runs 0..360, so 350 is turned into -10.
		if (headLook > 90f) headLook -= 360f;
		if (b.crouching) headUpTarget *= 0.75f;
		// Standing allows -75..85 degrees. Crouched, the target is first scaled by 0.75 and then
		// allowed only -40..40.
		headUpTarget = Mathf.Clamp(headUpTarget * 0.5f + headLook * 0.5f,
			b.crouching ? -40f : -75f, b.crouching ? 40f : 85f);
		float headPitch = lookUpSpring != null ? SemiFunc.SpringFloatGet(lookUpSpring, headUpTarget, dt) : headUpTarget;
		if (headUp) headUp.localRotation = Quaternion.Euler(headPitch * 0.5f, 0f, 0f);
		if (bodyTopUp) bodyTopUp.localRotation = Quaternion.Euler(headPitch * 0.25f, 0f, 0f);

		// Leaning into turns, and the head twisting back towards the body but not all the way.
		float turnTarget = turnDiff > 1f ? Mathf.Clamp(turnDiff * 5f * -turnDir, -100f, 100f) : 0f;
		sideSteer = Mathf.Lerp(sideSteer, turnTarget, 20f * dt);
		float headSideY = headLookAt ? headLookAt.localRotation.eulerAngles.y : 0f;
		Quaternion sideTarget = Quaternion.Slerp(Quaternion.identity,
			Quaternion.Euler(0f, headSideY + sideSteer, 0f), 0.5f);
		Quaternion side = lookSideSpring != null ? SemiFunc.SpringQuaternionGet(lookSideSpring, sideTarget, dt) : sideTarget;
		if (headSide) headSide.localRotation = side;
		if (bodyTopSide) bodyTopSide.localRotation = Quaternion.Slerp(Quaternion.identity, side, 0.5f);

		// Leaning a little into the way it moves; a sprint starting or stopping tilts the body for a
		// moment.
		Vector3 leanAngles = Vector3.zero;
		if (speed > 0.1f)
		{
			Vector3 local = orient.InverseTransformDirection(flat.normalized);
			if (local.z < -0.5f) leanAngles.x = -3f;
			if (local.z > 0.5f) leanAngles.x = 3f;
			if (local.x > 0.5f) leanAngles.z = -3f;
			if (local.x < -0.5f) leanAngles.z = 3f;
		}
		if (tiltSprint != sprint)
		{
			tiltTimer = 0.25f;
			// tiltTarget is built from the plain ±3 degree lean, before the head terms below are
			// added. A sprint starting gives 9 degrees, and a stop gives 18. The value is held for
			// 0.25 s.
			tiltTarget = sprint ? leanAngles * 3f : leanAngles * 6f;
			tiltSprint = sprint;
		}
		float headRot = headSideY > 180f ? headSideY - 360f : headSideY;
		// The head adds a small lean on top: 0.05 of the pitch, and 0.03 of the head's side turn,
		// plus any twitch.
		leanAngles = new Vector3(leanAngles.x + headUpTarget * 0.05f, 0f, leanAngles.z + headRot * 0.03f + twitch);
		// A twitch fades at 12 per second.
		twitch = Mathf.Lerp(twitch, 0f, 12f * dt);

		// The fitted springs do the easing where the copy has them.
		if (lean) lean.localRotation = leanSpring != null
			? SemiFunc.SpringQuaternionGet(leanSpring, Quaternion.Euler(leanAngles), dt)
			: Quaternion.Euler(leanAngles);
		if (tilt) tilt.localRotation = tiltSpring != null
			? SemiFunc.SpringQuaternionGet(tiltSpring, Quaternion.Euler(tiltTarget), dt)
			: Quaternion.Euler(tiltTarget);
		if (tiltTimer > 0 && (tiltTimer -= dt) <= 0) tiltTarget = Vector3.zero;
		// The legs turn towards the way the body moves.
		if (legTwist)
		{
			Quaternion leg = Quaternion.identity;
			if (moving)
			{
				Vector3 loc = orient.InverseTransformDirection(flat.normalized);
				loc.y = 0f;
				if (loc.sqrMagnitude > 0.01f) leg = Quaternion.LookRotation(loc, Vector3.up);
			}
			legTwist.localRotation = legTwistSpring != null ? SemiFunc.SpringQuaternionGet(legTwistSpring, leg, dt) : leg;
		}

		// The eyes hold their rests, turned a little toward the look point rather than hard at it.
		Eyes(b, dt);

		Arm(b, dt);
	}

	// Each eye eases to its rest, turned towards the look point by no more than 25 degrees.
	private void Eyes(CvBody b, float dt)
	{
		foreach ((Transform eye, Quaternion rest) in new[] { (eyeL, eyeLRest), (eyeR, eyeRRest) })
		{
			if (!eye) continue;
			Quaternion restWorld = eye.parent ? eye.parent.rotation * rest : rest;
			Quaternion target = restWorld;
			if (b.hasLookPoint)
			{
				Vector3 forward = restWorld * Vector3.forward;
				Vector3 want = SemiFunc.ClampDirection(b.lookPoint - eye.position, forward, 25f);
				// The look is clamped to within 25 degrees of the rest direction.
				target = Quaternion.FromToRotation(forward, want) * restWorld;
			}
			eye.rotation = Quaternion.Slerp(eye.rotation, target, 15f * dt);
		}
	}

	// The pointing arm and the grabber: the arm takes the player's poses for resting, grabbing and
	// holding the map; the claws spin and their light builds while the beam is on.
	private void Arm(CvBody b, float dt)
	{
		bool beamOn = b.beamOn;
		// The map comes up where the grabber's hand is, and only while there is no beam.
		bool mapOpen = b.mapOpen && !beamOn && mapTool;
		// The copied arm: pointing where the grabber is held, lifted while the beam is on, and taken
		// in towards the body while the map is up, the poses the player itself uses.
		poseCurrent = Vector3.Lerp(poseCurrent, mapOpen ? mapPose : (beamOn ? grabberPose : basePose), 8f * dt);
		// Turning the head swings the arms with it, in the game's own polarity.
		float mapHeadTarget = 0f;
		if (mapOpen && headLookAt)
		{
			mapHeadTarget = headLookAt.eulerAngles.x;
			if (mapHeadTarget > 180f) mapHeadTarget -= 360f;
		}
		mapHeadRot = Mathf.Lerp(mapHeadRot, mapHeadTarget * 0.5f, 20f * dt);
		// The right arm adds the head turn, and the left arm subtracts it.
		if (arm) arm.localEulerAngles = new Vector3(poseCurrent.x, poseCurrent.y + mapHeadRot, poseCurrent.z);
		if (grabber && grabberTarget)
		{
			// The grabber follows its target.
			grabber.position = grabberTarget.position;
			grabber.localScale = grabberTarget.localScale;
			grabber.rotation = grabberTarget.rotation;
		}

		// The arm's own aim while the beam is on: it points where the grabber points when
		// something is held, at that something.
		if (armParent)
		{
			Quaternion aim = Quaternion.identity;
			if (beamOn && b.held)
			{
			// LookAt is used only to work out the local aim toward the held point. The rotation is
			// then put back so that the spring, not LookAt, moves the arm.
			Quaternion keep = armParent.localRotation;
			armParent.LookAt(b.held.transform.TransformPoint(b.heldLocalPoint));
			aim = armParent.localRotation;
			armParent.localRotation = keep;
			}
			armParent.localRotation = armSteerSpring != null
				? SemiFunc.SpringQuaternionGet(armSteerSpring, aim, dt)
				: Quaternion.Slerp(armParent.localRotation, aim, 12f * dt);
		}

		if (!clawParent) return;
		if (beamOn)
		{
			if (!clawParent.gameObject.activeSelf) clawParent.gameObject.SetActive(true);
			clawLerp = Mathf.Clamp01(clawLerp + 3f * dt);
		}
		else if (clawParent.gameObject.activeSelf)
		{
			clawLerp = Mathf.Clamp01(clawLerp - 3f * dt);
			// Once the claws have shrunk to nothing, they are switched off and their spin starts
			// over from 0.
			if (clawLerp <= 0f)
			{
				clawParent.gameObject.SetActive(false);
				clawRotation = 0f;
			}
		}
		if (!clawParent.gameObject.activeSelf) return;
		// The claws' own cycle, once a second.
		clawChildLerp += dt;
		// The claw cycle wraps to 0 every second, which drives the claw angle between 60 and 80
		// degrees and the orb size between 1 and 1.2.
		if (clawChildLerp >= 1f) clawChildLerp = 0f;
		float clawCycle = clawChildCurve != null ? clawChildCurve.Evaluate(clawChildLerp) : clawChildLerp;
		float hideCurve = clawHideCurve != null ? clawHideCurve.Evaluate(clawLerp) : clawLerp;
		Quaternion clawLocal = Quaternion.Euler(Vector3.LerpUnclamped(new Vector3(60f, 0f, 0f), new Vector3(80f, 0f, 0f), clawCycle));
		if (claws != null)
			foreach (Transform c in claws) if (c) c.localRotation = clawLocal;
		// The spin runs between 500 and 200 degrees a second along the cycle; the modulo keeps the
		// angle within 0..360.
		clawRotation = (clawRotation + Mathf.LerpUnclamped(500f, 200f, clawCycle) * dt) % 360f;
		clawParent.localScale = Vector3.one * hideCurve;
		clawParent.localRotation = Quaternion.Euler(0f, 0f, clawRotation);
		if (orb) orb.localScale = Vector3.Lerp(Vector3.one, Vector3.one * 1.2f, clawCycle);
		if (grabberLight) grabberLight.intensity = Mathf.Lerp(0f, grabberLightIntensity, hideCurve);
	}

	// The torch held and shone the way the player's is, while the body is shown, standing.
	internal void FlashlightTick(CvBody b, float dt)
	{
		// The torch is out only while the body is shown, standing and not tumbling.
		bool torchOut = shown && !b.crouching && !b.Tumbling;
		// The torch hand: up and out while the torch is shown, the poses the player's own arm
		// holds.
		if (leftArm)
		{
			leftPose = Vector3.Lerp(leftPose, torchOut ? leftFlashPose : leftBasePose, 8f * dt);
			float h = 0f;
			if (torchOut && headLookAt)
			{
				h = headLookAt.eulerAngles.x;
				if (h > 180f) h -= 360f;
			}
			leftHeadRot = Mathf.Lerp(leftHeadRot, h * 0.5f, 20f * dt);
			Quaternion keep = leftArm.rotation;
			leftArm.localEulerAngles = new Vector3(leftPose.x, leftPose.y - leftHeadRot, leftPose.z);
			// The arm eases from where it was this frame toward the pose, at 15 per second.
			leftArm.rotation = Quaternion.Slerp(keep, leftArm.rotation, Mathf.Clamp01(15f * dt));
		}
		// The torch kept level.
		Level(dt);
		if (flashlight && flashlight.activeSelf != torchOut) flashlight.SetActive(torchOut);
	}

	internal void FlashlightFollow(CvBody b, float dt)
	{
		if (!flashlight || !flashFollow || !flashlight.activeSelf) return;
		flashlight.transform.position = flashFollow.position;
		flashlight.transform.rotation = flashFollow.rotation;
		flashlight.transform.localScale = flashFollow.localScale;
		Level(dt);

		// The spot turns towards where the body looks, or at what the head faces, by no more than
		// 45 degrees off the torch.
		if (spot)
		{
			spot.enabled = true;
			spot.intensity = spotIntensity;
			Transform spotT = spot.transform;
			Vector3 spotTarget;
			if (b.hasLookPoint)
			{
				spotTarget = b.lookPoint;
			}
			else
			{
				// The ray reaches 30 m, ignores triggers and passes through players and enemies.
				// With no hit, the spot aims 15 m ahead.
				if (headLookAt && Physics.Raycast(headLookAt.position, headLookAt.forward, out RaycastHit hit, 30f,
					SemiFunc.LayerMaskGetVisionObstruct() & ~LayerMask.GetMask("Player", "Enemy"), QueryTriggerInteraction.Ignore))
					spotTarget = hit.point;
				else
					spotTarget = spotT.position
						+ (headLookAt ? headLookAt.forward : root.transform.forward) * 15f;
			}
			Vector3 spotWant = spotTarget - spotT.position;
			Vector3 spotAxis = spotT.parent ? spotT.parent.forward : flashlight.transform.forward;
			if (spotWant.sqrMagnitude > 0.01f)
			{
				spotWant = SemiFunc.ClampDirection(spotWant, spotAxis, 45f);
				spotT.rotation = Quaternion.Slerp(spotT.rotation, Quaternion.LookRotation(spotWant), Mathf.Clamp01(10f * dt));
			}
		}
		if (halo) halo.enabled = true;
	}

	// The torch's tilt joints held level, facing the way their parents face.
	private void Level(float dt)
	{
		foreach (Transform t in flashTilts)
			if (t && t.parent)
				t.rotation = Quaternion.Slerp(t.rotation, Quaternion.LookRotation(t.parent.forward, Vector3.up),
					Mathf.Clamp01(20f * dt));
	}

	// The beam, drawn as a curve from the orb to the point held, bowed out ahead of the body.
	internal void Beam(CvBody b, float dt)
	{
		if (!beam) return;
		bool on = b.beamOn && b.held && grabber;
		if (beam.enabled != on) beam.enabled = on;
		if (!on) { beamMid = Vector3.zero; return; }
		Vector3 from = orb ? orb.position : grabber.position;
		Vector3 to = b.held.transform.TransformPoint(b.heldLocalPoint);
		// The bend: ahead of the body, as far out as the held point is away.
		Vector3 mid = from + root.transform.forward * Vector3.Distance(from, to) * 0.9f;
		// A zero beamMid marks the first frame of a beam, which snaps to the bend instead of
		// easing toward it.
		beamMid = beamMid == Vector3.zero ? mid : Vector3.Lerp(beamMid, mid, 10f * dt);
		int n = beam.positionCount;
		for (int i = 0; i < n; i++)
		{
			// A quadratic curve between both ends, pulled towards beamMid.
			float t = i / (n - 1f);
			float inv = 1f - t;
			// Example: at t = 0.5 the point is 0.25 from, plus 0.5 of the bend, plus 0.25 to.
			beam.SetPosition(i, inv * inv * from + 2f * inv * t * beamMid + t * t * to);
		}
		if (beamMat) beamMat.mainTextureOffset = Time.time * beamScroll;
	}

	// A cosmetic part scaled away in the poses or conditions it hides in.
	private class CosHide
	{
		internal Transform t;
		internal bool worn, hidden;
		internal CosmeticCustomCondition.Type[] customs;
		internal PlayerAvatarVisuals.Pose[] poses;
		internal float lerp = 1f;
	}

	// When a setting applies: worn cosmetics, conditions or poses.
	private class CosRule
	{
		internal bool worn;
		internal CosmeticCustomCondition.Type[] customs;
		internal PlayerAvatarVisuals.Pose[] poses;
		internal CosmeticOffsetCondition.Offset offset;
	}

	// A cosmetic part moved to the offset of the first rule that applies, eased there.
	private class CosOffset
	{
		internal Transform t;
		internal CosRule[] rules;
		internal CosmeticOffsetCondition.Offset cur;
		internal Vector3 pDef, rDef, sDef;
		internal Vector3 pPrev, rPrev, sPrev;
		internal Vector3 pNew, rNew, sNew;
		internal float lerp = 1f;
		internal float speed = 3f;
	}

	// A pair of parts, one shown while the rule applies and the other while it does not.
	private class CosSwitch
	{
		internal Transform on, off;
		internal CosRule rule;
	}

	// A part whose showing counts as the given conditions.
	private class CosSignal
	{
		internal Transform t;
		internal CosmeticCustomCondition.Type[] types;
	}
}
