// Stand-in for the host game's content and level loading: the managers a level has, the Hunter,
// Valuable Thrower and Bowtie enemy setups with their prefabs at their resource paths, player
// avatars with the visuals a copy is made from, valuables, a cart, orbs, weapons and level points,
// all laid on the flat floor. Spawning an enemy works as the level does it.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Animations;

/// <summary>
/// Builds a small test level in code, in order. Load clears the scene and creates the manager
/// objects, a camera, the chat text and a player name-tag template, and puts an inactive "Level
/// Resources" holder in the static prefabs field. Monster later parents enemy prefabs under that
/// holder, so Load has to run before Generate. The Add methods then build players, valuables, a
/// cart, an orb, weapons and a grid of level points, each object inactive until it is wired up.
/// Generate registers each setup's prefab in Resources under an "Enemies/" path and switches the
/// enemy director on with those setups. Spawn needs Generate first: it looks a setup up by name
/// across the director's three difficulty lists.
/// </summary>
public static class LevelContent
{
	static GameObject prefabs;
	static readonly int Default = 0, PlayerLayer = LayerMask.NameToLayer("Player"), ItemLayer = LayerMask.NameToLayer("PhysGrabObject"), EnemyLayer = LayerMask.NameToLayer("Enemy");

	/// <summary>
	/// Loads a new level: everything but what was kept across loads is destroyed, and the level's
	/// managers are laid out. The enemy director wakes last, in <see cref="Generate"/>.
	/// </summary>
	public static void Load()
	{
		Engine.Clear();
		prefabs = new GameObject("Level Resources");
		prefabs.SetActive(false);
		foreach (string m in new[] { "Game Director", "Level Generator", "Valuable Director", "Round Director", "Stats Manager", "Asset Manager", "Audio Manager", "Gameplay Manager", "Menu Manager", "Item Info UI", "Chat Manager", "Chat UI", "Map", "Player Controller" })
			Manager(m);
		GameObject cam = new("Main Camera") { tag = "MainCamera" };
		cam.transform.position = new Vector3(0f, 1.6f, -20f);
		Camera c = cam.AddComponent<Camera>();
		cam.AddComponent<CameraUtils>().MainCamera = c;
		ChatUI.instance.chatText = new GameObject("Chat Text").AddComponent<TextMeshProUGUI>();
		ChatUI.instance.chatText.font = new TMP_FontAsset { name = "Game Font" };

		GameObject nameTag = new("Player Name");
		nameTag.transform.SetParent(prefabs.transform);
		WorldSpaceUIPlayerName tagName = nameTag.AddComponent<WorldSpaceUIPlayerName>();
		GameObject text = new("Text");
		text.transform.SetParent(nameTag.transform);
		tagName.text = text.AddComponent<TextMeshProUGUI>();
		GameObject ui = new("World Space UI");
		ui.AddComponent<WorldSpaceUIParent>().playerNamePrefab = nameTag;
	}

	static GameObject Manager(string name)
	{
		GameObject g = new(name);
		switch (name)
		{
			case "Game Director":
				GameDirector gd = g.AddComponent<GameDirector>();
				gd.CameraShake = Child(g, "Camera Shake").AddComponent<CameraShake>();
				gd.CameraImpact = Child(g, "Camera Impact").AddComponent<CameraShake>();
				break;
			case "Level Generator": g.AddComponent<LevelGenerator>(); break;
			case "Valuable Director": g.AddComponent<ValuableDirector>(); break;
			case "Round Director": g.AddComponent<RoundDirector>(); break;
			case "Stats Manager": g.AddComponent<StatsManager>(); break;
			case "Asset Manager": g.AddComponent<AssetManager>(); break;
			case "Audio Manager": g.AddComponent<AudioManager>(); break;
			case "Gameplay Manager": g.AddComponent<GameplayManager>(); break;
			case "Menu Manager": g.AddComponent<MenuManager>(); break;
			case "Item Info UI": g.AddComponent<ItemInfoUI>(); break;
			case "Chat Manager": g.AddComponent<ChatManager>(); break;
			case "Chat UI": g.AddComponent<ChatUI>(); break;
			case "Map": g.AddComponent<Map>(); break;
			case "Player Controller": g.AddComponent<PlayerController>(); break;
		}
		return g;
	}

	/// <summary>
	/// The level is generated: the enemy director wakes with the game's setups (its Awake is where
	/// enemies join it) and the level counts as generated.
	/// </summary>
	public static EnemyDirector Generate(bool withHunter = true)
	{
		GameObject g = new("Enemy Director");
		g.SetActive(false);
		EnemyDirector d = g.AddComponent<EnemyDirector>();
		if (withHunter) d.enemiesDifficulty3.Add(Setup("Enemy - Hunter", Hunter()));
		d.enemiesDifficulty2.Add(Setup("Enemy - Valuable Thrower", Thrower()));
		EnemySetup bowtie = Setup("Enemy - Bowtie", Monster("Enemy - Bowtie", typeof(EnemyBang)));
		bowtie.rarityPreset = new RarityPreset { name = "Rarity - Tier 2" };
		d.enemiesDifficulty2.Add(bowtie);
		g.SetActive(true);
		LevelGenerator.Instance.Generated = true;
		return d;
	}

	static EnemySetup Setup(string name, GameObject prefab)
	{
		string path = "Enemies/" + prefab.name;
		Resources.Items[path] = prefab;
		EnemySetup s = ScriptableObject.CreateInstance<EnemySetup>();
		s.name = name;
		s.spawnObjects.Add(new PrefabRef { PrefabName = prefab.name, ResourcePath = path });
		return s;
	}

	/// <summary>Spawns the first setup of that name in the director's lists at a point.</summary>
	public static EnemyParent Spawn(string setupName, Vector3 at)
	{
		EnemyDirector d = EnemyDirector.instance;
		EnemySetup s = d.enemiesDifficulty1.Concat(d.enemiesDifficulty2).Concat(d.enemiesDifficulty3).First(x => x.name == setupName);
		return d.Spawn(s, at);
	}

	static GameObject Child(GameObject parent, string name, Vector3 local = default)
	{
		GameObject g = new(name);
		g.transform.SetParent(parent.transform, false);
		g.transform.localPosition = local;
		return g;
	}

	static Material Mat(string name, params string[] props)
	{
		Material m = new(Shader.Find("Standard")) { name = name };
		foreach (string p in props) m.SetFloat(p, 0f);
		return m;
	}

	/// <summary>A monster of a kind: an enemy with a body, walking on its agent.</summary>
	static GameObject Monster(string name, System.Type kind, bool inPrefabs = true)
	{
		GameObject root = new(name);
		if (inPrefabs) root.transform.SetParent(prefabs.transform, false);
		EnemyParent parent = root.AddComponent<EnemyParent>();
		parent.enemyName = name.Replace("Enemy - ", "");
		GameObject enable = Child(root, "Enable");
		enable.SetActive(false);
		parent.EnableObject = enable;
		GameObject controller = Child(enable, "Controller");
		Enemy enemy = controller.AddComponent<Enemy>();
		controller.AddComponent(kind);
		controller.AddComponent<EnemyHealth>();
		controller.AddComponent<NavMeshAgent>();
		controller.AddComponent<EnemyNavMeshAgent>();
		controller.AddComponent<PhotonView>();
		controller.AddComponent<EnemyStateSpawn>();
		controller.AddComponent<EnemyStateDespawn>();
		controller.AddComponent<EnemyStateInvestigate>();
		GameObject body = Child(enable, "Rigidbody", new Vector3(0f, 0.76f, 0f));
		body.layer = EnemyLayer;
		Rigidbody rb = body.AddComponent<Rigidbody>();
		rb.mass = 3f;
		rb.constraints = RigidbodyConstraints.FreezeRotation;
		CapsuleCollider cap = body.AddComponent<CapsuleCollider>();
		cap.height = 2f; cap.radius = 0.4f; cap.center = new Vector3(0f, 0.24f, 0f);
		body.AddComponent<PhysGrabObject>();
		EnemyRigidbody er = body.AddComponent<EnemyRigidbody>();
		er.enemy = enemy; er.followTarget = controller.transform;
		enemy.EnemyParent = parent;
		enemy.Rigidbody = er;
		enemy.CenterTransform = body.transform;
		parent.Enemy = enemy;
		return root;
	}

	/// <summary>The Hunter, in the hierarchy its parts are found by.</summary>
	static GameObject Hunter()
	{
		GameObject root = Monster("Enemy - Hunter", typeof(EnemyHunter));
		Transform enable = root.GetComponent<EnemyParent>().EnableObject.transform;
		enable.Find("Controller").gameObject.AddComponent<EnemyVision>();
		GameObject body = enable.Find("Rigidbody").gameObject;
		Child(body, "Investigate Ray");
		Child(body, "Audio Source Humming").AddComponent<AudioSource>();
		GameObject visuals = Child(enable.gameObject, "[VISUALS]");
		visuals.AddComponent<EnemyHunterAnim>();
		visuals.AddComponent<Animator>();
		visuals.AddComponent<ParentConstraint>();
		Material casing = Mat("Hunter Casing", "_ColorOverlayAmount");
		casing.SetColor("_ColorOverlay", Color.white);
		Child(visuals, "Mesh Body", new Vector3(0f, 1f, 0f)).AddComponent<MeshRenderer>().sharedMaterial = casing;
		GameObject always = Child(root, "Always Active");
		always.AddComponent<EnemyHunterAlwaysActive>();
		foreach (string e in new[] { "Shoot Effect", "Hit Effect", "Teleport Effect" }) Child(always, e);
		GameObject death = Child(always, "Death Effect");
		death.AddComponent<PositionConstraint>();
		foreach (string p in new[] { "Particle Smoke", "Particle Bits Far", "Particle Bits Short", "Particle Boot Right", "Particle Boot Left" })
			Child(death, p).AddComponent<ParticleSystem>();
		return root;
	}

	static GameObject Thrower()
	{
		GameObject root = Monster("Enemy - Valuable Thrower", typeof(EnemyValuableThrower));
		EnemyVision v = root.GetComponentInChildren<Enemy>(true).gameObject.AddComponent<EnemyVision>();
		v.VisionDistance = 14f; v.VisionDistanceClose = 4f; v.VisionDotCrouch = 0.6f; v.VisionsToTriggerCrouch = 3;
		return root;
	}

	/// <summary>Another monster of a kind, spawned in the level.</summary>
	public static EnemyParent AddMonster(System.Type kind, Vector3 at)
	{
		GameObject g = Monster("Enemy - " + kind.Name, kind, false);
		g.transform.position = at;
		EnemyParent p = g.GetComponent<EnemyParent>();
		EnemyDirector.instance.enemiesSpawned.Add(p);
		p.Spawn();
		return p;
	}

	/// <summary>A player: the avatar, its visuals (body, neck, head, eyes, arms, torch), tumble, health grab and grabber.</summary>
	public static PlayerAvatar AddPlayer(string name, Vector3 at, bool local = false)
	{
		GameObject g = new("Player " + name);
		g.SetActive(false);
		g.layer = PlayerLayer;
		g.transform.position = at;
		PlayerAvatar p = g.AddComponent<PlayerAvatar>();
		p.playerName = name; p.steamID = "steam-" + name; p.isLocal = local;
		p.photonView = g.AddComponent<PhotonView>();
		p.rb = g.AddComponent<Rigidbody>();
		p.rb.isKinematic = true;
		CapsuleCollider cap = g.AddComponent<CapsuleCollider>();
		cap.center = new Vector3(0f, 0.9f, 0f); cap.height = 1.8f; cap.radius = 0.35f;
		p.playerHealth = g.AddComponent<PlayerHealth>();
		p.playerHealth.playerAvatar = p;
		p.playerHealth.healthMaterialColor.colorKeys = new[] { new GradientColorKey(Color.red, 0f), new GradientColorKey(new Color(0f, 1f, 0.2f), 1f) };
		p.voiceChat = g.AddComponent<PlayerVoiceChat>();
		p.voiceChat.playerAvatar = p;

		GameObject vis = Child(g, "Visuals");
		PlayerAvatarVisuals v = vis.AddComponent<PlayerAvatarVisuals>();
		v.playerAvatar = p;
		p.playerAvatarVisuals = v;
		vis.AddComponent<Animator>();
		v.playerCosmetics = vis.AddComponent<PlayerCosmetics>();
		GameObject legs = Child(vis, "Leg Twist");
		legs.AddComponent<MeshRenderer>().sharedMaterials = new[] { Mat("Player Avatar - Body", "_ColorOverlayAmount") };
		GameObject lean = Child(legs, "Lean", new Vector3(0f, 0.6f, 0f));
		GameObject tilt = Child(lean, "Tilt");
		GameObject top = Child(tilt, "Body Top", new Vector3(0f, 0.3f, 0f));
		top.AddComponent<MeshRenderer>().sharedMaterials = new[] { Mat("Player Avatar - Body", "_ColorOverlayAmount"), Mat("Player Avatar - Health", "_OffsetX") };
		GameObject topUp = Child(top, "Body Top Up");
		GameObject topSide = Child(topUp, "Body Top Side");
		GameObject neck = Child(topSide, "Neck", new Vector3(0f, 0.45f, -0.05f));
		GameObject headUp = Child(neck, "Head Up", new Vector3(0f, 0.1f, 0f));
		GameObject headSide = Child(headUp, "Head Side");
		GameObject head = Child(headSide, "Head");
		head.AddComponent<MeshRenderer>().sharedMaterial = Mat("Player Avatar - Head", "_ColorOverlayAmount");
		GameObject look = Child(head, "Head Look At", new Vector3(0f, 0.15f, 0.1f));
		PlayerEyes eyes = head.AddComponent<PlayerEyes>();
		eyes.eyeLeft = Child(head, "Eye L", new Vector3(-0.06f, 0.15f, 0.12f)).transform;
		eyes.eyeRight = Child(head, "Eye R", new Vector3(0.06f, 0.15f, 0.12f)).transform;
		eyes.eyeLeft.gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { Mat("Player Avatar - Eye"), Mat("Player Avatar - Pupil") };
		eyes.eyeRight.gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { Mat("Player Avatar - Eye"), Mat("Player Avatar - Pupil") };
		v.playerEyes = eyes;
		v.leanTransform = lean.transform; v.tiltTransform = tilt.transform; v.legTwistTransform = legs.transform;
		v.bodyTopUpTransform = topUp.transform; v.bodyTopSideTransform = topSide.transform;
		v.headUpTransform = headUp.transform; v.headSideTransform = headSide.transform; v.headLookAtTransform = look.transform;
		v.bodySpring = new SpringQuaternion { speed = 15f, damping = 0.6f };
		v.leanSpring = new SpringQuaternion { speed = 10f, damping = 0.5f };
		v.lookUpSpring = new SpringFloat { speed = 10f, damping = 0.5f };

		GameObject armParent = Child(topSide, "Right Arm Parent", new Vector3(0.25f, 0.35f, 0f));
		GameObject arm = Child(armParent, "Right Arm");
		PlayerAvatarRightArm right = vis.AddComponent<PlayerAvatarRightArm>();
		right.rightArmParentTransform = armParent.transform; right.rightArmTransform = arm.transform;
		right.grabberTransform = Child(arm, "Grabber", new Vector3(0f, 0f, 0.5f)).transform;
		right.grabberTransformTarget = Child(arm, "Grabber Target", new Vector3(0f, 0f, 0.5f)).transform;
		right.grabberClawParent = Child(right.grabberTransform.gameObject, "Claws").transform;
		right.grabberClawChildren = new[] { Child(right.grabberClawParent.gameObject, "Claw 1").transform, Child(right.grabberClawParent.gameObject, "Claw 2").transform };
		right.grabberOrb = Child(right.grabberTransform.gameObject, "Orb").transform;
		right.grabberLight = right.grabberOrb.gameObject.AddComponent<Light>();
		right.grabberSteerSpring = new SpringQuaternion { speed = 20f, damping = 0.6f };
		v.playerAvatarRightArm = right;
		PlayerAvatarLeftArm left = vis.AddComponent<PlayerAvatarLeftArm>();
		left.leftArmTransform = Child(topSide, "Left Arm", new Vector3(-0.25f, 0.35f, 0f)).transform;
		// The torch is its own object beside the visuals, following a point in the left hand.
		GameObject torch = Child(g, "Flashlight");
		FlashlightController fc = torch.AddComponent<FlashlightController>();
		fc.FollowTransformClient = Child(left.leftArmTransform.gameObject, "Flashlight Follow", new Vector3(0f, 0f, 0.3f)).transform;
		fc.mesh = Child(torch, "Mesh").AddComponent<MeshRenderer>();
		fc.mesh.gameObject.AddComponent<FlashlightTilt>();
		fc.spotlight = Child(torch, "Spot").AddComponent<Light>();
		p.flashlightController = fc;

		GameObject vt = Child(g, "Vision Target", new Vector3(0f, 1.5f, 0f));
		p.PlayerVisionTarget = vt.AddComponent<PlayerVisionTarget>();
		p.PlayerVisionTarget.VisionTransform = vt.transform;

		GameObject grabPoint = Child(g, "Health Grab", new Vector3(0f, 1.45f, -0.1f));
		grabPoint.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.15f, 0.2f);
		grabPoint.GetComponent<BoxCollider>().isTrigger = true;
		p.healthGrab = grabPoint.AddComponent<PlayerHealthGrab>();
		p.healthGrab.followTransform = neck.transform;
		grabPoint.AddComponent<StaticGrabObject>().hoverText = "Neck";

		GameObject tumble = Child(g, "Tumble", new Vector3(0f, 0.5f, 0f));
		PlayerTumble t = tumble.AddComponent<PlayerTumble>();
		t.playerAvatar = p;
		t.rb = tumble.AddComponent<Rigidbody>();
		t.rb.isKinematic = true;
		t.physGrabObject = tumble.AddComponent<PhysGrabObject>();
		GameObject hurt = Child(tumble, "Hurt Collider");
		hurt.AddComponent<SphereCollider>().isTrigger = true;
		t.hurtCollider = hurt.AddComponent<HurtCollider>();
		t.hurtCollider.playerDamage = 10; t.hurtCollider.enemyDamage = 10;
		hurt.SetActive(false);
		p.tumble = t;

		GameObject grabber = Child(g, "Grabber");
		p.physGrabber = grabber.AddComponent<PhysGrabber>();
		p.physGrabber.playerAvatar = p;
		p.physGrabber.physGrabPoint = Child(grabber, "Grab Point").transform;

		g.SetActive(true);
		GameDirector.instance.PlayerList.Add(p);
		if (local && PlayerController.instance) PlayerController.instance.playerAvatarScript = p;
		return p;
	}

	/// <summary>A physics object lying on the floor: a box of a size and mass.</summary>
	static PhysGrabObject Item(string name, Vector3 at, Vector3 size, float mass)
	{
		GameObject g = new(name);
		g.SetActive(false);
		g.layer = ItemLayer;
		g.tag = "Phys Grab Object";
		g.transform.position = at + Vector3.up * size.y * 0.5f;
		Rigidbody rb = g.AddComponent<Rigidbody>();
		rb.mass = mass;
		g.AddComponent<BoxCollider>().size = size;
		g.AddComponent<PhotonView>();
		g.AddComponent<PhysGrabObjectImpactDetector>();
		g.AddComponent<RoomVolumeCheck>();
		PhysGrabObject o = g.AddComponent<PhysGrabObject>();
		o.roomVolumeCheck = g.GetComponent<RoomVolumeCheck>();
		return o;
	}

	public static ValuableObject AddValuable(string name, Vector3 at, float mass = 1f, float value = 1000f)
	{
		PhysGrabObject o = Item(name, at, new Vector3(0.4f, 0.4f, 0.4f), mass);
		ValuableObject v = o.gameObject.AddComponent<ValuableObject>();
		v.dollarValueOriginal = value;
		o.gameObject.SetActive(true);
		ValuableDirector.instance.valuableList.Add(v);
		return v;
	}

	public static PhysGrabCart AddCart(Vector3 at)
	{
		PhysGrabObject o = Item("Cart", at, new Vector3(1.4f, 0.9f, 1.8f), 8f);
		PhysGrabCart cart = o.gameObject.AddComponent<PhysGrabCart>();
		// In Cart lies on the cart's bed (the floor: bodies pass through one another); its trigger box is the inside.
		cart.inCart = Child(o.gameObject, "In Cart", new Vector3(0f, -0.45f, 0f)).transform;
		BoxCollider inside = cart.inCart.gameObject.AddComponent<BoxCollider>();
		inside.isTrigger = true; inside.center = new Vector3(0f, 0.4f, 0f); inside.size = new Vector3(1.2f, 0.8f, 1.6f);
		o.gameObject.SetActive(true);
		return cart;
	}

	public static EnemyValuable AddOrb(Vector3 at)
	{
		PhysGrabObject o = Item("Enemy Valuable", at, new Vector3(0.3f, 0.3f, 0.3f), 0.8f);
		EnemyValuable orb = o.gameObject.AddComponent<EnemyValuable>();
		o.gameObject.AddComponent<ValuableObject>().dollarValueOriginal = 3000f;
		o.gameObject.SetActive(true);
		return orb;
	}

	static PhysGrabObject Weapon(string name, Vector3 at, float mass = 1f)
	{
		PhysGrabObject o = Item(name, at, new Vector3(0.2f, 0.2f, 0.8f), mass);
		o.gameObject.AddComponent<ItemAttributes>();
		o.gameObject.AddComponent<ItemEquippable>();
		return o;
	}

	static T Ready<T>(PhysGrabObject o, T item)
	{
		o.gameObject.SetActive(true);
		return item;
	}

	public static ItemGun AddGun(Vector3 at)
	{
		PhysGrabObject o = Weapon("Item Gun", at);
		ItemGun gun = o.gameObject.AddComponent<ItemGun>();
		gun.gunMuzzle = Child(o.gameObject, "Muzzle", new Vector3(0f, 0f, 0.45f)).transform;
		o.gameObject.AddComponent<ItemBattery>();
		return Ready(o, gun);
	}

	public static ItemMelee AddMelee(Vector3 at)
	{
		PhysGrabObject o = Weapon("Item Melee Sword", at);
		ItemMelee m = o.gameObject.AddComponent<ItemMelee>();
		GameObject hurt = Child(o.gameObject, "Hurt Collider", new Vector3(0f, 0f, 0.6f));
		hurt.AddComponent<BoxCollider>().size = new Vector3(0.8f, 1.8f, 1.6f);
		hurt.GetComponent<BoxCollider>().isTrigger = true;
		m.hurtCollider = hurt.AddComponent<HurtCollider>();
		m.hurtCollider.playerDamage = 25;
		hurt.SetActive(false);
		return Ready(o, m);
	}

	public static ItemMeleeWhip AddWhip(Vector3 at)
	{
		PhysGrabObject o = Weapon("Item Melee Whip", at);
		o.gameObject.AddComponent<ItemMelee>();
		ItemMeleeWhip w = o.gameObject.AddComponent<ItemMeleeWhip>();
		w.origin = Child(o.gameObject, "Origin", new Vector3(0f, 0f, 0.4f)).transform;
		o.gameObject.AddComponent<ItemBattery>();
		return Ready(o, w);
	}

	public static ItemStaff AddStaff(Vector3 at)
	{
		PhysGrabObject o = Weapon("Item Staff", at);
		o.gameObject.AddComponent<ItemMelee>();
		ItemStaff s = o.gameObject.AddComponent<ItemStaff>();
		s.tip = Child(o.gameObject, "Tip", new Vector3(0f, 0f, 0.45f)).transform;
		o.gameObject.AddComponent<ItemBattery>();
		return Ready(o, s);
	}

	public static ItemGrenade AddGrenade(Vector3 at)
	{
		PhysGrabObject o = Weapon("Item Grenade", at, 0.5f);
		ItemGrenade g = o.gameObject.AddComponent<ItemGrenade>();
		o.gameObject.AddComponent<ItemToggle>();
		return Ready(o, g);
	}

	public static ItemMine AddMine(Vector3 at)
	{
		PhysGrabObject o = Weapon("Item Mine", at, 0.5f);
		ItemMine m = o.gameObject.AddComponent<ItemMine>();
		o.gameObject.AddComponent<ItemToggle>();
		return Ready(o, m);
	}

	/// <summary>Level points on a grid, the first one in the truck.</summary>
	public static void AddLevelPoints(float size = 20f, float step = 5f)
	{
		bool first = true;
		for (float x = -size; x <= size; x += step)
			for (float z = -size; z <= size; z += step)
			{
				GameObject g = new("Level Point");
				g.transform.position = new Vector3(x, 0f, z);
				LevelPoint p = g.AddComponent<LevelPoint>();
				p.Truck = first;
				first = false;
			}
	}
}
