// Stand-in for the host game's enemy classes (global namespace): the enemy and its parent,
// spawning and despawning, health with hurt and death events and the hurt flash, the nav agent
// wrapper, and the rigidbody that follows its agent. The other monsters are markers of their kind.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }
public enum EnemyState { None, Spawn, Roaming, ChasePrepare, Chase, LookUnder, Despawn }

public class EnemyParent : MonoBehaviour
{
	public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
	public string enemyName = "";
	public string enemyNameLocalized;
	public Difficulty difficulty;
	public float SpawnedTimeMin, SpawnedTimeMax;
	public GameObject EnableObject;
	public Enemy Enemy;
	public bool Spawned;

	private void Awake()
	{
		if (!Enemy) Enemy = GetComponentInChildren<Enemy>(true);
	}

	/// <summary>The level's spawn: the enemy is switched on and its spawn state runs.</summary>
	public void Spawn()
	{
		Spawned = true;
		EnableObject.SetActive(true);
		Enemy.CurrentState = EnemyState.Spawn;
		EnemyStateSpawn s = Enemy.GetComponent<EnemyStateSpawn>();
		if (s) s.OnSpawn.Invoke();
	}

	public void Despawn()
	{
		if (!Spawned) return;
		Spawned = false;
		Enemy.CurrentState = EnemyState.Despawn;
		EnemyStateDespawn d = Enemy.GetComponent<EnemyStateDespawn>();
		if (d) d.OnDespawn.Invoke();
		EnableObject.SetActive(false);
	}
}

public class Enemy : MonoBehaviour
{
	public EnemyType Type;
	public EnemyState CurrentState;
	public EnemyParent EnemyParent;
	public EnemyNavMeshAgent NavMeshAgent;
	public EnemyRigidbody Rigidbody;
	public EnemyHealth Health;
	public EnemyStateInvestigate StateInvestigate;
	public EnemyGrounded Grounded;
	public Transform KillLookAtTransform, CenterTransform;
	public bool HasHealth => Health;
	public bool HasGrounded => Grounded;
	internal float stunnedUntil = -1f, frozenUntil = -1f;

	private void Awake()
	{
		if (!EnemyParent) EnemyParent = GetComponentInParent<EnemyParent>(true);
		if (!NavMeshAgent) NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
		if (!Rigidbody) Rigidbody = EnemyParent ? EnemyParent.GetComponentInChildren<EnemyRigidbody>(true) : null;
		if (!Health) Health = GetComponent<EnemyHealth>();
		if (!StateInvestigate) StateInvestigate = GetComponent<EnemyStateInvestigate>();
	}

	public bool IsStunned() => Time.time < stunnedUntil;
	public void Stun(float time) => stunnedUntil = Time.time + time;
	public void Freeze(float time) => frozenUntil = Time.time + time;
}

public class EnemyGrounded : MonoBehaviour
{
	public bool grounded;
}

public class EnemyStateSpawn : MonoBehaviour { public UnityEvent OnSpawn = new(); }
public class EnemyStateDespawn : MonoBehaviour { public UnityEvent OnDespawn = new(); }
public class EnemyStateInvestigate : MonoBehaviour
{
	public UnityEvent onInvestigateTriggered = new();
	public Vector3 onInvestigateTriggeredPosition;
}

/// <summary>Health with hurt and death events; a hurt flashes the renderers under meshParent.</summary>
public class EnemyHealth : MonoBehaviour
{
	public int health = 100;
	public int healthCurrent;
	public Vector3 hurtDirection;
	public bool dead;
	public UnityEvent onHurt = new(), onDeath = new();
	[SerializeField] private Transform meshParent;
	private float flash;

	private void Awake()
	{
		healthCurrent = health;
	}

	public void Hurt(int damage, Vector3 direction)
	{
		if (dead || damage <= 0) return;
		hurtDirection = direction;
		healthCurrent = Mathf.Max(0, healthCurrent - damage);
		flash = 1f;
		Overlay(1f);
		onHurt.Invoke();
		if (healthCurrent <= 0)
		{
			dead = true;
			onDeath.Invoke();
		}
	}

	public void Heal(int amount)
	{
		if (!dead) healthCurrent = Mathf.Min(health, healthCurrent + amount);
	}

	private void Update()
	{
		if (flash <= 0f) return;
		flash = Mathf.MoveTowards(flash, 0f, Time.deltaTime * 4f);
		Overlay(flash);
	}

	private void Overlay(float amount)
	{
		if (!meshParent) return;
		foreach (Renderer r in meshParent.GetComponentsInChildren<Renderer>(true))
			foreach (Material m in r.sharedMaterials)
				if (m) m.SetFloat("_ColorOverlayAmount", amount);
	}
}

/// <summary>The game's wrapper of the enemy's NavMeshAgent.</summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
	public NavMeshAgent Agent;
	private float stopUntil = -1f, overrideUntil = -1f, defaultSpeed = -1f, defaultAccel;
	public Vector3 AgentVelocity => Agent && Agent.enabled ? Agent.velocity : Vector3.zero;

	private void Awake()
	{
		if (!Agent) Agent = GetComponent<NavMeshAgent>();
	}

	public void SetDestination(Vector3 p)
	{
		if (Time.time < stopUntil) return;
		Agent.SetDestination(p);
	}

	public void Stop(float time)
	{
		stopUntil = Time.time + time;
		Agent.ResetPath();
	}

	public void Warp(Vector3 p, bool keepVelocity = false)
	{
		Agent.Warp(p);
	}

	public void OverrideAgent(float speed, float accel, float time)
	{
		if (defaultSpeed < 0f) { defaultSpeed = Agent.speed; defaultAccel = Agent.acceleration; }
		Agent.speed = speed;
		Agent.acceleration = accel;
		overrideUntil = Time.time + time;
	}

	private void Update()
	{
		if (defaultSpeed >= 0f && Time.time > overrideUntil)
		{
			Agent.speed = defaultSpeed;
			Agent.acceleration = defaultAccel;
		}
	}
}

/// <summary>
/// The enemy's physical body: each fixed step it is pushed toward its controller (the agent), at
/// the controller's height plus its own, and turned to the controller's facing.
/// </summary>
public class EnemyRigidbody : MonoBehaviour
{
	public Enemy enemy;
	public Rigidbody rb;
	public PhysGrabObject physGrabObject;
	public Transform followTarget;
	public bool grabbed;
	public float height = 0.76f;
	private float disableUntil = -1f, overrideUntil = -1f, overrideSpeed;

	private void Awake()
	{
		if (!rb) rb = GetComponent<Rigidbody>();
		if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
	}

	public void DisableFollowPosition(float time, float resetSpeed)
	{
		disableUntil = Time.time + time;
	}

	public void OverrideFollowPosition(float time, float speed, float lerp = -1f)
	{
		overrideUntil = Time.time + time;
		overrideSpeed = speed;
	}

	public void JumpImpulse()
	{
		disableUntil = Mathf.Max(disableUntil, Time.time + 0.1f);
	}

	public float overCharge;

	/// <summary>Held by players, an enemy builds up overcharge.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void PhysGrabOverCharge()
	{
		overCharge += Time.fixedDeltaTime * physGrabObject.playerGrabbing.Count;
	}

	private void FixedUpdate()
	{
		grabbed = physGrabObject && physGrabObject.playerGrabbing.Count > 0;
		if (grabbed) PhysGrabOverCharge();
		if (!followTarget || !rb || rb.isKinematic || Time.time < disableUntil || grabbed || enemy && enemy.IsStunned()) return;
		Vector3 to = followTarget.position + Vector3.up * height - rb.position;
		to.y = 0f;
		float speed = Time.time < overrideUntil ? overrideSpeed : 5f;
		Vector3 v = Vector3.ClampMagnitude(to / Time.fixedDeltaTime * 0.5f, speed);
		rb.linearVelocity = new Vector3(v.x, rb.linearVelocity.y, v.z);
		rb.angularVelocity = Vector3.zero;
		transform.rotation = Quaternion.Slerp(transform.rotation, followTarget.rotation, 0.3f);
	}
}

public class EnemyVision : MonoBehaviour
{
	public UnityEvent onVisionTriggered;
	public Transform VisionTransform;
	public float VisionDistance = 10f, VisionDistanceClose = 3f, VisionDistanceCloseCrouch = 2f, VisionDotCrouch = 0.5f, VisionDotCrawl = 0.7f;
	public int VisionsToTriggerCrouch = 2, VisionsToTriggerCrawl = 4;
}

// The Hunter's own parts, removed by the plug-in.
public class EnemyHunter : MonoBehaviour { }
public class EnemyHunterAnim : MonoBehaviour { }
public class EnemyHunterAlwaysActive : MonoBehaviour { }

// The other monsters, by kind.
public class EnemyDuck : MonoBehaviour { }
public class EnemyGnome : MonoBehaviour { }
public class EnemyTick : MonoBehaviour { }
public class EnemyBang : MonoBehaviour { }
public class EnemySlowWalker : MonoBehaviour { }
public class EnemyCeilingEye : MonoBehaviour { }
public class EnemyThinMan : MonoBehaviour { }
public class EnemyValuableThrower : MonoBehaviour { }

/// <summary>An enemy orb: a valuable dropped by a killed monster.</summary>
public class EnemyValuable : MonoBehaviour
{
	public float indestructibleTimer = 5f;
	private void Update() { indestructibleTimer -= Time.deltaTime; }
}
