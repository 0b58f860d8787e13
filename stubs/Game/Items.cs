// Stand-in for the host game's physics objects and items (global namespace): grabbable objects with
// their impact detectors, valuables that lose value on hard impacts, the cart, static grab points,
// guns, melee weapons, the whip, grenades, mines, batteries, the staff and hurt colliders.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
	public Rigidbody rb;
	public PhotonView photonView;
	public PhysGrabObjectImpactDetector impactDetector;
	public RoomVolumeCheck roomVolumeCheck;
	public List<PhysGrabber> playerGrabbing = new();
	public bool dead;
	internal float indestructibleUntil = -1f, enemyInteractAt = -99f, frozenUntil = -1f;
	public Vector3 centerPoint => rb ? rb.worldCenterOfMass : transform.position;

	private void Awake()
	{
		if (!rb) rb = GetComponent<Rigidbody>();
		if (!photonView) photonView = GetComponent<PhotonView>();
		if (!impactDetector) impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
	}

	public void OverrideIndestructible(float time) => indestructibleUntil = Time.time + time;
	public void ResetIndestructible() => indestructibleUntil = -1f;
	public void OverrideBreakEffects(float time) { }
	public void OverrideMass(float mass, float time) { }
	public void OverrideDrag(float drag, float time) { }
	public void OverrideAngularDrag(float drag, float time) { }
	public void EnemyInteractTimeSet() => enemyInteractAt = Time.time;

	/// <summary>Holds the body still for a moment, then sets it moving.</summary>
	public void FreezeForces(float time, Vector3 force, Vector3 torque)
	{
		frozenUntil = Time.time + time;
		if (rb) { rb.linearVelocity = force; rb.angularVelocity = torque; }
	}

	public void DestroyPhysGrabObject()
	{
		dead = true;
		Destroy(gameObject);
	}
}

public class RoomVolumeCheck : MonoBehaviour
{
	public List<RoomVolume> CurrentRooms = new();
	public bool inTruck, inExtractionPoint;
}

/// <summary>Watches its body's speed; a hard hit breaks a valuable (it loses value) unless it is indestructible.</summary>
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
	public bool inCart, isIndestructible;
	public PhysGrabCart currentCart;
	public Vector3 previousVelocityRaw, previousPreviousVelocityRaw;
	public int breaks;
	internal float hurtMultiplierUntil;
	private PhysGrabObject physGrabObject;
	private Rigidbody rb;

	private void Awake()
	{
		physGrabObject = GetComponent<PhysGrabObject>();
		rb = GetComponent<Rigidbody>();
	}

	private void FixedUpdate()
	{
		if (!rb) return;
		Vector3 v = rb.linearVelocity;
		// A sudden stop of more than 3 m/s is a hard impact; a throw that speeds it up is none.
		float change = (previousVelocityRaw - v).magnitude;
		bool slowed = v.sqrMagnitude < previousVelocityRaw.sqrMagnitude;
		previousPreviousVelocityRaw = previousVelocityRaw;
		previousVelocityRaw = v;
		if (change > 3f && slowed) Impact(change);
		PhysGrabCart cart = PhysGrabCart.Containing(transform.position);
		inCart = cart;
		currentCart = cart;
	}

	public void PlayerHurtMultiplier(float multiplier, float time) => hurtMultiplierUntil = Time.time + time;

	/// <summary>Breaks the object for good.</summary>
	public void DestroyObject(bool effects = true, bool sync = false)
	{
		if (physGrabObject) physGrabObject.DestroyPhysGrabObject();
	}

	/// <summary>A hard impact: a valuable loses value with the force of it.</summary>
	public void Impact(float force)
	{
		if (isIndestructible || physGrabObject && Time.time < physGrabObject.indestructibleUntil) return;
		breaks++;
		ValuableObject v = GetComponent<ValuableObject>();
		if (v) v.Break(force);
		EnemyValuable orb = GetComponent<EnemyValuable>();
		if (orb && orb.indestructibleTimer <= 0f) physGrabObject.DestroyPhysGrabObject();
	}
}

public class ValuableObject : MonoBehaviour
{
	public float dollarValueOriginal = 1000f, dollarValueCurrent = 1000f;
	public PhysGrabObject physGrabObject;

	private void Awake()
	{
		if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
		dollarValueCurrent = dollarValueOriginal;
	}

	/// <summary>Loses a share of its value that grows with the force of the hit.</summary>
	public void Break(float force)
	{
		dollarValueCurrent = Mathf.Max(0f, dollarValueCurrent - dollarValueOriginal * Mathf.Clamp01(force / 40f));
	}
}

/// <summary>The cart: what lies inside its inCart volume (the box on inCart) counts as in the cart.</summary>
public class PhysGrabCart : MonoBehaviour
{
	public Transform inCart;

	internal static PhysGrabCart Containing(Vector3 p) =>
		FindObjectsOfType<PhysGrabCart>().FirstOrDefault(c => c.inCart && c.inCart.GetComponent<BoxCollider>() is BoxCollider box && box.bounds.Contains(p));
}

public class PhysGrabHinge : MonoBehaviour { }

/// <summary>A fixed grab point: players link to it and hold it.</summary>
public class StaticGrabObject : MonoBehaviour
{
	public Transform colliderTransform, uiPosition;
	public string hoverText = "";
	public PhotonView photonView;
	public List<PhysGrabber> playerGrabbing = new();
	public Vector3 lastLinkPoint;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void GrabLink(int playerPhotonID, Vector3 point)
	{
		lastLinkPoint = point;
	}
}

public class ItemEquippable : MonoBehaviour
{
	public bool isEquipped;
	public bool IsEquipped() => isEquipped;
}

public class ItemBattery : MonoBehaviour
{
	public float batteryLife = 100f;
	public int batteryLifeInt => Mathf.CeilToInt(batteryLife / 100f * 6f);
	public void RemoveFullBar(int bars) => batteryLife = Mathf.Max(0f, batteryLife - bars * 100f / 6f);
}

/// <summary>The toggle that arms a grenade or a mine.</summary>
public class ItemToggle : MonoBehaviour
{
	public bool toggleState;
	public void ToggleItem(bool on, int player = -1)
	{
		toggleState = on;
		ItemGrenade g = GetComponent<ItemGrenade>();
		if (g && on) g.isActive = true;
		ItemMine m = GetComponent<ItemMine>();
		if (m && on && m.state == ItemMine.States.Disarmed) m.state = ItemMine.States.Arming;
	}
}

/// <summary>A gun: Shoot fires from the muzzle and hurts the player its ray meets.</summary>
public class ItemGun : MonoBehaviour
{
	public enum State { Idle, OutOfAmmo, Buildup, Shooting, Reloading }
	public State stateCurrent;
	public Transform gunMuzzle;
	public int damage = 25;
	public float range = 30f;
	public int shots;

	public void Shoot()
	{
		ItemBattery b = GetComponent<ItemBattery>();
		if (b && b.batteryLifeInt <= 0) return;
		shots++;
		if (b) b.RemoveFullBar(1);
		stateCurrent = State.Shooting;
		Transform from = gunMuzzle ? gunMuzzle : transform;
		if (Physics.Raycast(from.position, from.forward, out RaycastHit hit, range, LayerMask.GetMask("Default", "Player"), QueryTriggerInteraction.Ignore))
		{
			PlayerAvatar p = hit.collider ? hit.collider.GetComponentInParent<PlayerAvatar>() : null;
			if (p && p.playerHealth) p.playerHealth.Hurt(damage, false);
		}
	}

	private void Update()
	{
		if (stateCurrent == State.Shooting) stateCurrent = State.Idle;
	}
}

/// <summary>Hurts the players it touches (not its own) by playerDamage, and the enemies it touches through EnemyHurt.</summary>
public class HurtCollider : MonoBehaviour
{
	public int playerDamage = 10, enemyDamage = 10;
	public float hitSpread = 180f, playerTumbleForce, playerTumbleTime;
	public bool deathPit;
	public Enemy enemyHost;
	public readonly List<PlayerAvatar> hurtPlayers = new();
	private readonly Dictionary<Object, float> cooldown = new();

	private void Update()
	{
		Collider own = GetComponent<Collider>();
		if (!own || !own.enabled) return;
		Bounds b = own.bounds;
		PlayerAvatar self = GetComponentInParent<PlayerAvatar>();
		PlayerTumble tumble = GetComponentInParent<PlayerTumble>();
		foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
			if (p && p != self && p.playerHealth && playerDamage > 0 && Touches(b, p.gameObject) && Strikes(tumble, p.rb) && Ready(p))
			{
				p.playerHealth.Hurt(playerDamage, false);
				hurtPlayers.Add(p);
			}
		// A tumble whose enemy hurt is overridden hurts no enemy.
		if (EnemyDirector.instance && (!tumble || Time.time > tumble.enemyHurtUntil))
			foreach (EnemyParent ep in EnemyDirector.instance.enemiesSpawned)
				if (ep && ep.Enemy && ep.Enemy != enemyHost && ep.Enemy.Rigidbody && Touches(b, ep.Enemy.Rigidbody.gameObject) && Strikes(tumble, ep.Enemy.Rigidbody.rb) && Ready(ep.Enemy))
					EnemyHurt(ep.Enemy);
	}

	private static bool Touches(Bounds b, GameObject g) =>
		g.GetComponentsInChildren<Collider>().Any(c => c.enabled && c.bounds.Intersects(b));

	// A tumble hurts only what its body strikes: moving into it at 2 m/s or more, not lying or held against it.
	private static bool Strikes(PlayerTumble tumble, Rigidbody other)
	{
		if (!tumble) return true;
		Vector3 to = other.transform.position - tumble.transform.position, v = tumble.rb.linearVelocity - other.linearVelocity;
		to.y = v.y = 0f;
		return Vector3.Dot(v, to.normalized) >= 2f;
	}

	private bool Ready(Object o)
	{
		if (cooldown.TryGetValue(o, out float t) && Time.time < t) return false;
		cooldown[o] = Time.time + 0.5f;
		return true;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool EnemyHurt(Enemy _enemy)
	{
		if (!_enemy || !_enemy.HasHealth || enemyDamage <= 0) return false;
		_enemy.Health.Hurt(enemyDamage, transform.forward);
		return true;
	}
}

/// <summary>A melee weapon: a swing turns its hurt collider on for the swing.</summary>
public class ItemMelee : MonoBehaviour
{
	public HurtCollider hurtCollider;
	public bool usesBatteryLogic;
	public int swings;
	private float swingUntil;

	public void ForceSwing(float time)
	{
		swings++;
		swingUntil = Time.time + time;
		if (hurtCollider) hurtCollider.gameObject.SetActive(true);
	}

	private void Update()
	{
		if (hurtCollider && swingUntil > 0f && Time.time > swingUntil) { hurtCollider.gameObject.SetActive(false); swingUntil = 0f; }
	}
}

/// <summary>The staff: charged, then cast at a point, where it hurts the players close by.</summary>
public class ItemStaff : MonoBehaviour
{
	public Transform tip;
	public int damage = 30;
	public float radius = 2f;
	public bool charged;
	public int casts;

	public void Charge() => charged = true;

	public void Cast(Vector3 at)
	{
		if (!charged) return;
		charged = false;
		casts++;
		ItemBattery b = GetComponent<ItemBattery>();
		if (b) b.RemoveFullBar(2);
		foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
			if (p && p.playerHealth && Vector3.Distance(p.transform.position + Vector3.up, at) <= radius) p.playerHealth.Hurt(damage, false);
	}
}

/// <summary>A grenade: armed by its toggle, it goes off when its timer reaches tickTime, hurting the players near it.</summary>
public class ItemGrenade : MonoBehaviour
{
	public bool isActive, exploded;
	public float tickTime = 3f, grenadeTimer, radius = 4f;
	public int damage = 50;
	public PlayerAvatar activatorPlayerAvatar;

	private void Update()
	{
		if (!isActive || exploded) return;
		grenadeTimer += Time.deltaTime;
		if (grenadeTimer < tickTime) return;
		exploded = true;
		foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
			if (p && p.playerHealth && Vector3.Distance(p.transform.position, transform.position) <= radius) p.playerHealth.Hurt(damage, false);
		GetComponent<PhysGrabObject>()?.DestroyPhysGrabObject();
	}
}

/// <summary>A mine: armed by its toggle, it goes off when a player steps close.</summary>
public class ItemMine : MonoBehaviour
{
	public enum States { Disarmed, Arming, Armed, Triggering, Triggered }
	public States state;
	public float armTime = 1f, radius = 1.2f;
	public int damage = 50;
	private float armed;

	private void Update()
	{
		if (state == States.Arming && (armed += Time.deltaTime) >= armTime) state = States.Armed;
		if (state != States.Armed) return;
		foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
			if (p && p.playerHealth && Vector3.Distance(p.transform.position, transform.position) <= radius)
			{
				state = States.Triggered;
				p.playerHealth.Hurt(damage, false);
			}
	}
}

/// <summary>
/// The whip: from Backswing it is Cast at castPosition; a player there is caught (tumbled and
/// tethered), anything else is let go and the cord retracts. FlingStart throws the caught target.
/// Each tick it checks that its holder is still valid, and drops back to Idle when not.
/// </summary>
public class ItemMeleeWhip : MonoBehaviour
{
	public enum State { Idle, Backswing, Cast, Tethered, Fling, Retract }
	public State currentState;
	public PhysGrabObject target;
	public int targetViewID, holderViewID;
	public PlayerAvatar holder;
	public Transform origin;
	public float reach = 6f, tetherLength, stretchTimer, flingForce = 12f;
	public Vector3 flingDirection, backswingDirection, castPosition;
	public WhipCord whip = new();
	public int flings;

	public void StateSet(State s, bool sync)
	{
		currentState = s;
		// The cord goes out with the cast; a backswing only draws the arm back.
		whip.out_ = s != State.Idle && s != State.Backswing;
	}

	/// <summary>Shortens a cast that would pass through the level; false when nothing is left of it.</summary>
	public bool CrackPathTryClip(ref Vector3 cast)
	{
		Vector3 from = origin ? origin.position : transform.position, d = cast - from;
		if (Physics.Raycast(from, d, out RaycastHit hit, d.magnitude, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
			cast = hit.point;
		return (cast - from).magnitude > 0.5f;
	}

	public void FlingStart(Vector3 direction, Vector3 side, float strength)
	{
		if (target && target.rb) target.rb.linearVelocity = direction * flingForce * strength;
		flings++;
		target = null;
		StateSet(State.Retract, false);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool HolderValid(PlayerAvatar _player)
	{
		return _player && !_player.isDisabled;
	}

	private void Update()
	{
		if (currentState == State.Idle) return;
		if (!HolderValid(holder)) { StateSet(State.Idle, false); target = null; return; }
		if (currentState == State.Cast)
		{
			PlayerAvatar caught = SemiFunc.PlayerGetList().FirstOrDefault(p => p && p.tumble && Vector3.Distance(p.transform.position + Vector3.up * 0.9f, castPosition) < 1.2f);
			if (caught)
			{
				caught.tumble.TumbleRequest(true, false);
				target = caught.tumble.physGrabObject;
				StateSet(State.Tethered, false);
			}
			else StateSet(State.Retract, false);
		}
		// A caught player stays tumbling while tethered.
		else if (currentState == State.Tethered && target)
		{
			PlayerTumble caught = target.GetComponent<PlayerTumble>();
			if (caught) caught.OverrideTumbleHold(0.1f);
		}
		else if (currentState == State.Retract) StateSet(State.Idle, false);
	}
}

/// <summary>The whip's cord.</summary>
public class WhipCord
{
	internal bool out_;
	public bool FullyRetracted() => !out_;
}
