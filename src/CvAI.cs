/*
 * Runs an enemy AI that wears a player's look and acts through a per-frame state machine on the
 * host. Each host frame, Update gathers perception (gaze reports, visible players, scanned items)
 * and runs side behaviours such as stamina, threats, greetings, bumps and interrupts. It then
 * calls one State handler, which moves through Walk and turns through FaceTo, and last runs the
 * jump, obstacle and stuck checks, which read the walkFrame that Walk set. Items are grabbed,
 * carried, smashed or used as weapons through the hands component. State changes go only through
 * UpdateState, which broadcasts UpdateStateRPC so that host and clients reset stateImpulse,
 * stateClock and stateTimer together. In Update, clients only work out how much of the body their
 * camera sees and report it; the host uses these reports for form switching, the hack set and
 * greetings, and a SyncRPC every 4 s resends its whole view.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;

namespace CtrlV;

/// <summary>
/// One component per enemy. OnEnable and OnDisable keep the static All list, which lets Free,
/// TumbledPlayer and WhipHeldByCtrlV check what the other enabled instances hold or head for. This
/// way one instance skips an item another holds or targets, and a player another already holds.
/// </summary>
public class CvAI : MonoBehaviour
{
    /// <summary>
    /// Base walking speed in m/s. Walk lowers any requested speed to 2.86 when winded, to
    /// CrouchSpeed when crouched and to 1.3 with the map open. StaminaTick counts any agent speed
    /// of 3.2 m/s or more as sprinting, so SprintSpeed drains energy and WalkSpeed does not.
    /// </summary>
    internal const float WalkSpeed = 2.6f;
    internal const float SprintSpeed = 5f;
    /// <summary>
    /// Grab distance, measured from Pos to an object's centre point. TryPickUp grabs only inside
    /// it, and walks to a stand spot while farther than 0.8 × Reach (1.92 m). PickBackUp and
    /// StateSmash walk back until a loose item is inside it again.
    /// </summary>
    internal const float Reach = 2.4f;
    /// <summary>
    /// Default vision distance for CanSee. Sees cuts it to 12 m for a crouching player and 8 m for
    /// a crawling one, and NoticeTick passes its own distances.
    /// </summary>
    internal const float SightRange = 20f;
    /// <summary>
    /// Seconds a gaze report stays valid in watchers and noticers. Clients repeat a nonzero report
    /// every HeartbeatInterval, so an entry outlives about two lost reports; a report of 0 removes
    /// the player at once.
    /// </summary>
    private const float WatchTimeout = 1.2f;
    private const float HeartbeatInterval = 0.5f;
    /// <summary>
    /// Speed cap while crouched; Freeze and the crouched walk of HideFrom also request it directly.
    /// </summary>
    private const float CrouchSpeed = 1.5f;
    /// <summary>
    /// Seconds between Swing storing its aim and SwingTick striking. During this window
    /// HoldPointFor holds the weapon in the overhead or side wind-up pose.
    /// </summary>
    private const float WindUp = 0.38f;

    public ParticleSystem particleBits;
    public ParticleSystem particleDirectionalBits;
    public ParticleSystem particleSmoke;
    public Transform deathEffect;
    /// <summary>
    /// body shows the copied player and gets look, crouch, hold, knock, map and health data through
    /// the RPCs below. hands does the grabbing, throwing, striking and player holding that the host
    /// requests.
    /// </summary>
    public CvBody body;
    public CvHands hands;

    /// <summary>
    /// In this class it is written only by UpdateStateRPC and SyncRPC. The host therefore changes
    /// it through UpdateState, and both sides hold the same value.
    /// </summary>
    internal State currentState;
    internal Enemy enemy;
    internal PhotonView photonView;
    /// <summary>
    /// The player whose look is worn, set by WearRPC and SyncRPC. Greetings, bumps, buddies and
    /// shock witnesses skip this player.
    /// </summary>
    internal PlayerAvatar copied;
    internal bool crouched;
    /// <summary>
    /// Players flagged while he wears their look. On the host, HackTick keeps at most the copied
    /// player in it. On clients, ApplyHack rebuilds it from the view IDs the host sends, and
    /// CvHack.Set receives the result on both sides.
    /// </summary>
    internal readonly HashSet<PlayerAvatar> hacked = new HashSet<PlayerAvatar>();

    /// <summary>
    /// Last gaze level this client sent, and when. LocalGaze sends again only when the level
    /// changes or a nonzero level is older than HeartbeatInterval; the -99 start makes the first
    /// heartbeat due at once.
    /// </summary>
    private int sentWatching;
    private float sentTime = -99f;
    /// <summary>
    /// True on the first frame after a state change. Each handler runs its setup while it is set
    /// and clears it. UpdateStateRPC sets it, and OnHurt and RunFrom set it directly to restart
    /// Flee with a new destination.
    /// </summary>
    private bool stateImpulse = true;
    /// <summary>
    /// Scratch time for the current state, reset to 0 on every change. Handlers use it as either a
    /// countdown or a count-up.
    /// </summary>
    private float stateTimer;
    /// <summary>
    /// Seconds spent in the current state, advanced on every machine. It drives the give-up limits,
    /// such as 30 s in GetWeapon, 25 s in GetItem and 12 s in GrabPlayer.
    /// </summary>
    private float stateClock;
    private float decideTimer;
    private float scanTimer;
    /// <summary>
    /// Countdown to the next form switch, rolled between the SwitchMin and SwitchMax settings;
    /// FormTick forces it to 0 in some cases.
    /// </summary>
    private float switchTimer;
    private float lookTimer;
    private float syncTimer;
    private float sightTimer;
    private bool wasStunned;
    private bool seesSomeone;
    /// <summary>
    /// Object the current Get, Carry or Smash state works on. Free rejects any object that another
    /// instance has as its goal, and ObstacleTick never treats it as an obstacle.
    /// </summary>
    private PhysGrabObject goal;
    private PlayerAvatar prey;
    /// <summary>
    /// General destination, reused by Wander, Attack, HoldPlayer, Flee, the hide counters and
    /// bumps. CarryTarget falls back to it when there is no drop target.
    /// </summary>
    private Vector3 dest;
    private Vector3 wallPoint;
    private Vector3 pitPoint;
    private Vector3 pitAim;
    private Vector3 smashPoint;
    /// <summary>
    /// Carry damage plan from StateGet. willBreak decides whether the carry turns careless.
    /// breakNearCart puts the fumble within 4 m of the drop; otherwise it comes once the remaining
    /// distance falls under breakAtDistance.
    /// </summary>
    private bool willBreak;
    private bool breakNearCart;
    /// <summary>
    /// Set when he stands at the drop; it stays set until StateGet or AfterKnock clears it, and it
    /// switches Careless off.
    /// </summary>
    private bool placing;
    private float breakAtDistance;
    private float attackCooldown;
    /// <summary>
    /// Seconds of steady gun aim. It shrinks the random aim offset and gates the shot, and
    /// UpdateStateRPC resets it.
    /// </summary>
    private float aimTime;
    /// <summary>
    /// Seconds spent within 7 m of the copied player; more than 1.2 s forces a form switch.
    /// </summary>
    private float nearCopiedTime;
    private float tugCooldown;
    /// <summary>
    /// Decide and InterruptTick choose no targets before this time, which OnSpawn sets.
    /// </summary>
    private float warmupUntil;
    /// <summary>
    /// Smash plan. smashKind picks floor, wall, pit or fumble. smashCount and smashMax count knocks
    /// against the limit, smashStep is the phase inside one knock, and smashSpeed is the slam speed
    /// that AfterKnock raises.
    /// </summary>
    private SmashKind smashKind;
    private int smashCount;
    private int smashMax;
    private int smashStep;
    private float smashSpeed;
    /// <summary>
    /// Item value before the latest knock, used only for the knock log.
    /// </summary>
    private float lastValue;
    /// <summary>
    /// Cart chosen by DropTarget. It is null when the drop is an extraction point or the floor.
    /// </summary>
    private PhysGrabCart cart;
    private Transform dropTarget;
    /// <summary>
    /// Level of the last spawn; OnSpawn compares it to tell a new level from a respawn.
    /// </summary>
    private LevelGenerator warmedLevel;
    /// <summary>
    /// Last look sent: 0 none, 1 player, 2 object, 3 free point. SetLook compares kind and view
    /// with these to skip repeats. SetLookPoint sets kind 3, so the next SetLook always sends.
    /// </summary>
    private int lookKind;
    private int lookView;
    /// <summary>
    /// Monster being avoided. threatTimer paces ThreatTick at 0.4 s. After a hide ends,
    /// hideCooldown ignores threats farther than 4 m for a while.
    /// </summary>
    private Enemy threat;
    private float threatTimer;
    private float hideCooldown;
    private float unseenTimer;
    /// <summary>
    /// End of the current tumble or knockdown. Until then, Update runs only TumbleTick and
    /// LookTick.
    /// </summary>
    private float tumbleUntil;
    private float tumbleCheck;
    private Vector3 hideSpot;
    /// <summary>
    /// Start point and heading of a tumble or lunge; TumbleTick walks toward a point 7 m along
    /// tumbleDir from tumbleFrom.
    /// </summary>
    private Vector3 tumbleFrom;
    private Vector3 tumbleDir;
    /// <summary>
    /// knocked marks a lunge or tumble-launch. These roll at knockSpeed instead of the fixed 7.5→2
    /// m/s, and TumbleTick does not turn the body for them.
    /// </summary>
    private float knockSpeed;
    private bool knocked;
    /// <summary>
    /// hideRun picks sprinting over crouch-walking to the hide spot. hidden means the spot is
    /// reached and he is waiting, or frozen in place.
    /// </summary>
    private bool hideRun;
    private bool hidden;
    /// <summary>
    /// Crouched wandering, rolled on entering Wander; it also blocks random tumbles and hops.
    /// </summary>
    private bool sneaking;
    /// <summary>
    /// Jumps are spaced by this 0.9 s cooldown. blockedTimer counts time pressed against a low
    /// ledge, and linkJumped stops a second jump on the same off-mesh link.
    /// </summary>
    private float jumpCooldown;
    private float blockedTimer;
    private bool linkJumped;
    /// <summary>
    /// Used with stuckTimer to detect walking without covering 0.5 m. carryStuck counts such stalls
    /// while carrying; the second one drops the item.
    /// </summary>
    private Vector3 stuckFrom;
    private float stuckTimer;
    private int carryStuck;
    /// <summary>
    /// Time the held item has lagged behind an obstacle during Carry; 0.8 s makes him drop it and
    /// walk round.
    /// </summary>
    private float blockedHold;
    private float interruptTimer;
    /// <summary>
    /// hesitateFor and hesitateUntil give each pickup one short pause before the grab. standFor and
    /// standAt cache the stand spot, so it is computed once per target.
    /// </summary>
    private PhysGrabObject hesitateFor;
    private PhysGrabObject standFor;
    private float hesitateUntil;
    private Vector3? standAt;
    /// <summary>
    /// swingUntil ends the window in which LateUpdate lets the melee weapon hurt players.
    /// backOffUntil keeps him stepping back after a strike, and strafeUntil ends a sideways gun
    /// strafe.
    /// </summary>
    private float swingUntil;
    private float backOffUntil;
    private float strafeUntil;
    /// <summary>
    /// Last moment he entered Attack or saw his prey. Four quiet seconds let Attack put the weapon
    /// down to go for an orb.
    /// </summary>
    private float lastFightAt;
    private float orbCheck;
    /// <summary>
    /// Weapon put down for an orb; BestWeapon skips it while he fetches or smashes the orb.
    /// </summary>
    private PhysGrabObject parkedWeapon;
    /// <summary>
    /// Random aim offset for one aiming run. Its effect fades as aimTime grows, and each shot cuts
    /// it by 40%.
    /// </summary>
    private Vector3 aimError;
    private Vector3 strafeDir;
    private Vector3 swingAim;
    private bool swingOverhead;
    /// <summary>
    /// Time the tethered whip target gets flung; 0 means none is scheduled.
    /// </summary>
    private float whipFlingAt;
    private Vector3 whipAim;
    /// <summary>
    /// Time the current prey has been unreachable or blocked; 1.5 s makes Chase give up on that
    /// player.
    /// </summary>
    private float preyBlockedFor;
    /// <summary>
    /// True for an orb smash, false for a carry accident. It selects Pace, the knock limits and the
    /// AfterKnock branch, and Rank and BestWeapon read it.
    /// </summary>
    private bool smashingOrb;
    /// <summary>
    /// Value the carried item must fall to before the carry stops being careless; 0 lets it be
    /// wrecked completely.
    /// </summary>
    private float targetValue;
    /// <summary>
    /// Counter picked for the current threat; StateHide dispatches on it.
    /// </summary>
    private Counter counter;
    /// <summary>
    /// State left to hide, so EndHide can resume a carry or a smash.
    /// </summary>
    private State beforeHide;
    /// <summary>
    /// Push waiting to be applied during a knockdown, and the time it becomes due.
    /// </summary>
    private Vector3 knockPush;
    private float knockPushAt;
    /// <summary>
    /// True during a hit-caused knockdown; TumbleTick then runs KnockDownTick instead of the tumble
    /// roll.
    /// </summary>
    private bool knockedDown;
    /// <summary>
    /// A form switch is waiting for him to be unseen. unseenFor counts unseen seconds, and
    /// pendingFor the wait for the log.
    /// </summary>
    private bool switchPending;
    private float unseenFor;
    private float pendingFor;
    /// <summary>
    /// Delay after sprinting before stamina recharges, and the out-of-stamina flag.
    /// </summary>
    private float restTimer;
    private bool winded;
    /// <summary>
    /// A FaceTo request: expiry, target and turn rate; Face follows it until it expires.
    /// </summary>
    private float faceUntil;
    private Vector3 faceTarget;
    private float faceSpeed;
    /// <summary>
    /// Point to flee from after a hurt, a thrown grenade or a set mine. spooked makes Flee run from
    /// it and end in Linger.
    /// </summary>
    private Vector3 fleeFrom;
    private bool spooked;
    /// <summary>
    /// Paces NoticeTick at 0.4 s and the glances of LookAround.
    /// </summary>
    private float noticeTimer;
    private float sweepTimer;
    /// <summary>
    /// A longer facing hold from FaceFor. LookAround renews it as a FaceTo every frame until it
    /// expires.
    /// </summary>
    private float faceHoldUntil;
    private Vector3 faceHold;
    private float faceHoldSpeed;
    /// <summary>
    /// bumpTarget is a player he drifts toward for a staged collision. bumpVictim is the player of
    /// a running lunge until contact. bumpCheck paces the search at 1 s, and bumpUntil caps the
    /// approach at 8 s.
    /// </summary>
    private PlayerAvatar bumpTarget;
    private PlayerAvatar bumpVictim;
    private float bumpCheck;
    private float bumpUntil;
    /// <summary>
    /// Map pose state and when it closes.
    /// </summary>
    private bool mapOpen;
    private float mapUntil;
    /// <summary>
    /// How long a staring player has kept staring; 1.6 s can trigger a greeting.
    /// </summary>
    private float staredFor;
    /// <summary>
    /// Greeting progress, its step timer and the player being answered.
    /// </summary>
    private int greetStep;
    private float greetTimer;
    private PlayerAvatar greeted;
    /// <summary>
    /// Player he tags along with in Wander, and when that ends.
    /// </summary>
    private PlayerAvatar buddy;
    private float buddyUntil;
    /// <summary>
    /// Seconds into a careless carry before the planned fumble may happen.
    /// </summary>
    private float accidentCooldown;
    /// <summary>
    /// Pause after losing the item on a hop landing, before he walks back to it.
    /// </summary>
    private float fumblePause;
    /// <summary>
    /// Drops on hop landings during the current carry; StateGet resets it.
    /// </summary>
    private int knocks;
    /// <summary>
    /// Set when Decide picks an item heavier than the hands can lift. StateGet then still goes
    /// ahead to Carry, where he strains for 2.2 s and gives up.
    /// </summary>
    private bool misjudged;
    /// <summary>
    /// Sideways offset of the held item during a careless carry, between 0.25 and 0.45 m to one
    /// side.
    /// </summary>
    private float carelessSide;
    /// <summary>
    /// Item value seen on the previous carry frame; a drop of more than 0.5 against it counts as a
    /// hit.
    /// </summary>
    private float lastCarryValue;
    /// <summary>
    /// Whether the body was airborne last frame, so a landing can be detected.
    /// </summary>
    private bool wasAirborne;
    /// <summary>
    /// reactUntil stops him after an Oops. carefulUntil keeps the carry careful for a while after
    /// that. shockUntil freezes him after a bump or a breakage. oopsCooldown spaces reactions.
    /// </summary>
    private float reactUntil;
    private float carefulUntil;
    private float shockUntil;
    private float oopsCooldown;
    /// <summary>
    /// Last centre point of the carried item, looked at by Broke when it is destroyed in his hands.
    /// </summary>
    private Vector3 lastCarryPoint;
    /// <summary>
    /// Spot chosen for placing a mine, whether it is chosen yet, and the crouch time there.
    /// </summary>
    private Vector3 mineSpot;
    private bool mineSpotSet;
    private float mineCrouch;
    /// <summary>
    /// Pacing for DangerTick (0.2 s) and ObstacleTick (0.15 s), the active detour and the wait
    /// after any obstacle decision.
    /// </summary>
    private float dangerTimer;
    private float obstacleTimer;
    private float detourUntil;
    private float obstacleCooldown;
    private Vector3 detourPoint;
    /// <summary>
    /// Staff attack phase (0 approach, 1 charge while looking up, 2 aim and cast) and its timer.
    /// </summary>
    private int staffStep;
    private float staffTimer;

    /// <summary>
    /// Players whose last report was level 2 (body visible within 30 m), mapped to when that report
    /// expires.
    /// </summary>
    private readonly Dictionary<PlayerAvatar, float> watchers = new Dictionary<PlayerAvatar, float>();
    /// <summary>
    /// Objects Forget set aside, mapped to the time until which Free rejects them.
    /// </summary>
    private readonly Dictionary<PhysGrabObject, float> ignored = new Dictionary<PhysGrabObject, float>();
    /// <summary>
    /// Rebuilt by Scan every 1.5 s; weapons also gets grenades and mines from ScanExtras.
    /// </summary>
    private readonly List<PhysGrabObject> weapons = new List<PhysGrabObject>();
    private readonly List<PhysGrabObject> orbs = new List<PhysGrabObject>();
    private readonly List<PhysGrabCart> carts = new List<PhysGrabCart>();
    private readonly List<Collider> pits = new List<Collider>();
    /// <summary>
    /// Orbs already logged as too heavy, so each is logged once.
    /// </summary>
    private readonly HashSet<PhysGrabObject> reportedHeavy = new HashSet<PhysGrabObject>();
    /// <summary>
    /// Last time a Hide or Freeze threat was seen. It raises the chances of sneaking in Wander
    /// (within 40 s) and crouching in Linger (within 15 s).
    /// </summary>
    private float threatSeenAt = -99f;
    /// <summary>
    /// Starts at 15, so no random tumble, lunge or bump happens in the first 15 s.
    /// </summary>
    private float tumbleCooldown = 15f;
    /// <summary>
    /// Start value that lets the first cart or tumble hit pass the 0.5 s debounce.
    /// </summary>
    private float knockHitAt = -9f;
    /// <summary>
    /// Frame in which Walk last ran. JumpTick, StuckTick and ObstacleTick count this frame or the
    /// one before as walking.
    /// </summary>
    private int walkFrame = -1;
    /// <summary>
    /// Players whose last report was level 1 or 2 (any part of the body visible within 90 m),
    /// mapped to the expiry time.
    /// </summary>
    private readonly Dictionary<PlayerAvatar, float> noticers = new Dictionary<PlayerAvatar, float>();
    /// <summary>
    /// Start of a pending melee swing; -1 means none.
    /// </summary>
    private float swingStart = -1f;
    /// <summary>
    /// Time the whip cast follows its backswing; -1 means no backswing is running.
    /// </summary>
    private float whipCastAt = -1f;
    /// <summary>
    /// Players Chase gave up on, mapped to the time PickPrey may pick them again (8 s later).
    /// </summary>
    private readonly Dictionary<PlayerAvatar, float> blockedPrey = new Dictionary<PlayerAvatar, float>();
    /// <summary>
    /// -1 until StaminaTick first runs and fills it to energyMax.
    /// </summary>
    private float energy = -1f;
    private float energyMax = 40f;
    /// <summary>
    /// Last time a spooked flight ended; for 3 s after it, Linger always crouches.
    /// </summary>
    private float lastFled = -99f;
    /// <summary>
    /// Objects he has noticed, with the time; Knows gates every item choice on this.
    /// </summary>
    private readonly Dictionary<PhysGrabObject, float> seen = new Dictionary<PhysGrabObject, float>();
    /// <summary>
    /// Live lists from ScanExtras; DangerTick checks grenades.
    /// </summary>
    private readonly List<ItemGrenade> grenades = new List<ItemGrenade>();
    private readonly List<ItemMine> mines = new List<ItemMine>();
    /// <summary>
    /// Level points mapped to when he was last within 6 m; PickExplore prefers points not visited
    /// lately.
    /// </summary>
    private readonly Dictionary<LevelPoint, float> visited = new Dictionary<LevelPoint, float>();
    /// <summary>
    /// Random first delays for bumps and map checks are rolled in Awake; the first greeting waits
    /// 15 s.
    /// </summary>
    private float bumpCooldown;
    private float mapNext;
    private float greetCooldown = 15f;
    /// <summary>
    /// -1 when not greeting; otherwise 0 crouch-spam, 1 hop, 2 nod.
    /// </summary>
    private int greetKind = -1;
    /// <summary>
    /// Time in Wander at which he stops as if he had taken a wrong turn; -1 for none.
    /// </summary>
    private float wrongTurnAt = -1f;
    /// <summary>
    /// Time the primed grenade gets thrown; -1 when none is cooking.
    /// </summary>
    private float cookUntil = -1f;
    /// <summary>
    /// Live grenades already dealt with, so DangerTick reacts once per grenade.
    /// </summary>
    private readonly HashSet<ItemGrenade> handledGrenades = new HashSet<ItemGrenade>();

    /// <summary>
    /// Buffer shared by Clear and ClearTo across all instances. RaycastNonAlloc fills at most 16
    /// entries per ray.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[16];
    internal static readonly List<CvAI> All = new List<CvAI>();
    /// <summary>
    /// Counter per monster parent, shared by all instances and cleared once it holds more than 64.
    /// </summary>
    private static readonly Dictionary<EnemyParent, Counter> counters = new Dictionary<EnemyParent, Counter>();
    /// <summary>
    /// ObstacleMask is what ObstacleTick sphere-casts for; SolidMask is the headroom and clearance
    /// check for hops and detours.
    /// </summary>
    private static readonly int ObstacleMask = LayerMask.GetMask("PhysGrabObject");
    private static readonly int SolidMask = LayerMask.GetMask("Default", "PhysGrabObject");

    /// <summary>
    /// Joins All only while enabled, so disabled instances are ignored by the checks that scan it.
    /// </summary>
    private void OnEnable()
    {
        All.Add(this);
    }

    private void OnDisable()
    {
        All.Remove(this);
    }

    private void Awake()
    {
        // Set here, since the engine forbids Random in field initializers.
        bumpCooldown = Random.Range(45f, 90f);
        mapNext = Random.Range(20f, 60f);
        // EnemyStateSpawn, EnemyStateDespawn and EnemyHealth are used without null checks, so the
        // object must carry them; EnemyStateInvestigate is optional.
        enemy = GetComponent<Enemy>();
        photonView = GetComponent<PhotonView>();
        EnemyStateInvestigate investigate = GetComponent<EnemyStateInvestigate>();
        if (investigate != null)
        {
            investigate.onInvestigateTriggered.AddListener(OnInvestigate);
        }
        GetComponent<EnemyStateSpawn>().OnSpawn.AddListener(OnSpawn);
        GetComponent<EnemyStateDespawn>().OnDespawn.AddListener(OnDespawn);
        EnemyHealth health = GetComponent<EnemyHealth>();
        health.onHurt.AddListener(OnHurt);
        health.onDeath.AddListener(OnDeath);
    }

    /// <summary>
    /// Every host-only step of this class is gated on this; in single-player it is true.
    /// </summary>
    private static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

    /// <summary>
    /// Uses the enemy rigidbody's transform when there is one, else this transform; every distance
    /// check in the class is made from this point.
    /// </summary>
    private Vector3 Pos => enemy.Rigidbody != null ? enemy.Rigidbody.transform.position : transform.position;

    /// <summary>
    /// Ground point under Pos, one CvFactory.PivotHeight below it; used for navmesh sampling and
    /// path starts.
    /// </summary>
    private Vector3 Feet => Pos + Vector3.down * CvFactory.PivotHeight;

    /// <summary>
    /// Facing flattened onto the ground. When it is almost vertical (squared length 0.01 or less)
    /// it falls back to world forward, so callers always get a unit vector.
    /// </summary>
    private Vector3 Fwd
    {
        get
        {
            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            return forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
        }
    }

    /// <summary>
    /// Cross(up, forward) gives the right-hand side in Unity's axes; forward (0,0,1) yields
    /// (1,0,0).
    /// </summary>
    private Vector3 Right => Vector3.Cross(Vector3.up, Fwd);

    /// <summary>
    /// False in Spawn and Despawn; many side behaviours and gaze checks are off then.
    /// </summary>
    private bool Present => currentState != State.Spawn && currentState != State.Despawn;

    private bool WarmingUp => Time.time < warmupUntil;

    /// <summary>
    /// Host-side frame driver; the order of the steps matters, as the comments inside explain.
    /// </summary>
    private void Update()
    {
        float dt = Time.deltaTime;
        // Advances on every machine, so clients can use stateClock too.
        stateClock += dt;
        // Runs before the host check because every machine reports what its own camera sees.
        LocalGaze();
        if (!IsHost)
        {
            return;
        }
        // Nothing runs until the level is built.
        if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
        {
            return;
        }
        // The engine put the enemy into despawn without this AI following, so he drops what he
        // holds and switches state.
        if (enemy.CurrentState == EnemyState.Despawn && currentState != State.Despawn)
        {
            hands.Drop(Vector3.zero);
            UpdateState(State.Despawn);
        }
        // These cooldowns keep running through stuns and tumbles.
        attackCooldown -= dt;
        tugCooldown -= dt;
        // Perception, hack state and syncing run before the stun check, so they continue while
        // stunned.
        Perceive(dt);
        HackTick();
        SyncTick(dt);
        // While stunned, the rest of the frame is skipped. On the first stunned frame any held
        // player and item are released, and tumbleUntil = 0 cuts a running tumble short.
        if (enemy.IsStunned())
        {
            tumbleUntil = 0f;
            if (!wasStunned)
            {
                wasStunned = true;
                if (hands.heldPlayer != null)
                {
                    hands.ReleasePlayer(0f);
                }
                hands.Drop(Vector3.zero);
            }
            return;
        }
        // Coming out of a stun resumes in Wander unless he is fleeing, because whatever he held
        // was dropped.
        if (wasStunned)
        {
            wasStunned = false;
            if (Present && currentState != State.Flee)
            {
                UpdateState(State.Wander);
            }
        }
        if (Present)
        {
            FormTick(dt);
        }
        // A knockdown's flag is cleared once its tumble time runs out; EndKnockDown puts the agent
        // back on the navmesh.
        if (knockedDown && Time.time >= tumbleUntil)
        {
            EndKnockDown();
        }
        // During a tumble or knockdown, state handlers, Face and the jump, obstacle and stuck
        // checks are all skipped.
        if (Time.time < tumbleUntil)
        {
            TumbleTick();
            LookTick(dt);
            return;
        }
        // Side behaviours run before the state handler. Each may change state or set flags the
        // handler reads this frame, such as bumpTarget, greetKind, shockUntil or winded.
        StaminaTick(dt);
        NoticeTick(dt);
        DangerTick(dt);
        GreetTick(dt);
        MapTick(dt);
        BumpTick(dt);
        if (Present)
        {
            ThreatTick(dt);
        }
        if (Present)
        {
            InterruptTick(dt);
        }
        // Placed after the tumble return, so the tumble cooldown pauses during tumbles and stuns.
        tumbleCooldown -= dt;
        // Despawn and Off have no handler and do nothing here.
        switch (currentState)
        {
            case State.Spawn:
                StateSpawn();
                break;
            case State.Wander:
                StateWander();
                break;
            case State.Linger:
                StateLinger();
                break;
            case State.GetWeapon:
                StateGetWeapon();
                break;
            case State.Attack:
                StateAttack();
                break;
            case State.GetItem:
                StateGet(State.Carry);
                break;
            case State.GetOrb:
                StateGet(State.Smash);
                break;
            case State.Carry:
                StateCarry();
                break;
            case State.Smash:
                StateSmash();
                break;
            case State.GrabPlayer:
                StateGrabPlayer();
                break;
            case State.HoldPlayer:
                StateHoldPlayer();
                break;
            case State.Flee:
                StateFlee();
                break;
            case State.Hide:
                StateHide();
                break;
        }
        if (Present)
        {
            // Runs after the handler, so this frame's FaceTo calls take effect.
            Face();
        }
        // These read walkFrame, which Walk set during the handler, so they must follow it.
        JumpTick(dt);
        ObstacleTick(dt);
        StuckTick(dt);
        LookTick(dt);
    }

    /// <summary>
    /// Until the enemy's ground check is ready (HasGrounded false), a 0.96 m ray down from Pos
    /// against the Default layer stands in for it.
    /// </summary>
    private bool Grounded
    {
        get
        {
            if (!enemy.HasGrounded)
            {
                return Physics.Raycast(Pos, Vector3.down, 0.96f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
            }
            return enemy.Grounded.grounded;
        }
    }

    /// <summary>
    /// Launches a physics jump. It refuses while on cooldown, airborne, holding a player or
    /// stunned, or when the held item's heaviness is above 0.6. Follow-position is turned off for
    /// airTime so the agent does not pull the rigidbody back mid-air. The flat part of flatVelocity
    /// plus up is added as a velocity change, and JumpRPC lets every body play the jump.
    /// </summary>
    private void Jump(Vector3 flatVelocity, float up, float airTime = 0.35f)
    {
        if (jumpCooldown > 0f || !Grounded || hands.heldPlayer != null || enemy.IsStunned())
        {
            return;
        }
        if (hands.held != null && hands.Heaviness > 0.6f)
        {
            return;
        }
        jumpCooldown = 0.9f;
        enemy.Rigidbody.DisableFollowPosition(airTime, 10f);
        enemy.Rigidbody.JumpImpulse();
        enemy.Rigidbody.rb.AddForce(Flat(flatVelocity) + Vector3.up * up, ForceMode.VelocityChange);
        Rpc("JumpRPC", RpcTarget.All);
    }

    /// <summary>
    /// Jumps in two cases: crossing a navmesh off-mesh link, and standing stuck against a low ledge
    /// while walking.
    /// </summary>
    private void JumpTick(float dt)
    {
        jumpCooldown -= dt;
        if (!Present || !Grounded)
        {
            return;
        }
        NavMeshAgent agent = enemy.NavMeshAgent != null ? enemy.NavMeshAgent.Agent : null;
        // One jump per link; linkJumped resets once the agent leaves the link.
        if (agent != null && agent.isOnOffMeshLink)
        {
            if (linkJumped)
            {
                return;
            }
            linkJumped = true;
            Vector3 end = agent.currentOffMeshLinkData.endPos;
            // up = sqrt(2·9.81·(max(rise,0)+0.5)) clears the link end by 0.5 m. Flight is the rise
            // time plus the fall time back down. Example: rise 1 m gives up 5.42 m/s and flight
            // 0.553 + 0.319 = 0.872 s; a 1 m drop gives up 3.13 m/s and the same 0.872 s. The flat
            // distance divided by flight (at least 0.35 s) sets the horizontal speed.
            float rise = end.y - Feet.y;
            Vector3 flat = Flat(end - Feet);
            float up = Mathf.Sqrt(19.62f * (Mathf.Max(rise, 0f) + 0.5f));
            float flight = up / 9.81f + Mathf.Sqrt(2f * Mathf.Max(0.5f, 0.5f + Mathf.Max(rise, 0f) - rise) / 9.81f);
            Jump(flat / Mathf.Max(flight, 0.35f), up, 0.35f);
            return;
        }
        linkJumped = false;
        // Walk did not run this frame or the last, so he is not trying to move and no ledge jump
        // applies.
        if (walkFrame < Time.frameCount - 1)
        {
            blockedTimer = 0f;
            return;
        }
        int mask = LayerMask.GetMask("Default");
        // A ledge is a hit 0.3 m up within 0.7 m with no hit 1.2 m up within 0.9 m, while moving
        // under 0.6 m/s; 0.35 s of that triggers a step-up jump.
        bool low = Physics.Raycast(Feet + Vector3.up * 0.3f, Fwd, 0.7f, mask, QueryTriggerInteraction.Ignore);
        bool high = Physics.Raycast(Feet + Vector3.up * 1.2f, Fwd, 0.9f, mask, QueryTriggerInteraction.Ignore);
        bool slow = enemy.Rigidbody != null && enemy.Rigidbody.rb.linearVelocity.magnitude < 0.6f;
        blockedTimer = low && !high && slow ? blockedTimer + dt : 0f;
        if (blockedTimer > 0.35f)
        {
            blockedTimer = 0f;
            Jump(Fwd * 2.5f, 4.6f, 0.35f);
        }
    }

    /// <summary>
    /// chancePerSecond × deltaTime turns a per-second rate into a per-frame chance. He hops only
    /// when faster than 3 m/s and empty-handed, carrying on forward at 0.8 of the agent speed.
    /// </summary>
    private void MaybeHop(float chancePerSecond)
    {
        if (Random.value < chancePerSecond * Time.deltaTime && enemy.NavMeshAgent.AgentVelocity.magnitude > 3f && !hands.Holding)
        {
            Jump(Fwd * enemy.NavMeshAgent.AgentVelocity.magnitude * 0.8f, 4.2f, 0.35f);
        }
    }

    /// <summary>
    /// Detects walking without covering 0.5 m. At 1.2 s it tries one jump. At 2.5 s it warps to the
    /// nearest navmesh point within 1.5 m and recovers in a way that depends on the state. Not
    /// walking, lingering or being grabbed by a player resets the check.
    /// </summary>
    private void StuckTick(float dt)
    {
        bool walking = walkFrame >= Time.frameCount - 1 && currentState != State.Linger;
        if (!walking || enemy.Rigidbody != null && enemy.Rigidbody.grabbed)
        {
            stuckTimer = 0f;
            stuckFrom = Pos;
            return;
        }
        if (Vector3.Distance(Flat(Pos), Flat(stuckFrom)) > 0.5f)
        {
            stuckFrom = Pos;
            stuckTimer = 0f;
            return;
        }
        stuckTimer += dt;
        // True only on the frame the timer crosses 1.2 s, so the stall gets exactly one jump.
        if (stuckTimer > 1.2f && stuckTimer - dt <= 1.2f)
        {
            Jump(Fwd * 2.5f, 4.8f, 0.35f);
        }
        if (stuckTimer < 2.5f)
        {
            return;
        }
        stuckTimer = 0f;
        stuckFrom = Pos;
        CvPlugin.Debug(string.Format("[Ctrl+V] stuck in {0}, trying something else", currentState));
        if (enemy.NavMeshAgent != null && NavMesh.SamplePosition(Feet, out NavMeshHit hit, 1.5f, -1))
        {
            enemy.NavMeshAgent.Warp(hit.position, false);
        }
        switch (currentState)
        {
            case State.GetWeapon:
            case State.GetItem:
            case State.GetOrb:
                // Priority items (orbs, weapons, grenades, mines) are set aside for 12–20 s,
                // anything else for 90 s.
                Forget(goal, Priority(goal) ? Random.Range(12f, 20f) : 90f);
                UpdateState(State.Wander);
                return;
            case State.Carry:
                // A carry needs two stalls before he gives up and drops the item.
                if (++carryStuck >= 2)
                {
                    carryStuck = 0;
                    PhysGrabObject held = hands.held;
                    hands.Drop(Vector3.zero);
                    Forget(held, 90f);
                    UpdateState(State.Wander);
                }
                return;
            case State.Wander:
            case State.Attack:
            case State.HoldPlayer:
                // For roaming states a fresh point 6–25 m away replaces the blocked destination.
                dest = PickPoint(6f, 25f);
                return;
            case State.Flee:
                UpdateState(State.Wander);
                return;
            // While hiding, the stall spot becomes the hiding spot for 2–4 s.
            case State.Hide:
                hidden = true;
                stateTimer = Random.Range(2f, 4f);
                SetCrouch(true);
                return;
            case State.Smash:
                // A wall or pit smash that stalls falls back to floor slams from the first step.
                smashKind = SmashKind.Floor;
                Step(0);
                return;
            default:
                UpdateState(State.Wander);
                break;
        }
    }

    /// <summary>
    /// Host physics step. It keeps the hold point in front of him each physics tick: a held player
    /// 1.15 m ahead and 1.35 m up, an item at HoldPointFor for the current state.
    /// </summary>
    private void FixedUpdate()
    {
        if (!IsHost || !Present)
        {
            return;
        }
        if (Moving)
        {
            // Stair help only while the agent moves (over 0.2 m/s, see Moving).
            StairAssist.FixedTick(enemy, CvFactory.PivotHeight, 0.3f);
        }
        if (hands.heldPlayer != null)
        {
            hands.holdPoint = Pos + Fwd * 1.15f + Vector3.up * 1.35f;
            return;
        }
        if (hands.Holding)
        {
            hands.holdPoint = HoldPointFor(currentState);
        }
    }

    /// <summary>
    /// Squared speed above 0.04 means more than 0.2 m/s.
    /// </summary>
    private bool Moving => enemy.NavMeshAgent != null && enemy.NavMeshAgent.AgentVelocity.sqrMagnitude > 0.04f;

    /// <summary>
    /// Feeds the gaze of the local player to the host. The host records its own player directly. A
    /// client sends GazeReportRPC when the level changes and, while it is nonzero, at least every
    /// HeartbeatInterval; a 0 is sent once on the change.
    /// </summary>
    private void LocalGaze()
    {
        int watching = ComputeLocalWatching();
        PlayerAvatar local = PlayerAvatar.instance;
        if (IsHost)
        {
            if (local != null)
            {
                ReportWatch(local, watching);
            }
            return;
        }
        if (!SemiFunc.IsMultiplayer() || photonView == null)
        {
            return;
        }
        if (watching != sentWatching || watching > 0 && Time.time - sentTime > HeartbeatInterval)
        {
            sentWatching = watching;
            sentTime = Time.time;
            photonView.RPC("GazeReportRPC", RpcTarget.MasterClient, watching);
        }
    }

    /// <summary>
    /// Returns 2 if the body is in the camera view and unblocked within 30 m, 1 if visible only
    /// farther away (up to 90 m), else 0. Three points 0.35, 0.9 and 1.45 m up the body are tested.
    /// A point counts if it lies inside a slightly widened viewport (-0.05 to 1.05) in front of the
    /// camera and is either within 1.2 m or has a clear line. Example: only the head visible at 40
    /// m returns 1, a noticer but not a watcher.
    /// </summary>
    private int ComputeLocalWatching()
    {
        if (body == null || !body.Visible || !Present)
        {
            return 0;
        }
        PlayerAvatar local = PlayerAvatar.instance;
        if (local == null || local.isDisabled || local.deadSet)
        {
            return 0;
        }
        Camera cam = CameraUtils.Instance != null ? CameraUtils.Instance.MainCamera : null;
        if (cam == null || !cam.isActiveAndEnabled)
        {
            return 0;
        }
        Vector3 eye = cam.transform.position;
        Vector3 bodyPos = body.transform.position;
        int result = 0;
        for (int i = 0; i < 3; i++)
        {
            Vector3 point = bodyPos + Vector3.up * (0.35f + 0.55f * i);
            float distance = Vector3.Distance(eye, point);
            if (distance > 90f)
            {
                continue;
            }
            Vector3 view = cam.WorldToViewportPoint(point);
            if (view.z <= 0.05f || view.x < -0.05f || view.x > 1.05f || view.y < -0.05f || view.y > 1.05f)
            {
                continue;
            }
            // Within 1.2 m the point counts without a ray, since the camera may sit inside nearby
            // geometry.
            if (distance < 1.2f || Clear(eye, point, null))
            {
                if (distance <= 30f)
                {
                    return 2;
                }
                result = 1;
            }
        }
        return result;
    }

    /// <summary>
    /// Level 2 puts the player in both watchers and noticers, level 1 in noticers only, and 0
    /// removes them from both. Entries expire WatchTimeout after the last report.
    /// </summary>
    private void ReportWatch(PlayerAvatar p, int watching)
    {
        if (p == null)
        {
            return;
        }
        if (watching >= 2)
        {
            watchers[p] = Time.time + WatchTimeout;
        }
        else
        {
            watchers.Remove(p);
        }
        if (watching >= 1)
        {
            noticers[p] = Time.time + WatchTimeout;
            return;
        }
        noticers.Remove(p);
    }

    /// <summary>
    /// Expired entries stay in the dictionary and are skipped by comparing the expiry with the
    /// current time.
    /// </summary>
    private bool AnyNoticer()
    {
        foreach (KeyValuePair<PlayerAvatar, float> entry in noticers)
        {
            if (Valid(entry.Key) && entry.Value >= Time.time)
            {
                return true;
            }
        }
        return false;
    }

    private bool AnyWatcher()
    {
        foreach (KeyValuePair<PlayerAvatar, float> entry in watchers)
        {
            if (Valid(entry.Key) && entry.Value >= Time.time)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// First removes anyone but the copied player, for example after a form change. Then it adds
    /// the copied player when the body is visible and someone watches it (a level 2 report) or he
    /// sees any player. HashSet.Add returns false for a repeat, so SendHack runs only on a real
    /// change.
    /// </summary>
    private void HackTick()
    {
        if (hacked.RemoveWhere(p => p == null || p != copied) > 0)
        {
            CvPlugin.Debug("[Ctrl+V] hack released: he no longer wears them");
            SendHack();
        }
        if (Present && Valid(copied) && body != null && body.Visible && (AnyWatcher() || seesSomeone) && hacked.Add(copied))
        {
            CvPlugin.Debug("[Ctrl+V] " + copied.playerName + " is hacked while he wears them");
            SendHack();
        }
    }

    /// <summary>
    /// Broadcasts the whole set as view IDs; clients replace their set with it, so an empty array
    /// clears it.
    /// </summary>
    private void SendHack()
    {
        int[] ids = hacked.Where(p => p != null && p.photonView != null).Select(p => p.photonView.ViewID).ToArray();
        Rpc("HackRPC", RpcTarget.All, new object[] { ids });
    }

    /// <summary>
    /// Sends only if something was flagged, so it does nothing when already clear.
    /// </summary>
    private void ClearHack()
    {
        if (hacked.Count == 0)
        {
            return;
        }
        hacked.Clear();
        SendHack();
    }

    /// <summary>
    /// Every 0.2 s it checks whether any player is in sight and stops at the first one; every 1.5 s
    /// it rescans the level's items.
    /// </summary>
    private void Perceive(float dt)
    {
        sightTimer -= dt;
        if (sightTimer <= 0f)
        {
            sightTimer = 0.2f;
            seesSomeone = false;
            if (Present && !enemy.IsStunned())
            {
                foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
                {
                    if (Sees(player))
                    {
                        seesSomeone = true;
                        break;
                    }
                }
            }
        }
        scanTimer -= dt;
        if (scanTimer <= 0f)
        {
            scanTimer = 1.5f;
            Scan();
        }
    }

    /// <summary>
    /// Rebuilds the item lists from the scene. Guns, melee items, grenades and mines go into
    /// weapons without duplicates. Orbs are objects with EnemyValuable. Carts count only with an
    /// inCart point. The pit list is rebuilt only when empty or when an entry has been destroyed.
    /// </summary>
    private void Scan()
    {
        weapons.Clear();
        foreach (ItemGun gun in FindObjectsOfType<ItemGun>())
        {
            if (gun != null && gun.GetComponent<PhysGrabObject>() is PhysGrabObject grab)
            {
                weapons.Add(grab);
            }
        }
        foreach (ItemMelee melee in FindObjectsOfType<ItemMelee>())
        {
            if (melee != null && melee.GetComponent<PhysGrabObject>() is PhysGrabObject grab && !weapons.Contains(grab))
            {
                weapons.Add(grab);
            }
        }
        orbs.Clear();
        foreach (EnemyValuable orb in FindObjectsOfType<EnemyValuable>())
        {
            if (orb != null && orb.GetComponent<PhysGrabObject>() is PhysGrabObject grab)
            {
                orbs.Add(grab);
            }
        }
        ScanExtras();
        carts.Clear();
        carts.AddRange(FindObjectsOfType<PhysGrabCart>().Where(c => c != null && c.inCart != null));
        if (pits.Count == 0 || pits.Any(c => c == null))
        {
            pits.Clear();
            foreach (HurtCollider hurt in FindObjectsOfType<HurtCollider>())
            {
                if (hurt != null && hurt.deathPit && hurt.GetComponent<Collider>() is Collider pit)
                {
                    pits.Add(pit);
                }
            }
        }
    }

    /// <summary>
    /// Vision range drops for low players: 8 m crawling, 12 m crouching, SightRange otherwise.
    /// </summary>
    private bool Sees(PlayerAvatar p)
    {
        if (!Valid(p) || p.PlayerVisionTarget == null || p.PlayerVisionTarget.VisionTransform == null)
        {
            return false;
        }
        return CanSee(p.PlayerVisionTarget.VisionTransform.position, null, p.isCrawling ? 8f : p.isCrouching ? 12f : SightRange);
    }

    /// <summary>
    /// Within 3 m anything in range counts, whatever the angle. Farther away the target must lie
    /// within 70° of his facing on the ground plane and have a clear line. Example: a player 10 m
    /// away at 80° to the side is not seen.
    /// </summary>
    private bool CanSee(Vector3 point, Transform ignore, float range = SightRange)
    {
        Vector3 eye = body != null && body.visionPoint != null ? body.visionPoint.position : Pos + Vector3.up;
        Vector3 toPoint = point - eye;
        float distance = toPoint.magnitude;
        if (distance > range)
        {
            return false;
        }
        if (distance > 3f && Vector3.Angle(Fwd, Vector3.ProjectOnPlane(toPoint, Vector3.up)) > 70f)
        {
            return false;
        }
        return Clear(eye, point, ignore);
    }

    /// <summary>
    /// Casts from one point to the other, stopping 0.05 m short so the target's own surface is not
    /// hit. His own enemy hierarchy, the ignored transform and any player or tumble are passed
    /// through. Loose grab objects do not block, but any other hit or a hinged grab object does.
    /// </summary>
    private bool Clear(Vector3 from, Vector3 to, Transform ignore)
    {
        Vector3 delta = to - from;
        float length = delta.magnitude;
        if (length < 0.001f)
        {
            return true;
        }
        int count = Physics.RaycastNonAlloc(from, delta / length, Hits, length - 0.05f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Transform hit = Hits[i].transform;
            if (hit == null)
            {
                continue;
            }
            if (enemy != null && enemy.EnemyParent != null && hit.IsChildOf(enemy.EnemyParent.transform))
            {
                continue;
            }
            if (ignore != null && hit.IsChildOf(ignore))
            {
                continue;
            }
            if (hit.CompareTag("Player") || hit.GetComponentInParent<PlayerAvatar>() != null || hit.GetComponentInParent<PlayerTumble>() != null)
            {
                continue;
            }
            PhysGrabObject grab = hit.GetComponentInParent<PhysGrabObject>();
            if (grab == null || grab.GetComponent<PhysGrabHinge>() != null)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// An object counts as in reach when both the eye and the grab origin have clear lines to its
    /// centre. When navmesh points exist for both ends, the walking path must also be no longer
    /// than 1.5 × the flat distance + 1.2 m. Example: 2 m apart allows a path of up to 4.2 m, which
    /// rejects items behind a wall. If sampling or pathing fails, the path test is skipped.
    /// </summary>
    private bool InReach(PhysGrabObject o)
    {
        Vector3 point = o.centerPoint;
        Vector3 eye = body != null && body.visionPoint != null ? body.visionPoint.position : Pos + Vector3.up;
        if (!ClearTo(eye, point, o.transform))
        {
            return false;
        }
        if (body != null && !ClearTo(body.GrabOrigin, point, o.transform))
        {
            return false;
        }
        if (NavMesh.SamplePosition(point, out NavMeshHit itemHit, 1.2f, -1) && NavMesh.SamplePosition(Feet, out NavMeshHit feetHit, 1f, -1))
        {
            NavMeshPath path = new NavMeshPath();
            if (NavMesh.CalculatePath(feetHit.position, itemHit.position, -1, path) && path.status == NavMeshPathStatus.PathComplete)
            {
                float length = 0f;
                for (int i = 1; i < path.corners.Length; i++)
                {
                    length += Vector3.Distance(path.corners[i - 1], path.corners[i]);
                }
                if (length > Vector3.Distance(Flat(feetHit.position), Flat(itemHit.position)) * 1.5f + 1.2f)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Same ray test as Clear, but the target object's own hierarchy is always passed through.
    /// </summary>
    private bool ClearTo(Vector3 from, Vector3 to, Transform item)
    {
        Vector3 delta = to - from;
        float length = delta.magnitude;
        if (length < 0.001f)
        {
            return true;
        }
        int count = Physics.RaycastNonAlloc(from, delta / length, Hits, length - 0.05f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Transform hit = Hits[i].transform;
            if (hit == null || hit.IsChildOf(item))
            {
                continue;
            }
            if (enemy != null && enemy.EnemyParent != null && hit.IsChildOf(enemy.EnemyParent.transform))
            {
                continue;
            }
            if (hit.CompareTag("Player") || hit.GetComponentInParent<PlayerAvatar>() != null || hit.GetComponentInParent<PlayerTumble>() != null)
            {
                continue;
            }
            PhysGrabObject grab = hit.GetComponentInParent<PhysGrabObject>();
            if (grab == null || grab.GetComponent<PhysGrabHinge>() != null)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// An object is free for him when it exists and is active and non-kinematic. It must also be
    /// unheld by players, not forgotten, not equipped, not in the truck, and neither held nor
    /// targeted by another instance.
    /// </summary>
    private bool Free(PhysGrabObject o)
    {
        if (o == null || o.dead || !o.gameObject.activeInHierarchy || o.rb == null || o.rb.isKinematic)
        {
            return false;
        }
        if (o.playerGrabbing.Count > 0 || ignored.TryGetValue(o, out float until) && Time.time < until)
        {
            return false;
        }
        ItemEquippable equippable = o.GetComponent<ItemEquippable>();
        if (equippable != null && (equippable.isEquipped || equippable.IsEquipped()))
        {
            return false;
        }
        if (o.roomVolumeCheck != null && o.roomVolumeCheck.inTruck)
        {
            return false;
        }
        foreach (CvAI other in All)
        {
            if (other != this && other.hands != null && (other.hands.held == o || other.goal == o))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Snaps the point to the navmesh within 2.2 m and asks for a complete path from his feet. nav
    /// returns the snapped point even when the path is only partial.
    /// </summary>
    private bool Reachable(Vector3 p, out Vector3 nav)
    {
        nav = p;
        if (!NavMesh.SamplePosition(p, out NavMeshHit hit, 2.2f, -1))
        {
            return false;
        }
        nav = hit.position;
        NavMeshPath path = new NavMeshPath();
        if (!NavMesh.CalculatePath(Feet, nav, -1, path))
        {
            return false;
        }
        return path.status == NavMeshPathStatus.PathComplete;
    }

    /// <summary>
    /// Whether a weapon has anything left. A gun needs battery above 0 and a staff must not be
    /// empty; a grenade must be inactive and a mine disarmed. A whip needs battery above 0, and
    /// other melee items need battery only if they use battery logic. A missing battery counts as
    /// usable, and anything else is not a weapon.
    /// </summary>
    private bool WeaponUsable(PhysGrabObject o)
    {
        if (o.GetComponent<ItemGun>() != null)
        {
            ItemBattery gunBattery = o.GetComponent<ItemBattery>();
            return gunBattery == null || gunBattery.batteryLifeInt > 0;
        }
        if (Staff.Is(o))
        {
            return !Staff.Of(o).Empty;
        }
        ItemGrenade grenade = o.GetComponent<ItemGrenade>();
        if (grenade != null)
        {
            return !grenade.isActive;
        }
        ItemMine mine = o.GetComponent<ItemMine>();
        if (mine != null)
        {
            return mine.state == ItemMine.States.Disarmed;
        }
        if (o.GetComponent<ItemMeleeWhip>() != null)
        {
            ItemBattery whipBattery = o.GetComponent<ItemBattery>();
            return whipBattery == null || whipBattery.batteryLife > 0f;
        }
        ItemMelee melee = o.GetComponent<ItemMelee>();
        if (melee == null)
        {
            return false;
        }
        ItemBattery battery = o.GetComponent<ItemBattery>();
        return !melee.usesBatteryLogic || battery == null || battery.batteryLife > 0f;
    }

    /// <summary>
    /// Room volumes that touch a 0.3 m sphere at Pos, each listed once.
    /// </summary>
    private List<RoomVolume> MyRooms()
    {
        List<RoomVolume> rooms = new List<RoomVolume>();
        foreach (Collider collider in Physics.OverlapSphere(Pos, 0.3f, LayerMask.GetMask("RoomVolume"), QueryTriggerInteraction.Collide))
        {
            if (collider.GetComponentInParent<RoomVolume>() is RoomVolume room && !rooms.Contains(room))
            {
                rooms.Add(room);
            }
        }
        return rooms;
    }

    /// <summary>
    /// Shares a room with him; without room data on either side it falls back to being within 8 m.
    /// </summary>
    private bool InMyRoom(PhysGrabObject o, List<RoomVolume> rooms)
    {
        if (o.roomVolumeCheck == null || rooms.Count == 0)
        {
            return Vector3.Distance(o.transform.position, Pos) < 8f;
        }
        foreach (RoomVolume room in o.roomVolumeCheck.CurrentRooms)
        {
            if (rooms.Contains(room))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Nearest known, free, liftable orb within 50 m. An orb out of sight is scored 6 m worse.
    /// Example: a visible orb at 10 m scores 10 and beats a hidden one at 5 m, which scores 11.
    /// Reachable is only worked out for an orb that would improve the score.
    /// </summary>
    private PhysGrabObject BestOrb()
    {
        PhysGrabObject best = null;
        float bestScore = float.MaxValue;
        foreach (PhysGrabObject orb in orbs)
        {
            if (!Free(orb) || !Knows(orb))
            {
                continue;
            }
            if (!hands.CanLift(orb))
            {
                if (reportedHeavy.Add(orb))
                {
                    CvPlugin.Debug(string.Format("[Ctrl+V] orb {0} too heavy ({1:0.0} kg of {2:0.0})", orb.name, orb.rb.mass, hands.Capacity));
                }
                continue;
            }
            float distance = Vector3.Distance(orb.centerPoint, Pos);
            if (distance > 50f)
            {
                continue;
            }
            float score = distance + (CanSee(orb.centerPoint, orb.transform, SightRange) ? 0f : 6f);
            if (score < bestScore && Reachable(orb.centerPoint, out _))
            {
                best = orb;
                bestScore = score;
            }
        }
        return best;
    }

    /// <summary>
    /// Nearest known, free, usable and reachable weapon, judged by plain distance. The parked
    /// weapon is skipped while he fetches or smashes an orb, so he does not walk back to what he
    /// just put down.
    /// </summary>
    private PhysGrabObject BestWeapon()
    {
        PhysGrabObject best = null;
        float bestDistance = float.MaxValue;
        foreach (PhysGrabObject weapon in weapons)
        {
            if (!Free(weapon) || !WeaponUsable(weapon) || !Knows(weapon))
            {
                continue;
            }
            if (weapon == parkedWeapon && (currentState == State.GetOrb || currentState == State.Smash && smashingOrb))
            {
                continue;
            }
            float distance = Vector3.Distance(weapon.transform.position, Pos);
            if (distance < bestDistance && Reachable(weapon.centerPoint, out _))
            {
                best = weapon;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>
    /// First player in list order, not the nearest, who is tumbling, unheld, within 16 m, visible,
    /// held by no other instance and reachable.
    /// </summary>
    private PlayerAvatar TumbledPlayer()
    {
        foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
        {
            if (Valid(p) && p.isTumbling && p.tumble != null && p.tumble.physGrabObject.playerGrabbing.Count <= 0
                && Vector3.Distance(p.tumble.transform.position, Pos) <= 16f && Sees(p)
                && !All.Any(other => other != this && other.hands != null && other.hands.heldPlayer == p)
                && Reachable(p.tumble.transform.position, out _))
            {
                return p;
            }
        }
        return null;
    }

    /// <summary>
    /// Priority for InterruptTick: a weapon can break into rank 2 and lower, a tumbled player into
    /// rank 1 and lower, and an orb only into rank 0. Spawn, Flee, Hide, Despawn and Off get 99 and
    /// are never interrupted.
    /// </summary>
    private int Rank()
    {
        switch (currentState)
        {
            case State.GetWeapon:
            case State.Attack:
                return 3;
            case State.GrabPlayer:
            case State.HoldPlayer:
                return 2;
            case State.GetOrb:
                return 1;
            case State.Smash:
                return smashingOrb ? 1 : 0;
            case State.Wander:
            case State.GetItem:
            case State.Carry:
            case State.Linger:
                return 0;
            default:
                return 99;
        }
    }

    /// <summary>
    /// Every 0.5 s, after warm-up, it lets a better target take over from lower-ranked work, first
    /// dropping whatever the current task holds.
    /// </summary>
    private void InterruptTick(float dt)
    {
        interruptTimer -= dt;
        if (interruptTimer > 0f)
        {
            return;
        }
        interruptTimer = 0.5f;
        if (WarmingUp)
        {
            return;
        }
        int rank = Rank();
        if (rank >= 3)
        {
            return;
        }
        PhysGrabObject weapon = BestWeapon();
        if (weapon != null)
        {
            LeaveTask();
            Go(State.GetWeapon, weapon);
            return;
        }
        if (rank >= 2)
        {
            return;
        }
        PlayerAvatar tumbled = TumbledPlayer();
        if (tumbled != null)
        {
            LeaveTask();
            prey = tumbled;
            UpdateState(State.GrabPlayer);
            return;
        }
        if (rank >= 1)
        {
            return;
        }
        PhysGrabObject orb = BestOrb();
        if (orb != null)
        {
            LeaveTask();
            Go(State.GetOrb, orb);
        }
    }

    /// <summary>
    /// Releases a held player (with the configured stun), drops a held item and stands up before a
    /// new task.
    /// </summary>
    private void LeaveTask()
    {
        if (hands.heldPlayer != null)
        {
            hands.ReleasePlayer(CvPlugin.ReleaseStun.Value);
        }
        if (hands.held != null)
        {
            hands.Drop(Vector3.zero);
        }
        SetCrouch(false);
    }

    /// <summary>
    /// Picks the next task in a fixed order: attack if already armed, then a weapon, a tumbled
    /// player, an orb. Only when called from an idle state does it go on to a valuable. Returns
    /// true when it started something.
    /// </summary>
    private bool Decide(bool fromIdle)
    {
        if (WarmingUp)
        {
            return false;
        }
        if (hands.Holding && Armed)
        {
            if (currentState != State.Attack)
            {
                UpdateState(State.Attack);
            }
            return true;
        }
        PhysGrabObject weapon = BestWeapon();
        if (weapon != null)
        {
            return Go(State.GetWeapon, weapon);
        }
        PlayerAvatar tumbled = TumbledPlayer();
        if (tumbled != null)
        {
            prey = tumbled;
            UpdateState(State.GrabPlayer);
            return true;
        }
        PhysGrabObject orb = BestOrb();
        if (orb != null)
        {
            return Go(State.GetOrb, orb);
        }
        if (!fromIdle)
        {
            return false;
        }
        // Valuables are scored by distance, plus 8 if unseen, plus a random 0–6. Only items within
        // 30 m count, and not those in a cart or an extraction point.
        if (ValuableDirector.instance != null)
        {
            PhysGrabObject best = null;
            float bestScore = float.MaxValue;
            foreach (ValuableObject valuable in ValuableDirector.instance.valuableList)
            {
                if (valuable == null || valuable.physGrabObject == null)
                {
                    continue;
                }
                PhysGrabObject item = valuable.physGrabObject;
                if (!Free(item))
                {
                    continue;
                }
                if (item.impactDetector != null && item.impactDetector.inCart)
                {
                    continue;
                }
                if (item.roomVolumeCheck != null && item.roomVolumeCheck.inExtractionPoint)
                {
                    continue;
                }
                if (!Knows(item))
                {
                    continue;
                }
                // Rolled per item on each call: a 4% chance to go for an item he cannot lift if it
                // weighs under 1.5 × his capacity.
                bool overreach = !hands.CanLift(item) && item.rb.mass < hands.Capacity * 1.5f && Random.value < 0.04f;
                if (!hands.CanLift(item) && !overreach)
                {
                    continue;
                }
                float distance = Vector3.Distance(item.centerPoint, Pos);
                if (distance > 30f)
                {
                    continue;
                }
                float score = distance + (CanSee(item.centerPoint, item.transform, SightRange) ? 0f : 8f) + Random.Range(0f, 6f);
                if (score < bestScore && Reachable(item.centerPoint, out _))
                {
                    best = item;
                    bestScore = score;
                    // Tracks whether the current best was an overreach, so StateGet lets the
                    // misjudged carry go ahead.
                    misjudged = overreach;
                }
            }
            // Only a 60% chance to commit; otherwise he keeps wandering and asks again 0.8 s
            // later.
            if (best != null && Random.value < 0.6f)
            {
                return Go(State.GetItem, best);
            }
        }
        return false;
    }

    /// <summary>
    /// Drops anything other than the new goal and switches state. It always returns true, so
    /// callers can return its result directly.
    /// </summary>
    private bool Go(State s, PhysGrabObject o)
    {
        if (hands.held != null && hands.held != o)
        {
            hands.Drop(Vector3.zero);
        }
        goal = o;
        UpdateState(s);
        CvPlugin.Debug("[Ctrl+V] going for " + o.name);
        return true;
    }

    /// <summary>
    /// Waits 1 s in Spawn. It picks a form if none is worn and rolls the first switch timer from
    /// the settings.
    /// </summary>
    private void StateSpawn()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = 1f;
            if (!Valid(copied))
            {
                ChooseForm(false);
            }
            switchTimer = Random.Range(CvPlugin.SwitchMin.Value, CvPlugin.SwitchMax.Value);
        }
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f)
        {
            UpdateState(State.Wander);
        }
    }

    /// <summary>
    /// Explores toward a little-visited point and checks every 0.8 s for a better task. It may also
    /// follow a buddy, stage a bump, or stop as if lost. It passes to Linger on arrival or after
    /// 10–20 s.
    /// </summary>
    private void StateWander()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            goal = null;
            decideTimer = 0.3f;
            stateTimer = Random.Range(10f, 20f);
            dest = PickExplore();
            // A 12% chance of a wrong-turn stop 2.5–5 s into the walk, and a 15% chance to tag
            // along with a visible player.
            wrongTurnAt = Random.value < 0.12f ? Random.Range(2.5f, 5f) : -1f;
            if (buddy == null && Random.value < 0.15f)
            {
                buddy = PickBuddy();
                if (buddy != null)
                {
                    buddyUntil = Time.time + Random.Range(10f, 25f);
                    CvPlugin.Debug("[Ctrl+V] tagging along with " + buddy.playerName);
                }
            }
            // Sneaks (crouch-walks) half the time within 40 s of seeing a Hide or Freeze threat,
            // otherwise 12%.
            bool nervous = Time.time - threatSeenAt < 40f;
            sneaking = Random.value < (nervous ? 0.5f : 0.12f);
            SetCrouch(sneaking);
        }
        if (!sneaking)
        {
            MaybeTumble(0.03f);
            MaybeHop(0.02f);
        }
        // The first check comes 0.3 s after entering Wander, the later ones every 0.8 s.
        decideTimer -= Time.deltaTime;
        if (decideTimer <= 0f)
        {
            decideTimer = 0.8f;
            if (Decide(true))
            {
                return;
            }
        }
        // A staged bump walks at 1.15 × WalkSpeed toward a point 0.6 m to the target's right;
        // BumpTick decides when to lunge.
        if (bumpTarget != null)
        {
            Walk(bumpTarget.transform.position + Right * 0.6f, WalkSpeed * 1.15f, 25f);
            return;
        }
        if (FollowBuddy())
        {
            return;
        }
        // The wrong turn: stop. In the first 0.1 s, either open the map (when empty-handed, half
        // the time) or look back over his shoulder. The end threshold is rolled again every frame,
        // so the stop ends between 0.6 and 1.2 s after it began, and a new exploration point
        // follows.
        if (wrongTurnAt > 0f && stateClock > wrongTurnAt)
        {
            enemy.NavMeshAgent.Stop(0.2f);
            if (stateClock < wrongTurnAt + 0.1f)
            {
                if (!mapOpen && !hands.Holding && Random.value < 0.5f)
                {
                    OpenMap(Random.Range(1.5f, 3.5f));
                }
                else
                {
                    SetLookPoint(Pos - Fwd * 5f + Vector3.up * 0.5f);
                }
            }
            if (stateClock > wrongTurnAt + Random.Range(0.6f, 1.2f))
            {
                wrongTurnAt = -1f;
                dest = PickExplore();
            }
            return;
        }
        Walk(dest, WalkSpeed, 25f);
        // About one random glance every 4 s while walking.
        if (Random.value < 0.25f * Time.deltaTime)
        {
            SetLookPoint(Pos + Quaternion.Euler(0f, Random.Range(-70f, 70f), 0f) * Fwd * 5f + Vector3.up * Random.Range(-0.6f, 0.8f));
        }
        stateTimer -= Time.deltaTime;
        if (Arrived(dest, 1.2f) || stateTimer <= 0f)
        {
            UpdateState(State.Linger);
        }
    }

    /// <summary>
    /// Stands and looks around for 2–6 s, checking for tasks every 0.8 s, then goes back to Wander.
    /// Greetings and shock take over the frame while active.
    /// </summary>
    private void StateLinger()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = Random.Range(2f, 6f);
            decideTimer = 0.6f;
            sweepTimer = 0f;
            // Crouch chance: 20% always, plus 60% within 15 s of a Hide or Freeze threat, and
            // always within 3 s of a spooked flight.
            SetCrouch(Random.value < 0.2f || Time.time - threatSeenAt < 15f && Random.value < 0.6f || Time.time - lastFled < 3f);
        }
        if (Greeting())
        {
            return;
        }
        if (Shocked())
        {
            return;
        }
        enemy.NavMeshAgent.Stop(0.2f);
        LookAround(0.5f);
        if (Random.value < 0.03f * Time.deltaTime)
        {
            MaybeHop(1f);
        }
        decideTimer -= Time.deltaTime;
        if (decideTimer <= 0f)
        {
            decideTimer = 0.8f;
            if (Decide(true))
            {
                return;
            }
        }
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f)
        {
            UpdateState(State.Wander);
        }
    }

    /// <summary>
    /// Heads to the goal weapon at 3.25 m/s. He gives up (setting it aside for 12–20 s) if it stops
    /// being free or usable or after 30 s. Once grabbed he attacks with prey cleared, so Attack
    /// picks a fresh target.
    /// </summary>
    private void StateGetWeapon()
    {
        if (!Free(goal) || !WeaponUsable(goal) || stateClock > 30f)
        {
            Forget(goal, Random.Range(12f, 20f));
            UpdateState(State.Wander);
            return;
        }
        if (TryPickUp(goal, 3.25f))
        {
            CvPlugin.Debug("[Ctrl+V] armed with " + goal.name);
            prey = null;
            UpdateState(State.Attack);
        }
    }

    /// <summary>
    /// Returns true only on the frame of the grab. In reach, he stops, faces the item, waits out
    /// one random 0.15–0.7 s pause for this item, grabs it and gives hands a CvLift plan of moves
    /// that ease it toward the carry hold point. Out of reach, he walks to a cached stand spot
    /// beside the item or straight to it. He gives up when it is unreachable, or when he has
    /// arrived within 0.6 m after 1 s without it being in reach.
    /// </summary>
    private bool TryPickUp(PhysGrabObject o, float speed)
    {
        Vector3 point = o.centerPoint;
        float distance = Vector3.Distance(point, Pos);
        if (distance <= Reach && InReach(o))
        {
            enemy.NavMeshAgent.Stop(0.2f);
            FaceTo(point, 8f);
            if (hesitateFor != o)
            {
                hesitateFor = o;
                hesitateUntil = Time.time + Random.Range(0.15f, 0.7f);
            }
            if (Time.time < hesitateUntil)
            {
                return false;
            }
            hands.Grab(o);
            List<Vector3> moves = CvLift.Plan(o, HoldPointFor(State.Carry), Pos + Vector3.up * 0.5f);
            hands.SetLift(moves);
            if (moves.Count > 0)
            {
                CvPlugin.Debug(string.Format("[Ctrl+V] easing {0} out ({1} moves)", o.name, moves.Count));
            }
            return true;
        }
        // Crouches for items lying under 0.45 m above his feet once within 3.2 m.
        if (distance < 3.2f && point.y < Feet.y + 0.45f)
        {
            SetCrouch(true);
        }
        // The stand spot is worked out once per object, 0.9 m out along CvLift.StandSide and
        // snapped to the navmesh within 1.2 m.
        if (standFor != o)
        {
            standFor = o;
            standAt = null;
            Vector3? side = CvLift.StandSide(o);
            if (side.HasValue && NavMesh.SamplePosition(point + side.Value * 0.9f, out NavMeshHit standHit, 1.2f, -1))
            {
                standAt = standHit.position;
            }
        }
        if (standAt.HasValue && distance > Reach * 0.8f && Reachable(standAt.Value, out Vector3 standNav) && !Arrived(standNav, 0.35f))
        {
            Walk(standNav, speed, 25f);
            return false;
        }
        if (!Reachable(point, out Vector3 nav) || Arrived(nav, 0.6f) && stateClock > 1f)
        {
            CvPlugin.Debug("[Ctrl+V] cannot reach " + o.name);
            Forget(o, Priority(o) ? Random.Range(12f, 20f) : 90f);
            UpdateState(State.Wander);
            return false;
        }
        // Long empty-handed approaches (over 12 m) may include a random tumble.
        if (distance > 12f && !hands.Holding)
        {
            MaybeTumble(0.04f);
        }
        Walk(nav, speed, 25f);
        return false;
    }

    /// <summary>
    /// Fights with whatever is held. It checks for a spent weapon and keeps a prey chosen, and may
    /// trade the weapon for an orb after a quiet spell. Then it hands over to the staff, grenade,
    /// mine, gun, whip or melee routine.
    /// </summary>
    private void StateAttack()
    {
        ItemGun gun = hands.Gun;
        ItemMelee melee = hands.Melee;
        ItemGrenade grenade = hands.held != null ? hands.held.GetComponent<ItemGrenade>() : null;
        ItemMine mine = hands.held != null ? hands.held.GetComponent<ItemMine>() : null;
        // Not a usable weapon: drop it and wander.
        if (hands.held == null || gun == null && melee == null && grenade == null && mine == null)
        {
            hands.Drop(Vector3.zero);
            UpdateState(State.Wander);
            return;
        }
        // For a gun or melee item, the spent check waits until the gun is not shooting and no
        // swing is pending, so a running shot or wind-up is not cut off. A spent weapon is tossed
        // forward and set aside for 90 s.
        if (gun != null && gun.stateCurrent != ItemGun.State.Shooting || melee != null && swingStart < 0f)
        {
            if (!WeaponUsable(hands.held))
            {
                PhysGrabObject spent = hands.held;
                hands.Throw(Fwd * 3f + Vector3.up * 2f, false);
                Forget(spent, 90f);
                UpdateState(State.Wander);
                return;
            }
        }
        // The prey is chosen again on entry, when the current one becomes invalid, or when
        // stateTimer runs out after 4 s unseen.
        if (stateImpulse || !Valid(prey) || stateTimer <= 0f)
        {
            if (stateImpulse)
            {
                staffStep = 0;
            }
            stateImpulse = false;
            stateTimer = 4f;
            prey = PickPrey();
        }
        if (stateClock < 0.1f)
        {
            lastFightAt = Time.time;
        }
        if (Valid(prey) && Sees(prey))
        {
            lastFightAt = Time.time;
        }
        orbCheck -= Time.deltaTime;
        // With no grenade or mine in hand, no pending swing and 4 s without seeing the prey, he
        // checks once a second for an orb within 30 m. If there is one, he parks the weapon, which
        // BestWeapon skips while he handles the orb.
        if (grenade == null && mine == null && swingStart < 0f && Time.time - lastFightAt > 4f && orbCheck <= 0f)
        {
            orbCheck = 1f;
            PhysGrabObject orb = BestOrb();
            if (orb != null && Vector3.Distance(orb.centerPoint, Pos) < 30f)
            {
                CvPlugin.Debug("[Ctrl+V] nobody to fight: putting " + hands.held.name + " down for " + orb.name);
                parkedWeapon = hands.held;
                hands.aiming = false;
                hands.Drop(Vector3.zero);
                Go(State.GetOrb, orb);
                return;
            }
        }
        // No prey: he roams between points 6–25 m away. decideTimer is set to 0 on arrival so the
        // next frame picks a new point.
        if (!Valid(prey))
        {
            hands.aiming = false;
            if (decideTimer <= 0f)
            {
                dest = PickPoint(6f, 25f);
            }
            decideTimer -= Time.deltaTime;
            Walk(dest, WalkSpeed, 25f);
            if (Arrived(dest, 1.2f))
            {
                decideTimer = 0f;
            }
            stateTimer -= Time.deltaTime;
            return;
        }
        // Aims at the player's vision point, or at the tumble body while the player tumbles.
        Vector3 aim = prey.PlayerVisionTarget != null && prey.PlayerVisionTarget.VisionTransform != null
            ? prey.PlayerVisionTarget.VisionTransform.position
            : prey.transform.position + Vector3.up;
        if (prey.isTumbling && prey.tumble != null)
        {
            aim = prey.tumble.transform.position;
        }
        // Seeing the prey keeps the 4 s reselection timer full; losing sight runs it down.
        bool sees = Sees(prey);
        if (sees)
        {
            stateTimer = 4f;
        }
        else
        {
            stateTimer -= Time.deltaTime;
        }
        float dist = Vector3.Distance(prey.transform.position, Pos);
        // In staff step 1 he is looking up at the sky, so the player look is not sent.
        if (staffStep != 1)
        {
            SetLook(1, prey.photonView.ViewID);
        }
        Staff staff = Staff.Of(hands.held);
        if (staff != null)
        {
            StaffAttack(staff, aim, dist, sees);
            return;
        }
        if (grenade != null)
        {
            hands.aiming = false;
            GrenadeAttack(grenade, dist, sees);
            return;
        }
        if (mine != null)
        {
            hands.aiming = false;
            MineAttack(mine, dist);
            return;
        }
        if (gun != null)
        {
            // A new offset of 0.4–1 m is rolled only when aimTime is 0, that is after losing aim.
            // It is scaled by clamp01(1.2 − aimTime), so at 0.7 s of aim half of it is left and
            // after 1.2 s none.
            if (aimTime <= 0f)
            {
                aimError = Random.insideUnitSphere * Random.Range(0.4f, 1f);
            }
            hands.aimAt = aim + aimError * Mathf.Clamp01(1.2f - aimTime);
            // With sight, within 14 m and a clear shot, he aims. Under 3 m he backs away;
            // otherwise he strafes, or stands with a 0.5 per second chance of starting a 1.5 m
            // sideways strafe for 0.4–0.9 s.
            if (sees && dist < 14f && ClearHit(prey, aim))
            {
                hands.aiming = true;
                aimTime += Time.deltaTime;
                FaceTo(prey.transform.position, 10f);
                if (dist < 3f)
                {
                    Walk(Pos + Flat(Pos - prey.transform.position).normalized * 2f, WalkSpeed, 25f);
                }
                else if (Time.time < strafeUntil)
                {
                    Walk(Pos + strafeDir, 2.08f, 25f);
                }
                else
                {
                    enemy.NavMeshAgent.Stop(0.2f);
                    if (Random.value < 0.5f * Time.deltaTime)
                    {
                        strafeDir = Right * (Random.value < 0.5f ? 1.5f : -1.5f);
                        strafeUntil = Time.time + Random.Range(0.4f, 0.9f);
                    }
                }
                // Fires once aim time passes a threshold rolled each frame between 0.45 and 0.9 s,
                // the cooldown is over and the muzzle points within 9° of the aim point. Each shot
                // starts a 1.1–2.4 s cooldown.
                if (aimTime > Random.Range(0.45f, 0.9f) && attackCooldown <= 0f && gun.gunMuzzle != null && Vector3.Angle(gun.gunMuzzle.forward, hands.aimAt - gun.gunMuzzle.position) < 9f)
                {
                    gun.Shoot();
                    attackCooldown = Random.Range(1.1f, 2.4f);
                    aimError *= 0.6f;
                }
            }
            else
            {
                aimTime = 0f;
                hands.aiming = false;
                // Without a shot he chases, sprinting beyond 10 m.
                Chase(prey, dist, dist > 10f ? SprintSpeed : WalkSpeed);
            }
            return;
        }
        if (hands.held.GetComponent<ItemMeleeWhip>() is ItemMeleeWhip whip)
        {
            hands.aiming = false;
            WhipAttack(whip, dist, sees);
            return;
        }
        hands.aiming = false;
        // Melee needs 1.7 m, sight and a clear line to the aim point. Until then he chases,
        // sprinting beyond 8 m, else at 1.2 × WalkSpeed.
        if (dist > 1.7f || !sees || !ClearHit(prey, aim))
        {
            Chase(prey, dist, dist > 8f ? SprintSpeed : WalkSpeed * 1.2f);
        }
        else
        {
            preyBlockedFor = 0f;
            if (Time.time < backOffUntil)
            {
                Walk(Pos + Flat(Pos - prey.transform.position).normalized * 1.5f, WalkSpeed, 25f);
            }
            else
            {
                enemy.NavMeshAgent.Stop(0.2f);
            }
            FaceTo(prey.transform.position, 12f);
            if (attackCooldown <= 0f)
            {
                // A swing starts the cooldown and a 0.6–1 s back-off, so he steps out of reach
                // after striking.
                Swing(melee, aim);
                backOffUntil = Time.time + Random.Range(0.6f, 1f);
            }
        }
        // Runs on chasing frames too, so a wind-up that has begun always lands.
        SwingTick();
    }

    /// <summary>
    /// Only records the swing; SwingTick strikes once WindUp has passed.
    /// </summary>
    private void Swing(ItemMelee melee, Vector3 aim)
    {
        attackCooldown = Random.Range(1.1f, 1.7f);
        swingStart = Time.time;
        swingAim = aim;
        swingOverhead = Random.value < 0.5f;
    }

    /// <summary>
    /// After the wind-up, the held item is driven at 9 m/s from its centre toward the stored aim.
    /// An overhead swing adds 2 m/s downward and spins about his right axis; a side swing spins ±16
    /// about the vertical. swingUntil opens 0.45 s in which LateUpdate gives the weapon its player
    /// damage.
    /// </summary>
    private void SwingTick()
    {
        if (swingStart < 0f || Time.time - swingStart < WindUp)
        {
            return;
        }
        swingStart = -1f;
        PhysGrabObject held = hands.held;
        ItemMelee melee = hands.Melee;
        if (held == null || melee == null)
        {
            return;
        }
        Vector3 direction = (swingAim - held.centerPoint).normalized;
        Vector3 spin = swingOverhead ? Right * 16f : Vector3.up * (Random.value < 0.5f ? 16f : -16f);
        hands.Strike(direction * 9f + Vector3.down * (swingOverhead ? 2f : 0f), spin, 0.28f, false);
        swingUntil = Time.time + 0.45f;
        melee.ForceSwing(0.35f);
        if (held.impactDetector != null)
        {
            held.impactDetector.PlayerHurtMultiplier(4f, 0.6f);
        }
    }

    /// <summary>
    /// Drives the whip through its own states. While an object is tethered, he flings it. While
    /// idle or in backswing, he approaches and casts in two phases: first a backswing, then the
    /// cast 0.2–0.35 s later.
    /// </summary>
    private void WhipAttack(ItemMeleeWhip whip, float dist, bool sees)
    {
        Vector3 target = prey.isTumbling && prey.tumble != null ? prey.tumble.physGrabObject.centerPoint : prey.transform.position + Vector3.up * 0.9f;
        ItemMeleeWhip.State state = whip.currentState;
        if (state == ItemMeleeWhip.State.Tethered && whip.target != null)
        {
            enemy.NavMeshAgent.Stop(0.2f);
            FaceTo(whip.target.centerPoint, 8f);
            // The fling waits a random 0.5–1.2 s after the tether catches.
            if (whipFlingAt <= 0f)
            {
                whipFlingAt = Time.time + Random.Range(0.5f, 1.2f);
            }
            if (Time.time >= whipFlingAt)
            {
                whipFlingAt = 0f;
                Vector3 caught = whip.target.centerPoint;
                Vector3 fling;
                // Fling target order: a death pit if one is within 10 m of the caught object, else
                // a nearby wall, else a random side, always tilted upward.
                if (FindPit(out _, out Vector3 pitTarget) && Vector3.Distance(pitTarget, caught) < 10f)
                {
                    fling = (pitTarget - caught).normalized + Vector3.up * 0.4f;
                }
                else if (FindWall(out Vector3 wall))
                {
                    fling = (wall - caught).normalized + Vector3.up * 0.25f;
                }
                else
                {
                    fling = Right * (Random.value < 0.5f ? 1f : -1f) + Vector3.up * 0.6f;
                }
                fling.Normalize();
                // Side axis for the fling. For a vertical fling the cross product is near zero, so
                // Right is used.
                Vector3 side = Vector3.Cross(fling, Vector3.up).normalized;
                if (side.sqrMagnitude < 0.01f)
                {
                    side = Right;
                }
                whip.FlingStart(fling, side, 1f);
                attackCooldown = Random.Range(1.2f, 2f);
                CvPlugin.Debug("[Ctrl+V] whip: fling");
            }
            return;
        }
        whipFlingAt = 0f;
        // Any other whip state (casting, flinging, retracting) means he waits where he stands.
        if (state != ItemMeleeWhip.State.Idle && state != ItemMeleeWhip.State.Backswing)
        {
            enemy.NavMeshAgent.Stop(0.2f);
            return;
        }
        // Working range is whip reach minus 1.5 m, at most 4.5 m. Example: reach 5 gives 3.5 m, so
        // he chases beyond 4.5 m, sprinting beyond 9 m.
        float range = Mathf.Min(whip.reach - 1.5f, 4.5f);
        if (!sees || dist > range + 1f)
        {
            whipCastAt = -1f;
            Walk(prey.transform.position, dist > 9f ? SprintSpeed : 2.86f, 25f);
            return;
        }
        // Closer than 2 m he steps back to make room for the cast.
        if (dist < 2f)
        {
            Walk(Pos + Flat(Pos - prey.transform.position).normalized * 2f, WalkSpeed, 25f);
            FaceTo(prey.transform.position, 10f);
            return;
        }
        enemy.NavMeshAgent.Stop(0.2f);
        FaceTo(prey.transform.position, 12f);
        // Casts only with the cooldown over, the whip fully retracted and the prey within 15° of
        // his facing.
        if (attackCooldown > 0f || !whip.whip.FullyRetracted())
        {
            return;
        }
        if (Vector3.Angle(Fwd, Flat(prey.transform.position - Pos)) > 15f)
        {
            return;
        }
        if (whipCastAt < 0f)
        {
            whipAim = (target - whip.origin.position).normalized;
            whip.flingDirection = whipAim;
            whip.backswingDirection = (-Fwd + Vector3.up * 0.7f + Right * Random.Range(-0.4f, 0.4f)).normalized;
            whip.holder = null;
            whip.holderViewID = 0;
            whip.StateSet(ItemMeleeWhip.State.Backswing, false);
            whipCastAt = Time.time + Random.Range(0.2f, 0.35f);
            return;
        }
        if (Time.time < whipCastAt)
        {
            return;
        }
        whipCastAt = -1f;
        Vector3 direction = (target - whip.origin.position).normalized;
        // Cast point on the line to the target, at the target distance plus 0.3 m but no farther
        // than the whip's reach. Example: target 3 m away with reach 6 gives 3.3 m.
        Vector3 cast = whip.origin.position + direction * Mathf.Min(whip.reach, Vector3.Distance(whip.origin.position, target) + 0.3f);
        // If the cast path can't be clipped, nothing is cast and no cooldown starts. whipCastAt is
        // already −1, so the next try opens with a new backswing.
        if (!whip.CrackPathTryClip(ref cast))
        {
            return;
        }
        whip.holder = null;
        whip.holderViewID = 0;
        whip.flingDirection = direction;
        whip.castPosition = cast;
        whip.target = null;
        whip.targetViewID = 0;
        whip.tetherLength = 0f;
        whip.stretchTimer = 0f;
        whip.StateSet(ItemMeleeWhip.State.Cast, false);
        attackCooldown = Random.Range(1.4f, 2.4f);
        CvPlugin.Debug(string.Format("[Ctrl+V] whip: cast at {0} ({1:0.0} m)", prey.playerName, dist));
    }

    /// <summary>
    /// True when any instance holds this whip firmly (not loose).
    /// </summary>
    internal static bool WhipHeldByCtrlV(ItemMeleeWhip w)
    {
        if (w == null)
        {
            return false;
        }
        PhysGrabObject grab = w.GetComponent<PhysGrabObject>();
        foreach (CvAI ai in All)
        {
            if (ai != null && ai.hands != null && ai.hands.held == grab && !ai.hands.loose)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Each host frame, a held non-whip melee weapon gets this enemy as its hurt host. Its player
    /// damage is set to 25 inside the strike window and 0 at all other times, so carrying it does
    /// not hurt players.
    /// </summary>
    private void LateUpdate()
    {
        if (!IsHost)
        {
            return;
        }
        ItemMelee melee = hands != null ? hands.Melee : null;
        if (melee == null || melee.GetComponent<ItemMeleeWhip>() != null)
        {
            return;
        }
        HurtCollider hurt = melee.hurtCollider;
        if (hurt == null)
        {
            return;
        }
        hurt.enemyHost = enemy;
        hurt.playerDamage = Time.time < swingUntil ? 25 : 0;
    }

    /// <summary>
    /// A player counts as reachable when a navmesh point lies within 1.2 m of them and the line
    /// between the two, 0.5 m up, is clear. The point on the far side of a wall or railing then
    /// does not count. A complete path from his feet is also required.
    /// </summary>
    private bool PlayerNav(PlayerAvatar p, out Vector3 nav)
    {
        nav = p.transform.position;
        if (!NavMesh.SamplePosition(p.transform.position, out NavMeshHit hit, 1.2f, -1))
        {
            return false;
        }
        if (!ClearTo(p.transform.position + Vector3.up * 0.5f, hit.position + Vector3.up * 0.5f, p.transform))
        {
            return false;
        }
        nav = hit.position;
        NavMeshPath path = new NavMeshPath();
        return NavMesh.CalculatePath(Feet, nav, -1, path) && path.status == NavMeshPathStatus.PathComplete;
    }

    /// <summary>
    /// Both the eye and the grab origin need a clear line to the aim point; without a body only the
    /// eye is tested.
    /// </summary>
    private bool ClearHit(PlayerAvatar p, Vector3 aim)
    {
        Vector3 eye = body != null && body.visionPoint != null ? body.visionPoint.position : Pos + Vector3.up;
        if (!ClearTo(eye, aim, p.transform))
        {
            return false;
        }
        return body == null || ClearTo(body.GrabOrigin, aim, p.transform);
    }

    /// <summary>
    /// Walks at the player's navmesh point. Being unreachable, or within 3 m while barely moving
    /// (under 0.3 m/s), counts as blocked. After 1.5 s blocked he bars that player for 8 s and
    /// clears prey; stateTimer 0 makes Attack choose again next frame.
    /// </summary>
    private void Chase(PlayerAvatar p, float dist, float speed)
    {
        bool reachable = PlayerNav(p, out Vector3 nav);
        Walk(nav, speed, 25f);
        bool blocked = !reachable || dist < 3f && enemy.NavMeshAgent.AgentVelocity.magnitude < 0.3f;
        preyBlockedFor = blocked ? preyBlockedFor + Time.deltaTime : 0f;
        if (preyBlockedFor > 1.5f)
        {
            CvPlugin.Debug("[Ctrl+V] no way to " + p.playerName + ": trying someone else");
            blockedPrey[p] = Time.time + 8f;
            preyBlockedFor = 0f;
            prey = null;
            stateTimer = 0f;
        }
    }

    /// <summary>
    /// Lowest score wins: distance, minus 30 if he can see the player. Example: a visible player at
    /// 25 m scores −5 and beats an unseen one at 4 m. Barred players and players without a
    /// reachable navmesh point are skipped.
    /// </summary>
    private PlayerAvatar PickPrey()
    {
        PlayerAvatar best = null;
        float bestScore = float.MaxValue;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            if (!Valid(player))
            {
                continue;
            }
            float score = Vector3.Distance(player.transform.position, Pos) - (Sees(player) ? 30f : 0f);
            if (blockedPrey.TryGetValue(player, out float until) && Time.time < until)
            {
                continue;
            }
            if (score < bestScore && PlayerNav(player, out _))
            {
                best = player;
                bestScore = score;
            }
        }
        return best;
    }

    /// <summary>
    /// Walks to the goal and picks it up, then starts either a carry toward a drop or an orb smash.
    /// He gives up after 25 s, when the goal is no longer free, or when it is too heavy, unless
    /// this is a misjudged carry.
    /// </summary>
    private void StateGet(State next)
    {
        if (!Free(goal) || stateClock > 25f || !hands.CanLift(goal) && (!misjudged || next != State.Carry))
        {
            Forget(goal, 90f);
            UpdateState(State.Wander);
            return;
        }
        if (!TryPickUp(goal, WalkSpeed))
        {
            return;
        }
        // Carry plan. The drop is a cart or extraction point, or else a random floor point 6–20 m
        // away. The break chance comes from the settings. A near-drop fumble is chosen half the
        // time, and always when the drop is under 7 m away; otherwise the fumble point lies at
        // 30–70% of the start distance.
        if (next == State.Carry)
        {
            dropTarget = DropTarget();
            if (dropTarget == null)
            {
                dest = PickPoint(6f, 20f);
            }
            willBreak = Random.value < CvPlugin.BreakChance.Value;
            float distance = Vector3.Distance(Pos, CarryTarget);
            breakNearCart = Random.value < 0.5f || distance < 7f;
            breakAtDistance = distance * Random.Range(0.3f, 0.7f);
            placing = false;
            knocks = 0;
            accidentCooldown = Random.Range(1.5f, 4f);
            // Value at which careless handling stops: 12% of the time 0, else 20–60% of the
            // current value. Example: at 1000 with a factor of 0.4, he stays careless until the
            // value falls to 400.
            targetValue = Random.value < 0.12f ? 0f : Value(goal) * Random.Range(0.2f, 0.6f);
            carelessSide = (Random.value < 0.5f ? -1f : 1f) * Random.Range(0.25f, 0.45f);
            lastCarryValue = Value(goal);
            CvPlugin.Debug(string.Format("[Ctrl+V] carrying {0} ({1:0.0} kg of {2:0.0}) to {3}, damage: {4}{5}",
                goal.name, goal.rb.mass, hands.Capacity, dropTarget != null ? dropTarget.name : "the floor", willBreak,
                willBreak ? (breakNearCart ? " near the drop" : " on the way") : ""));
            UpdateState(State.Carry);
            return;
        }
        StartSmash(true);
        UpdateState(State.Smash);
    }

    /// <summary>
    /// Nearest reachable cart not in the truck; it sets the cart field as it goes. If no cart
    /// qualifies, it uses the nearest reachable extraction point, and null means drop on the floor.
    /// </summary>
    private Transform DropTarget()
    {
        Transform best = null;
        float bestDistance = float.MaxValue;
        foreach (PhysGrabCart candidate in carts)
        {
            if (candidate == null || candidate.inCart == null)
            {
                continue;
            }
            PhysGrabObject grab = candidate.GetComponent<PhysGrabObject>();
            if (grab != null && grab.roomVolumeCheck != null && grab.roomVolumeCheck.inTruck)
            {
                continue;
            }
            float distance = Vector3.Distance(candidate.inCart.position, Pos);
            if (distance < bestDistance && Reachable(candidate.inCart.position, out _))
            {
                best = candidate.inCart;
                bestDistance = distance;
                cart = candidate;
            }
        }
        if (best != null)
        {
            return best;
        }
        cart = null;
        if (RoundDirector.instance != null)
        {
            foreach (GameObject point in RoundDirector.instance.extractionPointList)
            {
                if (point == null)
                {
                    continue;
                }
                float distance = Vector3.Distance(point.transform.position, Pos);
                if (distance < bestDistance && Reachable(point.transform.position, out _))
                {
                    best = point.transform;
                    bestDistance = distance;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// The drop target's position, or dest when there is none.
    /// </summary>
    private Vector3 CarryTarget => dropTarget != null ? dropTarget.position : dest;

    /// <summary>
    /// Walks the held item to the drop. Along the way he reacts to knocks and lag and may fumble on
    /// purpose, then lowers the item into place and lets go.
    /// </summary>
    private void StateCarry()
    {
        if (hands.held == null || hands.held != goal)
        {
            // The item left his hands. If it was destroyed he acts shocked; otherwise it was
            // taken, and he wanders.
            if (goal == null || goal.dead)
            {
                Broke();
            }
            else
            {
                UpdateState(State.Wander);
            }
            return;
        }
        PhysGrabObject held = hands.held;
        lastCarryPoint = held.centerPoint;
        // A loose item is walked to and grabbed again first.
        if (PickBackUp(held))
        {
            return;
        }
        if (Time.time < reactUntil)
        {
            enemy.NavMeshAgent.Stop(0.2f);
            FaceTo(held.centerPoint, 4f);
            return;
        }
        // A misjudged item he cannot lift: he strains in place and gives up after 2.2 s.
        if (!hands.CanLift(held))
        {
            enemy.NavMeshAgent.Stop(0.2f);
            FaceTo(held.centerPoint, 6f);
            if (stateClock > 2.2f)
            {
                CvPlugin.Debug("[Ctrl+V] " + held.name + " is too heavy, giving up");
                hands.Drop(Vector3.zero);
                Forget(held, 90f);
                misjudged = false;
                UpdateState(State.Linger);
            }
            return;
        }
        // After 0.8 s of the item trailing more than 1.2 behind with no clear line from the grab
        // origin, he drops it and goes to pick it up from a better side.
        if (!hands.Lifting && hands.Lag > 1.2f && body != null && !ClearTo(body.GrabOrigin, held.centerPoint, held.transform))
        {
            blockedHold += Time.deltaTime;
            if (blockedHold > 0.8f)
            {
                blockedHold = 0f;
                CvPlugin.Debug("[Ctrl+V] " + held.name + " is caught behind something, going round to it");
                hands.Drop(Vector3.zero);
                UpdateState(State.GetItem);
                return;
            }
        }
        else
        {
            blockedHold = 0f;
        }
        Vector3 target = CarryTarget;
        float distance = Vector3.Distance(Flat(Pos), Flat(target));
        CarryAccidents(held, distance);
        // A carry meant to break fumbles once its cooldown is over, within its break distance of
        // the drop (near the drop: within 4 m).
        if (Careless && stateClock > accidentCooldown && distance < (breakNearCart ? 4f : breakAtDistance))
        {
            StartSmash(false);
            UpdateState(State.Smash);
            return;
        }
        // Travel speed is a share of WalkSpeed that falls with heaviness: careless 1.05→0.75,
        // careful 0.95→0.5. Example: careful at heaviness 0.5 gives 0.725 × 2.6 = 1.89 m/s.
        // Careful carries slow to 40% while the item lags or swings, and halve again on turns
        // sharper than 50°.
        if (distance > 1.9f && !placing)
        {
            bool careless = Careless;
            float speed = WalkSpeed * (careless ? Mathf.Lerp(1.05f, 0.75f, hands.Heaviness) : Mathf.Lerp(0.95f, 0.5f, hands.Heaviness));
            if (!careless && (hands.Lag > 0.45f || hands.Swing > 2.5f))
            {
                speed *= 0.4f;
            }
            EnemyNavMeshAgent nav = enemy.NavMeshAgent;
            if (!careless && nav != null && nav.Agent != null && nav.Agent.hasPath)
            {
                Vector3 steer = nav.Agent.steeringTarget - Pos;
                if (Vector3.Angle(Fwd, Flat(steer)) > 50f)
                {
                    speed *= 0.5f;
                }
            }
            // Waits for a lagging item, but only for about 3 s in all (stateTimer down to −3).
            // After that he walks on until lag drops under 0.6, which makes waiting possible
            // again.
            if (hands.Lag > (careless ? 1.4f : 0.9f) && stateTimer > -3f)
            {
                enemy.NavMeshAgent.Stop(0.2f);
                stateTimer -= Time.deltaTime;
            }
            else
            {
                if (hands.Lag < 0.6f)
                {
                    stateTimer = 0f;
                }
                // Walks to the navmesh point of the drop when there is one, else straight at the
                // drop.
                if (Reachable(target, out Vector3 navTarget))
                {
                    Walk(navTarget, speed, 6f);
                }
                else
                {
                    Walk(target, speed, 6f);
                }
            }
            return;
        }
        // At the drop, stateTimer counts up. He lets go once the item sits within 0.5 m of the
        // drop with low lag and swing, after 1.2 s (0.5 s when letting it fall), or after 4 s in
        // any case. Letting it fall applies while willBreak holds and the value is above target;
        // HoldPointFor then keeps the item 0.9 m above the drop instead of lowering it.
        placing = true;
        enemy.NavMeshAgent.Stop(0.2f);
        FaceTo(target, 6f);
        stateTimer += Time.deltaTime;
        bool settled = Vector3.Distance(Flat(hands.HeldPoint), Flat(target)) < 0.5f && hands.Lag < 0.3f && hands.Swing < 0.8f;
        bool letFall = willBreak && Value(held) > targetValue;
        if (settled && stateTimer > (letFall ? 0.5f : 1.2f) || stateTimer > 4f)
        {
            hands.Drop(Vector3.zero);
            Forget(held, 90f);
            if (letFall)
            {
                CvPlugin.Debug("[Ctrl+V] let " + held.name + " fall into the cart");
            }
            UpdateState(State.Linger);
        }
    }

    /// <summary>
    /// Sets up a smash. An orb gets 8 knocks from 14–17 m/s and a kind: a pit (30%, when one is
    /// found), else a wall (next 30%, when found), else the floor. A carry accident gets 2–4 knocks
    /// at 4.5–6.5 m/s, a new value target (15% zero, else 35–80% of the current value) and a wall
    /// or fumble.
    /// </summary>
    private void StartSmash(bool orb)
    {
        smashingOrb = orb;
        smashCount = 0;
        smashStep = 0;
        lastValue = Value(hands.held);
        stateTimer = 0f;
        smashPoint = FloorAhead();
        if (orb)
        {
            smashMax = 8;
            smashSpeed = Random.Range(14f, 17f);
            smashKind = SmashKind.Floor;
            float roll = Random.value;
            if (roll < 0.3f && FindPit(out pitPoint, out pitAim))
            {
                smashKind = SmashKind.Pit;
            }
            else if (roll < 0.6f && FindWall(out wallPoint))
            {
                smashKind = SmashKind.Wall;
            }
        }
        else
        {
            smashMax = Random.Range(2, 5);
            smashSpeed = Random.Range(4.5f, 6.5f);
            targetValue = Random.value < 0.15f ? 0f : lastValue * Random.Range(0.35f, 0.8f);
            PickAccident();
        }
        CvPlugin.Debug(string.Format("[Ctrl+V] {0} {1} ({2}){3}",
            orb ? "smashing" : "fumbling",
            hands.held != null ? hands.held.name : "?",
            smashKind,
            orb ? "" : string.Format(", aiming for value {0:0} of {1:0}", targetValue, lastValue)));
    }

    /// <summary>
    /// Half the time a wall if one is found, else a fumble.
    /// </summary>
    private void PickAccident()
    {
        smashKind = Random.value < 0.5f && FindWall(out wallPoint) ? SmashKind.Wall : SmashKind.Fumble;
    }

    /// <summary>
    /// Dollar value of a valuable; 0 for anything without ValuableObject.
    /// </summary>
    private static float Value(PhysGrabObject o)
    {
        ValuableObject valuable = o != null ? o.GetComponent<ValuableObject>() : null;
        if (valuable == null)
        {
            return 0f;
        }
        return valuable.dollarValueCurrent;
    }

    /// <summary>
    /// Floor point 1 m ahead, found by a ray 3 m down from 0.5 m up; without floor it uses Feet +
    /// Fwd.
    /// </summary>
    private Vector3 FloorAhead()
    {
        if (Physics.Raycast(Pos + Fwd + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 3f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
        {
            return hit.point;
        }
        return Feet + Fwd;
    }

    /// <summary>
    /// Runs one knock of the planned smash. First it handles a held item that has come loose or
    /// been destroyed, and waits while an orb is still indestructible.
    /// </summary>
    private void StateSmash()
    {
        PhysGrabObject held = hands.held;
        if (held == null || held.dead)
        {
            hands.Drop(Vector3.zero);
            UpdateState(State.Linger);
            return;
        }
        if (hands.loose)
        {
            // Right after a fumble throw he watches it fall for up to 0.7 s before going for it.
            if (smashKind == SmashKind.Fumble && smashStep == 2 && stateTimer < 0.7f)
            {
                enemy.NavMeshAgent.Stop(0.2f);
                FaceTo(held.centerPoint, 6f);
                stateTimer += Time.deltaTime;
                return;
            }
            // A player took the loose item, or 20 s passed in Smash: he gives up.
            if (held.playerGrabbing.Count > 0 || stateClock > 20f)
            {
                hands.Drop(Vector3.zero);
                UpdateState(State.Wander);
                return;
            }
            if (Vector3.Distance(held.centerPoint, Pos) > Reach)
            {
                if (Reachable(held.centerPoint, out Vector3 nav))
                {
                    Walk(nav, WalkSpeed, 25f);
                }
                return;
            }
            hands.Regrab();
            // A regrabbed fumble goes straight to the rest step.
            if (smashKind == SmashKind.Fumble && smashStep == 2)
            {
                Step(3);
            }
        }
        EnemyValuable orb = held.GetComponent<EnemyValuable>();
        if (orb != null && orb.indestructibleTimer > 0f)
        {
            enemy.NavMeshAgent.Stop(0.2f);
            return;
        }
        switch (smashKind)
        {
            case SmashKind.Floor:
                SmashFloor(held);
                return;
            case SmashKind.Wall:
                SmashWall(held);
                return;
            case SmashKind.Pit:
                SmashPit(held);
                return;
            case SmashKind.Fumble:
                SmashFumble(held);
                return;
        }
    }

    /// <summary>
    /// Time factor for smash steps: orb smashes run at 40% of the carry-accident timings.
    /// </summary>
    private float Pace => smashingOrb ? 0.4f : 1f;

    /// <summary>
    /// A carry accident without a wall: he walks on slowly toward the drop for 0.45 s, then throws
    /// the item down at smashSpeed with a small random sideways part. StateSmash picks it up again,
    /// and step 3 rests 0.5 s before AfterKnock.
    /// </summary>
    private void SmashFumble(PhysGrabObject o)
    {
        stateTimer += Time.deltaTime;
        switch (smashStep)
        {
            case 0:
                Walk(CarryTarget, WalkSpeed * 0.6f, 6f);
                if (stateTimer > 0.45f)
                {
                    hands.Throw(Fwd * 1.2f + Vector3.down * smashSpeed + Right * Random.Range(-0.8f, 0.8f), true);
                    Step(2);
                }
                break;
            case 3:
                enemy.NavMeshAgent.Stop(0.2f);
                if (stateTimer > 0.5f)
                {
                    AfterKnock(o);
                }
                break;
            // Step 1, or step 2 while still holding, goes straight to the rest step.
            default:
                Step(3);
                break;
        }
    }

    /// <summary>
    /// Floor slam in four steps: face the floor spot, raise the item overhead, slam it down, rest.
    /// Example: the first orb knock faces for 0.9 × 0.4 = 0.36 s and later knocks for 0.1 s.
    /// </summary>
    private void SmashFloor(PhysGrabObject o)
    {
        enemy.NavMeshAgent.Stop(0.2f);
        stateTimer += Time.deltaTime;
        switch (smashStep)
        {
            case 0:
                FaceTo(smashPoint, 6f);
                if (stateTimer > (smashCount == 0 ? 0.9f : 0.25f) * Pace)
                {
                    Step(1);
                }
                break;
            case 1:
                // Slams once the item has settled overhead (lag under 0.35 after 0.7 s), or after
                // 1.4 s regardless, both scaled by Pace.
                if (stateTimer > 0.7f * Pace && hands.Lag < 0.35f || stateTimer > 1.4f * Pace)
                {
                    Vector3 direction = (smashPoint - hands.HeldPoint).normalized;
                    hands.Slam(direction * smashSpeed, 0.4f);
                    Step(2);
                }
                break;
            case 2:
                // The slam counts as over when hands stop slamming or after 0.45 s. A recorded
                // impact shakes nearby cameras.
                if (!hands.Slamming || stateTimer > 0.45f)
                {
                    if (hands.ImpactSpeed > 0f)
                    {
                        Shake(hands.HeldPoint, 0.3f);
                    }
                    Step(3);
                }
                break;
            case 3:
                if (stateTimer > 0.6f * Pace)
                {
                    AfterKnock(o);
                }
                break;
        }
    }

    /// <summary>
    /// Wall slam: walk to a spot 1.5 m back from the wall point (up to 8 s), face it, wind up and
    /// slam. If that spot cannot be reached, the kind switches to floor for an orb or fumble for an
    /// accident, starting again from step 0.
    /// </summary>
    private void SmashWall(PhysGrabObject o)
    {
        stateTimer += Time.deltaTime;
        switch (smashStep)
        {
            case 0:
                Vector3 stand = wallPoint - Flat(wallPoint - Pos).normalized * 1.5f;
                if (Vector3.Distance(Flat(Pos), Flat(stand)) > 0.7f && stateTimer < 8f)
                {
                    if (Reachable(stand, out Vector3 nav))
                    {
                        Walk(nav, smashingOrb ? WalkSpeed : WalkSpeed * 0.7f, 6f);
                        return;
                    }
                    smashKind = smashingOrb ? SmashKind.Floor : SmashKind.Fumble;
                    return;
                }
                enemy.NavMeshAgent.Stop(0.2f);
                FaceTo(wallPoint, 8f);
                // An accident swings as soon as it arrives. An orb first waits 0.6 × Pace s and
                // until the wall is within 20° of his facing.
                if (!smashingOrb || stateTimer > 0.6f * Pace && Vector3.Angle(Fwd, Flat(wallPoint - Pos)) < 20f)
                {
                    Step(1);
                }
                break;
            case 1:
                enemy.NavMeshAgent.Stop(0.2f);
                FaceTo(wallPoint, 8f);
                // For accidents the second FaceTo replaces the first, turning him toward a point 2
                // m right of the wall so the item sweeps into it sideways.
                if (!smashingOrb)
                {
                    FaceTo(wallPoint + Right * 2f, 4f);
                }
                if (stateTimer > (smashingOrb ? 0.6f * Pace : 0.3f) && hands.Lag < 0.4f || stateTimer > 1.3f * Pace)
                {
                    Vector3 direction = (wallPoint + Vector3.up * 0.2f - hands.HeldPoint).normalized;
                    // Orbs hit the wall 3 m/s faster than the current smash speed.
                    hands.Slam(direction * (smashingOrb ? smashSpeed + 3f : smashSpeed), 0.4f);
                    Step(2);
                }
                break;
            case 2:
                enemy.NavMeshAgent.Stop(0.2f);
                if (!hands.Slamming || stateTimer > 0.45f)
                {
                    Step(3);
                }
                break;
            case 3:
                enemy.NavMeshAgent.Stop(0.2f);
                if (stateTimer > 0.6f * Pace)
                {
                    AfterKnock(o);
                }
                break;
        }
    }

    /// <summary>
    /// Walks to the pit edge (up to 14 s), faces the aim point and, after 1 s within 20°, throws
    /// the item in. Example: an aim 3 m away gives 3 × 1.6 = 4.8 m/s flat (clamped to 4–9) plus 2.5
    /// m/s up. A pit throw ends the smash without AfterKnock.
    /// </summary>
    private void SmashPit(PhysGrabObject o)
    {
        stateTimer += Time.deltaTime;
        switch (smashStep)
        {
            case 0:
                if (Vector3.Distance(Flat(Pos), Flat(pitPoint)) > 1f && stateTimer < 14f)
                {
                    Walk(pitPoint, 2.08f, 6f);
                    return;
                }
                Step(1);
                break;
            case 1:
                enemy.NavMeshAgent.Stop(0.2f);
                FaceTo(pitAim, 8f);
                if (stateTimer > 1f && Vector3.Angle(Fwd, Flat(pitAim - Pos)) < 20f)
                {
                    Vector3 toPit = pitAim - o.centerPoint;
                    Vector3 velocity = Flat(toPit).normalized * Mathf.Clamp(Flat(toPit).magnitude * 1.6f, 4f, 9f) + Vector3.up * 2.5f;
                    hands.Throw(velocity, false);
                    Forget(o, 90f);
                    Step(2);
                }
                break;
            case 2:
                if (stateTimer > 1.5f)
                {
                    UpdateState(State.Linger);
                }
                break;
        }
    }

    /// <summary>
    /// Moves to a smash step and restarts its timer.
    /// </summary>
    private void Step(int s)
    {
        smashStep = s;
        stateTimer = 0f;
    }

    /// <summary>
    /// Counts a knock and decides what comes next. An orb is destroyed through its impact detector
    /// at smashMax knocks; before that each knock adds 3 m/s up to 24, so 15 m/s goes 18, 21, 24,
    /// 24. A carry accident ends when the value reaches the target or the knock limit. He then
    /// resumes the carry with willBreak off if he still holds the goal firmly; otherwise he drops
    /// and forgets it.
    /// </summary>
    private void AfterKnock(PhysGrabObject o)
    {
        smashCount++;
        float value = Value(o);
        CvPlugin.Debug(string.Format("[Ctrl+V] knock {0}: {1} value {2:0} -> {3:0}", smashCount, o != null ? o.name : "?", lastValue, value));
        lastValue = value;
        if (o == null || o.dead)
        {
            hands.Drop(Vector3.zero);
            UpdateState(State.Linger);
            return;
        }
        if (smashingOrb)
        {
            if (smashCount >= smashMax)
            {
                if (o.impactDetector != null)
                {
                    o.impactDetector.DestroyObject(true, false);
                }
                hands.Drop(Vector3.zero);
                UpdateState(State.Linger);
                return;
            }
            smashSpeed = Mathf.Min(smashSpeed + 3f, 24f);
            smashPoint = FloorAhead();
            // A wall smash repeats from the wind-up because he already stands at the wall.
            Step(smashKind == SmashKind.Wall ? 1 : 0);
            return;
        }
        if (value <= targetValue || smashCount >= smashMax)
        {
            willBreak = false;
            placing = false;
            if (goal == o && hands.held == o && !hands.loose)
            {
                UpdateState(State.Carry);
                return;
            }
            hands.Drop(Vector3.zero);
            Forget(o, 90f);
            UpdateState(State.Linger);
            return;
        }
        // Accidents speed up by 1.5 m/s per knock, up to 11, and choose wall or fumble again.
        smashSpeed = Mathf.Min(smashSpeed + 1.5f, 11f);
        PickAccident();
        Step(0);
    }

    /// <summary>
    /// Casts 12 rays at 30° steps, 0.4 m above Pos, up to 6 m. A hit counts when it is
    /// near-vertical (normal y under 0.3), farther than 1.2 m, and the spot 1.5 m out from it is
    /// reachable. Score is distance plus a random 0–2, so nearer walls usually win.
    /// </summary>
    private bool FindWall(out Vector3 point)
    {
        point = Vector3.zero;
        Vector3 origin = Pos + Vector3.up * 0.4f;
        float best = float.MaxValue;
        int mask = LayerMask.GetMask("Default");
        for (int i = 0; i < 12; i++)
        {
            Vector3 direction = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
            if (Physics.Raycast(origin, direction, out RaycastHit hit, 6f, mask, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(hit.normal.y) < 0.3f && hit.distance > 1.2f
                && Reachable(hit.point + hit.normal * 1.5f, out _))
            {
                float score = hit.distance + Random.value * 2f;
                if (score < best)
                {
                    best = score;
                    point = hit.point;
                }
            }
        }
        return best < float.MaxValue;
    }

    /// <summary>
    /// For each pit within 28 m, the pit's closest point is snapped to the navmesh within 3 m and
    /// must be reachable; that point becomes the stand spot. The aim point is the pit centre at
    /// stand height, pulled in to 3 m from the stand. Example: a centre 10 m away gives an aim 3 m
    /// toward it. The nearest pit wins.
    /// </summary>
    private bool FindPit(out Vector3 stand, out Vector3 aim)
    {
        stand = aim = Vector3.zero;
        float best = float.MaxValue;
        foreach (Collider pit in pits)
        {
            if (pit == null)
            {
                continue;
            }
            Vector3 closest = pit.ClosestPoint(Pos);
            float distance = Vector3.Distance(closest, Pos);
            if (distance <= 28f && NavMesh.SamplePosition(closest, out NavMeshHit hit, 3f, -1) && Reachable(hit.position, out Vector3 nav) && distance < best)
            {
                best = distance;
                stand = nav;
                Vector3 center = pit.bounds.center;
                aim = new Vector3(center.x, nav.y, center.z);
                if (Vector3.Distance(Flat(aim), Flat(nav)) > 3f)
                {
                    aim = nav + Flat(center - nav).normalized * 3f;
                }
            }
        }
        return best < float.MaxValue;
    }

    /// <summary>
    /// Walks at 1.3 × WalkSpeed to a tumbling prey and grabs it once within 2.7 m and in sight
    /// within 3.9 m. He gives up after 12 s, or when the prey stops tumbling or cannot be reached.
    /// </summary>
    private void StateGrabPlayer()
    {
        if (!Valid(prey) || !prey.isTumbling || prey.tumble == null || stateClock > 12f)
        {
            UpdateState(State.Wander);
            return;
        }
        Vector3 tumblePos = prey.tumble.transform.position;
        SetLook(1, prey.photonView.ViewID);
        if (Vector3.Distance(tumblePos, Pos) <= 2.7f && CanSee(tumblePos, prey.tumble.transform, 3.9f))
        {
            enemy.NavMeshAgent.Stop(0.2f);
            hands.GrabPlayer(prey);
            UpdateState(State.HoldPlayer);
            return;
        }
        if (Reachable(tumblePos, out Vector3 nav))
        {
            Walk(nav, WalkSpeed * 1.3f, 25f);
            return;
        }
        UpdateState(State.Wander);
    }

    /// <summary>
    /// Drags a held player between random points 10–28 m away after a 0.8 s stand. He lets go (with
    /// the configured stun) after the configured HoldTime and flees.
    /// </summary>
    private void StateHoldPlayer()
    {
        if (hands.heldPlayer == null)
        {
            UpdateState(State.Wander);
            return;
        }
        SetLook(1, prey != null ? prey.photonView.ViewID : -1);
        if (stateImpulse)
        {
            stateImpulse = false;
            dest = PickPoint(10f, 28f);
            stateTimer = 0.8f;
        }
        if (stateClock >= CvPlugin.HoldTime.Value)
        {
            hands.ReleasePlayer(CvPlugin.ReleaseStun.Value);
            UpdateState(State.Flee);
            return;
        }
        stateTimer -= Time.deltaTime;
        if (stateTimer > 0f)
        {
            enemy.NavMeshAgent.Stop(0.2f);
            return;
        }
        if (Arrived(dest, 1.5f))
        {
            dest = PickPoint(10f, 28f);
        }
        // Pace follows how far the held player trails: over 1.2 he stops, over 0.6 he walks 1.1
        // m/s, else 2.2 m/s.
        float speed = hands.Lag > 1.2f ? 0f : hands.Lag > 0.6f ? 1.1f : 2.2f;
        if (speed <= 0f)
        {
            enemy.NavMeshAgent.Stop(0.2f);
            return;
        }
        Walk(dest, speed, 8f);
    }

    /// <summary>
    /// Sprints 18–40 m away from the hurt or danger point, or else the prey, with extra tumbles and
    /// hops. It ends on arrival or after 12 s: in Linger after a scare, otherwise in Wander.
    /// </summary>
    private void StateFlee()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            Vector3 from = spooked ? fleeFrom : prey != null ? prey.transform.position : Pos;
            dest = PickAwayFrom(from, 18f, 40f);
        }
        Walk(dest, SprintSpeed, 25f);
        MaybeTumble(0.35f);
        MaybeHop(0.15f);
        // Looks back at the prey for the first 0.5 s of every 3 s.
        if (prey != null && Mathf.Repeat(stateClock, 3f) < 0.5f)
        {
            SetLook(1, prey.photonView.ViewID);
        }
        else
        {
            SetLook(0, -1);
        }
        if (Arrived(dest, 1.5f) || stateClock > 12f)
        {
            prey = null;
            if (spooked)
            {
                lastFled = Time.time;
            }
            UpdateState(spooked ? State.Linger : State.Wander);
            spooked = false;
        }
    }

    /// <summary>
    /// A live monster of another kind: spawned, not despawning, and without this AI.
    /// </summary>
    private static bool IsMonster(EnemyParent e)
    {
        return e != null && e.Spawned && e.Enemy != null && e.Enemy.CurrentState != EnemyState.Despawn && e.Enemy.GetComponent<CvAI>() == null;
    }

    private static Vector3 MonsterPos(Enemy e)
    {
        if (e.CenterTransform != null)
        {
            return e.CenterTransform.position;
        }
        if (e.Rigidbody != null)
        {
            return e.Rigidbody.transform.position;
        }
        return e.transform.position;
    }

    /// <summary>
    /// Picks how to deal with a monster type from the components under its parent, defaulting to
    /// Hide, and caches the answer per parent.
    /// </summary>
    internal static Counter CounterFor(EnemyParent e)
    {
        if (counters.TryGetValue(e, out Counter known))
        {
            return known;
        }
        Counter result = Counter.Hide;
        if (e.GetComponentInChildren<EnemyDuck>(true) != null)
        {
            result = Counter.StepAside;
        }
        else if (e.GetComponentInChildren<EnemyGnome>(true) != null || e.GetComponentInChildren<EnemyTick>(true) != null)
        {
            result = Counter.StepAside;
        }
        else if (e.GetComponentInChildren<EnemyBang>(true) != null)
        {
            result = Counter.KeepAway;
        }
        else if (e.GetComponentInChildren<EnemySlowWalker>(true) != null)
        {
            result = Counter.KeepAway;
        }
        else if (e.GetComponentInChildren<EnemyCeilingEye>(true) != null || e.GetComponentInChildren<EnemyThinMan>(true) != null)
        {
            result = Counter.LookAway;
        }
        else if (e.GetComponentInChildren<EnemyHunter>(true) != null)
        {
            result = Counter.Freeze;
        }
        if (counters.Count > 64)
        {
            counters.Clear();
        }
        counters[e] = result;
        return result;
    }

    /// <summary>
    /// Detection range for each counter; a Hide monster is noticed from 15 m.
    /// </summary>
    private static float Range(Counter c)
    {
        switch (c)
        {
            case Counter.Freeze:
                return 11f;
            case Counter.LookAway:
                return 12f;
            case Counter.KeepAway:
                return 8f;
            case Counter.StepAside:
                return 2.6f;
        }
        return 15f;
    }

    /// <summary>
    /// Nearest monster within its counter's range. Beyond min(6, range) it must also be in sight.
    /// Hide monsters rank 5 m closer than they are, and the returned distance is the true one.
    /// Example: a KeepAway monster at 6 m (score 6) loses to a Hide monster at 10 m (score 5), and
    /// dist comes back as 10.
    /// </summary>
    private Enemy NearestThreat(out float dist, out Counter counter)
    {
        dist = float.MaxValue;
        counter = Counter.Ignore;
        Enemy nearest = null;
        if (EnemyDirector.instance == null)
        {
            return null;
        }
        foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned)
        {
            if (!IsMonster(parent))
            {
                continue;
            }
            Counter kind = CounterFor(parent);
            if (kind == Counter.Ignore)
            {
                continue;
            }
            Vector3 at = MonsterPos(parent.Enemy);
            float distance = Vector3.Distance(at, Pos);
            float range = Range(kind);
            if (distance > range)
            {
                continue;
            }
            if (distance > Mathf.Min(6f, range) && !CanSee(at, parent.transform, range))
            {
                continue;
            }
            float score = distance - (kind == Counter.Hide ? 5f : 0f);
            if (score < dist)
            {
                dist = score;
                nearest = parent.Enemy;
                counter = kind;
            }
        }
        if (nearest != null)
        {
            dist = Vector3.Distance(MonsterPos(nearest), Pos);
        }
        return nearest;
    }

    /// <summary>
    /// Every 0.4 s it checks for a monster, unless he is already hiding, fighting, fleeing,
    /// spawning or dealing with a player.
    /// </summary>
    private void ThreatTick(float dt)
    {
        hideCooldown -= dt;
        threatTimer -= dt;
        if (threatTimer > 0f)
        {
            return;
        }
        threatTimer = 0.4f;
        if (currentState == State.Hide || currentState == State.HoldPlayer || currentState == State.GrabPlayer || currentState == State.Attack || currentState == State.Flee || currentState == State.Spawn)
        {
            return;
        }
        Enemy nearest = NearestThreat(out float distance, out Counter kind);
        if (nearest == null)
        {
            return;
        }
        if (kind == Counter.Hide || kind == Counter.Freeze)
        {
            threatSeenAt = Time.time;
        }
        // Shortly after a hide ends, only a monster within 4 m starts a new one.
        if (hideCooldown > 0f && distance > 4f)
        {
            return;
        }
        // A smash in progress is interrupted only by a monster within 7 m, or a step-aside one.
        if (currentState == State.Smash && distance > 7f && kind != Counter.StepAside)
        {
            return;
        }
        threat = nearest;
        counter = kind;
        beforeHide = currentState;
        CvPlugin.Debug(string.Format("[Ctrl+V] {0} {1:0.0} m away: {2}", nearest.EnemyParent.enemyName, distance, kind));
        UpdateState(State.Hide);
    }

    /// <summary>
    /// Samples 18 random navmesh spots 3–12 m away. Each score is its distance from the threat,
    /// minus 0.4 × its distance from him, minus 20 if there is a clear line from 0.5 m above the
    /// threat, minus 8 if it lies on the threat's side of him. The first valid sample replaces the
    /// PickAwayFrom fallback.
    /// </summary>
    private Vector3 FindHideSpot(Vector3 from)
    {
        Vector3 threatEye = from + Vector3.up * 0.5f;
        Vector3 best = PickAwayFrom(from, 6f, 18f);
        float bestScore = float.MinValue;
        for (int i = 0; i < 18; i++)
        {
            Vector3 direction = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
            if (NavMesh.SamplePosition(Feet + direction * Random.Range(3f, 12f), out NavMeshHit hit, 2f, -1) && Reachable(hit.position, out Vector3 nav))
            {
                float score = (Clear(threatEye, nav + Vector3.up * 0.6f, threat != null ? threat.EnemyParent.transform : null) ? -20f : 0f)
                    + Vector3.Distance(nav, from) - Vector3.Distance(nav, Pos) * 0.4f;
                if (Vector3.Dot(Flat(nav - Pos), Flat(from - Pos)) > 0f)
                {
                    score -= 8f;
                }
                if (score > bestScore)
                {
                    bestScore = score;
                    best = nav;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Runs the chosen counter until it ends itself, the threat is gone, or 30 s pass.
    /// </summary>
    private void StateHide()
    {
        if (threat == null || threat.EnemyParent == null || !IsMonster(threat.EnemyParent) || stateClock > 30f)
        {
            EndHide();
            return;
        }
        Vector3 threatPos = MonsterPos(threat);
        float distance = Vector3.Distance(threatPos, Pos);
        switch (counter)
        {
            case Counter.StepAside:
                StepAside(threatPos, distance);
                return;
            case Counter.KeepAway:
                KeepAway(threatPos, distance);
                return;
            case Counter.LookAway:
                LookAway(threatPos, distance);
                return;
            case Counter.Freeze:
                Freeze(threatPos, distance);
                return;
            default:
                HideFrom(threatPos, distance);
                return;
        }
    }

    /// <summary>
    /// Steps 3 m away from the monster with a random ±1.5 m sideways part. It ends beyond 4 m, on
    /// arrival or after 4 s.
    /// </summary>
    private void StepAside(Vector3 tp, float d)
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            dest = Pos + Flat(Pos - tp).normalized * 3f + Right * Random.Range(-1.5f, 1.5f);
            if (NavMesh.SamplePosition(dest, out NavMeshHit hit, 2f, -1))
            {
                dest = hit.position;
            }
        }
        Walk(dest, WalkSpeed, 25f);
        if (d > 4f || Arrived(dest, 0.8f) || stateClock > 4f)
        {
            hideCooldown = 3f;
            EndHide();
        }
    }

    /// <summary>
    /// Keeps 10–18 m away, picking a new point whenever he arrives while the monster is still
    /// within 9 m. Under 5 m he sprints and may tumble, and he is done once beyond 12 m after 1.5
    /// s.
    /// </summary>
    private void KeepAway(Vector3 tp, float d)
    {
        if (stateImpulse || Arrived(dest, 1.2f) && d < 9f)
        {
            stateImpulse = false;
            dest = PickAwayFrom(tp, 10f, 18f);
        }
        Walk(dest, d < 5f ? SprintSpeed : WalkSpeed * 1.2f, 25f);
        if (d < 5f)
        {
            MaybeTumble(0.3f);
        }
        if (d > 12f && stateClock > 1.5f)
        {
            EndHide();
        }
    }

    /// <summary>
    /// Walks away and, whenever the monster is within 60° of his facing, turns to face directly
    /// away from it. It ends after 2 s once beyond 13 m, or out of sight and not facing it, or on
    /// arrival.
    /// </summary>
    private void LookAway(Vector3 tp, float d)
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            dest = PickAwayFrom(tp, 8f, 16f);
            SetLook(0, -1);
        }
        Walk(dest, WalkSpeed, 25f);
        bool facing = Vector3.Angle(Fwd, Flat(tp - Pos)) < 60f;
        if (facing)
        {
            // Pos − (tp − Pos) is the point mirrored through him, that is, straight away from the
            // monster.
            FaceTo(Pos - Flat(tp - Pos), 10f);
        }
        if ((d > 13f || !CanSee(tp, threat.EnemyParent.transform, 30f) && !facing) && stateClock > 2f || Arrived(dest, 1.2f))
        {
            EndHide();
        }
    }

    /// <summary>
    /// Crouches motionless for 3–5 s while watching the monster. Once it is farther than 12 m and
    /// that time is over, he crouch-walks away. Freezing ends after 18 s regardless.
    /// </summary>
    private void Freeze(Vector3 tp, float d)
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            hidden = true;
            SetCrouch(true);
            stateTimer = Random.Range(3f, 5f);
        }
        PhysGrabObject threatGrab = threat.Rigidbody != null ? threat.Rigidbody.physGrabObject : null;
        if (threatGrab != null && threatGrab.photonView != null)
        {
            SetLook(2, threatGrab.photonView.ViewID);
        }
        if (hidden)
        {
            enemy.NavMeshAgent.Stop(0.2f);
            stateTimer -= Time.deltaTime;
            if (d > 12f && stateTimer <= 0f)
            {
                hidden = false;
                dest = PickAwayFrom(tp, 8f, 16f);
            }
            if (stateClock > 18f)
            {
                EndHide();
            }
            return;
        }
        Walk(dest, CrouchSpeed, 8f);
        if (Arrived(dest, 1.2f) || d > 18f)
        {
            EndHide();
        }
    }

    /// <summary>
    /// Runs (if the monster is within 7 m) or crouch-walks to a hide spot, giving up on reaching it
    /// after 15 s, then crouches there facing the monster. A monster within 3.5 m of a hidden
    /// position makes him pick a new spot.
    /// </summary>
    private void HideFrom(Vector3 tp, float d)
    {
        if (stateImpulse || hidden && d < 3.5f)
        {
            stateImpulse = false;
            hideRun = d < 7f;
            hidden = false;
            unseenTimer = 0f;
            hideSpot = FindHideSpot(tp);
            SetCrouch(!hideRun);
        }
        PhysGrabObject threatGrab = threat.Rigidbody != null ? threat.Rigidbody.physGrabObject : null;
        if (threatGrab != null && threatGrab.photonView != null)
        {
            SetLook(2, threatGrab.photonView.ViewID);
        }
        if (!hidden)
        {
            if (!Arrived(hideSpot, 1f) && stateClock < 15f)
            {
                Walk(hideSpot, hideRun ? SprintSpeed : CrouchSpeed, hideRun ? 25f : 10f);
                if (hideRun)
                {
                    MaybeTumble(0.5f);
                }
                return;
            }
            hidden = true;
            stateTimer = Random.Range(3f, 6f);
            SetCrouch(true);
        }
        enemy.NavMeshAgent.Stop(0.2f);
        FaceTo(tp, 3f);
        stateTimer -= Time.deltaTime;
        // Counts as exposed when within 6 m or when he can see the monster within 16 m. Exposure
        // resets the unseen timer only within 14 m. He leaves after his 3–6 s wait once 3 s have
        // passed unexposed or the monster is beyond 18 m.
        bool exposed = d < 6f || CanSee(tp, threat.EnemyParent.transform, 16f);
        unseenTimer = exposed && d < 14f ? 0f : unseenTimer + Time.deltaTime;
        if (stateTimer <= 0f && (unseenTimer > 3f || d > 18f))
        {
            EndHide();
        }
    }

    /// <summary>
    /// Resumes what hiding interrupted: attack if armed, the carry if he still holds its goal, the
    /// smash from its first step, or a smash of a held orb. Any other held item is dropped before
    /// wandering.
    /// </summary>
    private void EndHide()
    {
        hideCooldown = 6f;
        threat = null;
        hidden = false;
        SetCrouch(false);
        if (Armed)
        {
            UpdateState(State.Attack);
            return;
        }
        if (hands.held != null && goal == hands.held && beforeHide == State.Carry)
        {
            UpdateState(State.Carry);
            return;
        }
        if (hands.held != null && beforeHide == State.Smash)
        {
            Step(0);
            UpdateState(State.Smash);
            return;
        }
        if (hands.held != null && hands.held.GetComponent<EnemyValuable>() != null)
        {
            StartSmash(true);
            UpdateState(State.Smash);
            return;
        }
        if (hands.held != null)
        {
            hands.Drop(Vector3.zero);
            UpdateState(State.Wander);
            return;
        }
        UpdateState(State.Wander);
    }

    /// <summary>
    /// Sends only on a change. CrouchRPC sets crouched again on every machine, including this one.
    /// </summary>
    private void SetCrouch(bool on)
    {
        if (on == crouched)
        {
            return;
        }
        crouched = on;
        Rpc("CrouchRPC", RpcTarget.All, on);
    }

    /// <summary>
    /// Random running tumble. It is checked every 0.5 s with chance chancePerSecond × 0.5, so the
    /// argument is a per-second rate; 0.35 gives 17.5% per check. He must be empty-handed,
    /// standing, not winded, moving at 2 m/s or more, heading within 25° of his path, with 6 m of
    /// clear navmesh and space ahead. A tumble lasts CvBody.TumbleTime and is followed by an 18–45
    /// s cooldown.
    /// </summary>
    private void MaybeTumble(float chancePerSecond)
    {
        if (tumbleCooldown > 0f || hands.Holding || hands.heldPlayer != null || crouched || winded)
        {
            return;
        }
        tumbleCheck -= Time.deltaTime;
        if (tumbleCheck > 0f)
        {
            return;
        }
        tumbleCheck = 0.5f;
        if (Random.value > chancePerSecond * 0.5f)
        {
            return;
        }
        if (enemy.NavMeshAgent == null || enemy.NavMeshAgent.AgentVelocity.magnitude < 2f)
        {
            return;
        }
        NavMeshAgent agent = enemy.NavMeshAgent.Agent;
        if (agent != null && agent.hasPath && Vector3.Angle(Fwd, Flat(agent.steeringTarget - Pos)) > 25f)
        {
            return;
        }
        Vector3 ahead = Feet + Fwd * 6f;
        if (NavMesh.Raycast(Feet, ahead, out _, -1))
        {
            return;
        }
        if (Physics.Raycast(Pos, Fwd, 6f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
        {
            return;
        }
        tumbleFrom = Feet;
        tumbleDir = Fwd;
        knocked = false;
        tumbleUntil = Time.time + CvBody.TumbleTime;
        tumbleCooldown = Random.Range(18f, 45f);
        CvPlugin.Debug("[Ctrl+V] tumble jump");
        Rpc("TumbleRPC", RpcTarget.All);
    }

    private void TumbleTick()
    {
        if (knockedDown)
        {
            KnockDownTick();
            return;
        }
        // A lunge may reach its victim during the roll.
        BumpContact();
        // Time since the tumble began. Only valid for the fixed 1.7 s tumbles set by MaybeTumble,
        // Lunge and LeapOver; knockdowns with other lengths return through KnockDownTick above
        // before this point.
        float elapsed = CvBody.TumbleTime - (tumbleUntil - Time.time);
        if (elapsed < CvBody.TumbleRoll)
        {
            // During the roll he drives toward a point 7 m ahead. A plain tumble eases from 7.5 to
            // 2 m/s and keeps its heading; a lunge or tumble-launch eases from knockSpeed to 0.5
            // m/s. After the roll he stays put until the tumble time ends.
            float speed = knocked ? Mathf.Lerp(knockSpeed, 0.5f, elapsed / CvBody.TumbleRoll) : Mathf.Lerp(7.5f, 2f, elapsed / CvBody.TumbleRoll);
            Walk(tumbleFrom + tumbleDir * 7f, speed, knocked ? 80f : 40f);
            if (!knocked)
            {
                transform.rotation = Quaternion.LookRotation(tumbleDir);
            }
        }
        else
        {
            enemy.NavMeshAgent.Stop(0.2f);
        }
    }

    /// <summary>
    /// Knocks him down when a cart that a player pushes hits him. The contact must be at or above
    /// the cart's pivot, the speed at least 3 m/s, and he must not be inside the cart's inner box.
    /// The knock points from the contact toward his eye, falling back to the cart's velocity and
    /// then to backwards. The cart is frozen for 0.1 s and he stays down at least 2 s.
    /// </summary>
    internal void OnCartHit(PhysGrabCart cart, Vector3 contact, float speed)
    {
        if (!IsHost || !Present || currentState == State.Spawn || currentState == State.Despawn || enemy.IsStunned())
        {
            return;
        }
        // The 0.5 s debounce is shared with OnTumbleHit through knockHitAt, so one impact reported
        // by several colliders knocks him down only once.
        if (Time.time - knockHitAt < 0.5f)
        {
            return;
        }
        PhysGrabObject cartGrab = cart.GetComponent<PhysGrabObject>();
        if (cartGrab == null || cartGrab.rb == null || cartGrab.playerGrabbing.Count == 0)
        {
            return;
        }
        if (contact.y < cart.transform.position.y || speed < 3f)
        {
            return;
        }
        BoxCollider inside = cart.inCart != null ? cart.inCart.GetComponent<BoxCollider>() : null;
        if (inside != null && Vector3.Distance(inside.ClosestPoint(Pos), Pos) < 0.01f)
        {
            return;
        }
        knockHitAt = Time.time;
        Vector3 dir = Flat((body != null && body.visionPoint != null ? body.visionPoint.position : Pos + Vector3.up) - contact);
        if (dir.sqrMagnitude < 0.0001f)
        {
            dir = Flat(cartGrab.rb.linearVelocity);
        }
        dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : -Fwd;
        cartGrab.FreezeForces(0.1f, Vector3.zero, Vector3.zero);
        KnockDown(dir, 2f, Vector3.zero, string.Format("hit by a cart at {0:0.0} m/s", speed));
    }

    /// <summary>
    /// Knocks him down when a tumbling player's hurt collider hits him. The direction is held
    /// within the collider's hit spread when that is under 180°. Push = the tumble force divided by
    /// the tumbler's mass (at least 0.5) plus 35% of the tumbler's flat velocity. Example: force 10
    /// at mass 2 with no velocity gives 5 m/s. Damage passes to his health, and the collider's
    /// tumble time (1.5 s without one) sets the minimum time down.
    /// </summary>
    internal void OnTumbleHit(PlayerTumble by, HurtCollider hc, Vector3 from)
    {
        if (!IsHost || !Present || currentState == State.Spawn || currentState == State.Despawn || enemy.IsStunned())
        {
            return;
        }
        if (Time.time - knockHitAt < 0.5f)
        {
            return;
        }
        knockHitAt = Time.time;
        Vector3 dir = ((body != null && body.visionPoint != null ? body.visionPoint.position : Pos + Vector3.up) - from).normalized;
        if (hc.hitSpread < 180f)
        {
            dir = SemiFunc.ClampDirection(dir, hc.transform.forward, hc.hitSpread);
        }
        float mass = by.rb != null ? Mathf.Max(by.rb.mass, 0.5f) : 1f;
        Vector3 push = hc.playerTumbleForce > 0f ? dir * hc.playerTumbleForce / mass : Vector3.zero;
        if (by.rb != null)
        {
            push += Flat(by.rb.linearVelocity) * 0.35f;
        }
        if (hc.playerDamage > 0 && enemy.HasHealth)
        {
            enemy.Health.Hurt(hc.playerDamage, dir);
        }
        float down = hc.playerTumbleTime > 0f ? hc.playerTumbleTime : 1.5f;
        KnockDown(Flat(dir).sqrMagnitude > 0.0001f ? Flat(dir).normalized : -Fwd, down, push,
            "knocked by " + (by.playerAvatar != null ? by.playerAvatar.playerName : "a tumbler") + "'s tumble");
    }

    /// <summary>
    /// Puts him down for minDown plus 0.15–0.6 s; a 2 s cart hit lasts 2.15–2.6 s. He releases any
    /// held player or firmly held item, stands up and closes the map. A hit during a knockdown can
    /// only lengthen the time down, and it tells the body this is not a fresh knock.
    /// </summary>
    private void KnockDown(Vector3 dir, float minDown, Vector3 push, string why)
    {
        enemy.Freeze(0.1f);
        bool again = knockedDown && Time.time < tumbleUntil;
        if (hands.heldPlayer != null)
        {
            hands.ReleasePlayer(CvPlugin.ReleaseStun.Value);
        }
        if (hands.held != null && !hands.loose)
        {
            hands.Drop(Vector3.zero);
        }
        SetCrouch(false);
        if (mapOpen)
        {
            SetMap(false);
        }
        knockedDown = true;
        knocked = false;
        knockPush = push;
        // The push waits 0.12 s, just past the 0.1 s enemy.Freeze above, and is applied once in
        // KnockDownTick.
        knockPushAt = Time.time + 0.12f;
        float down = minDown + Random.Range(0.15f, 0.6f);
        tumbleUntil = Mathf.Max(again ? tumbleUntil : 0f, Time.time + down);
        enemy.Rigidbody.DisableFollowPosition(tumbleUntil - Time.time + 0.2f, 2f);
        enemy.NavMeshAgent.Stop(0.2f);
        CvPlugin.Debug(string.Format("[Ctrl+V] {0}{1}, down for {2:0.0}s", why, again ? " again" : "", tumbleUntil - Time.time));
        Rpc("KnockRPC", RpcTarget.All, dir, tumbleUntil - Time.time, !again);
    }

    /// <summary>
    /// Holds the agent still and applies the stored push once it is due. On the ground it damps
    /// horizontal velocity by e^(−2.5·dt) per frame, leaving about 8% after one second.
    /// </summary>
    private void KnockDownTick()
    {
        enemy.NavMeshAgent.Stop(0.2f);
        enemy.Rigidbody.DisableFollowPosition(0.2f, 2f);
        Rigidbody rb = enemy.Rigidbody.rb;
        if (knockPush != Vector3.zero && Time.time >= knockPushAt && rb != null && !rb.isKinematic)
        {
            rb.AddForce(knockPush, ForceMode.VelocityChange);
            knockPush = Vector3.zero;
        }
        if (rb != null && !rb.isKinematic && Grounded)
        {
            Vector3 velocity = rb.linearVelocity;
            float damping = Mathf.Exp(-2.5f * Time.deltaTime);
            rb.linearVelocity = new Vector3(velocity.x * damping, velocity.y, velocity.z * damping);
        }
    }

    /// <summary>
    /// Warps the agent to the navmesh within 2 m of where the body came to rest. Stuck tracking
    /// restarts there, so the landing does not count as a stall.
    /// </summary>
    private void EndKnockDown()
    {
        knockedDown = false;
        if (enemy.NavMeshAgent != null && NavMesh.SamplePosition(Feet, out NavMeshHit hit, 2f, -1))
        {
            enemy.NavMeshAgent.Warp(hit.position, false);
        }
        enemy.Rigidbody.DisableFollowPosition(0.05f, 2f);
        stuckFrom = Pos;
        stuckTimer = 0f;
    }

    /// <summary>
    /// Applied only when SemiFunc.MasterOnlyRPC accepts the message, as in every state RPC below.
    /// </summary>
    [PunRPC]
    private void KnockRPC(Vector3 dir, float time, bool fresh, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info) || body == null)
        {
            return;
        }
        body.Knock(dir, time, fresh);
    }

    /// <summary>
    /// Decides when to change form. Paused while he holds a player. Once the switch timer runs out,
    /// a switch is pending and waits for 0.8 s unseen and no tumble. The timer is forced to 0 after
    /// 1.2 s within 7 m of the copied player (when two or more players are valid) or when the
    /// copied player is no longer valid.
    /// </summary>
    private void FormTick(float dt)
    {
        if (hands.heldPlayer != null)
        {
            return;
        }
        unseenFor = Unseen() ? unseenFor + dt : 0f;
        if (switchPending)
        {
            pendingFor += dt;
            if (unseenFor < 0.8f || Time.time < tumbleUntil)
            {
                return;
            }
            switchPending = false;
            CvPlugin.Debug(string.Format("[Ctrl+V] nobody sees him: switching form (waited {0:0}s)", pendingFor));
            ChooseForm(true);
            return;
        }
        switchTimer -= dt;
        if (OthersExist())
        {
            bool nearCopied = Valid(copied) && Vector3.Distance(copied.transform.position, Pos) < 7f;
            nearCopiedTime = nearCopied ? nearCopiedTime + dt : 0f;
            if (nearCopiedTime > 1.2f)
            {
                nearCopiedTime = 0f;
                switchTimer = 0f;
            }
        }
        if (!Valid(copied) && AnyoneValid())
        {
            switchTimer = 0f;
        }
        if (switchTimer > 0f)
        {
            return;
        }
        switchTimer = Random.Range(CvPlugin.SwitchMin.Value, CvPlugin.SwitchMax.Value);
        switchPending = true;
        pendingFor = 0f;
    }

    /// <summary>
    /// Unseen means no valid noticer report and no player within 6 m.
    /// </summary>
    private bool Unseen()
    {
        if (AnyNoticer())
        {
            return false;
        }
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            if (Valid(player) && Vector3.Distance(player.transform.position, Pos) < 6f)
            {
                return false;
            }
        }
        return true;
    }

    private static bool OthersExist()
    {
        return SemiFunc.PlayerGetList().Count(Valid) > 1;
    }

    private static bool AnyoneValid()
    {
        return SemiFunc.PlayerGetList().Any(Valid);
    }

    /// <summary>
    /// Wears the farthest valid player other than the current copy; the current copy may be chosen
    /// again only when it is the only one. The switch is shown as a transition only when he is
    /// present and transition was asked for.
    /// </summary>
    private void ChooseForm(bool transition)
    {
        List<PlayerAvatar> alive = SemiFunc.PlayerGetList().Where(Valid).ToList();
        if (alive.Count == 0)
        {
            return;
        }
        PlayerAvatar pick = alive.Where(p => p != copied || alive.Count == 1)
            .OrderByDescending(p => Vector3.Distance(p.transform.position, Pos))
            .First();
        if (pick == copied && body != null && body.source == pick)
        {
            return;
        }
        Rpc("WearRPC", RpcTarget.All, pick.photonView.ViewID, transition && Present);
    }

    /// <summary>
    /// Keeps a sprint energy pool like a player's. energyMax is the local EnergyStart with the
    /// local player's stamina upgrades swapped for the copied player's, at 10 per upgrade, and at
    /// least 10. Example: 60 with 2 local upgrades and 1 copied gives 50. Sprinting (3.2 m/s or
    /// more, not tumbling) drains it. Recharge starts 1 s after stopping, and winded lasts from
    /// empty until above 15%.
    /// </summary>
    private void StaminaTick(float dt)
    {
        PlayerController controller = PlayerController.instance;
        float baseEnergy = 40f;
        float drain = 1f;
        float recharge = 2f;
        if (controller != null)
        {
            int localUpgrades = 0;
            PlayerAvatar local = PlayerAvatar.instance;
            if (local != null && StatsManager.instance != null)
            {
                StatsManager.instance.playerUpgradeStamina.TryGetValue(local.steamID ?? "", out localUpgrades);
            }
            baseEnergy = controller.EnergyStart - localUpgrades * 10f;
            drain = controller.EnergySprintDrain;
            recharge = controller.sprintRechargeAmount;
        }
        int upgrades = 0;
        if (copied != null && StatsManager.instance != null)
        {
            StatsManager.instance.playerUpgradeStamina.TryGetValue(copied.steamID ?? "", out upgrades);
        }
        energyMax = Mathf.Max(10f, baseEnergy + upgrades * 10f);
        if (energy < 0f)
        {
            energy = energyMax;
        }
        bool sprinting = enemy.NavMeshAgent != null && enemy.NavMeshAgent.AgentVelocity.magnitude >= 3.2f && Time.time >= tumbleUntil;
        if (sprinting)
        {
            energy = Mathf.Max(0f, energy - drain * dt);
            restTimer = 1f;
            if (energy <= 0f && !winded)
            {
                winded = true;
                CvPlugin.Debug("[Ctrl+V] out of stamina");
            }
        }
        else if (restTimer > 0f)
        {
            restTimer -= dt;
        }
        else
        {
            energy = Mathf.Min(energyMax, energy + recharge * dt);
        }
        if (winded && energy > energyMax * 0.15f)
        {
            winded = false;
        }
    }

    /// <summary>
    /// Sends him toward a point at a speed, unless an active detour redirects him or hands are
    /// lifting. Lifting stops him without marking walkFrame, so the stuck and jump checks treat him
    /// as standing. Winded, crouching and map caps apply, the lowest winning. The follow-position
    /// speed is set to speed + 3.
    /// </summary>
    private void Walk(Vector3 to, float speed, float accel = 25f)
    {
        if (Time.time < detourUntil)
        {
            if (Arrived(detourPoint, 0.5f))
            {
                detourUntil = 0f;
            }
            else
            {
                to = detourPoint;
            }
        }
        if (hands.Lifting)
        {
            enemy.NavMeshAgent.Stop(0.2f);
            return;
        }
        walkFrame = Time.frameCount;
        if (winded && Time.time >= tumbleUntil)
        {
            speed = Mathf.Min(speed, 2.86f);
        }
        if (crouched)
        {
            speed = Mathf.Min(speed, CrouchSpeed);
        }
        if (mapOpen)
        {
            speed = Mathf.Min(speed, 1.3f);
        }
        enemy.NavMeshAgent.SetDestination(to);
        enemy.NavMeshAgent.OverrideAgent(speed, accel, 0.2f);
        enemy.Rigidbody.OverrideFollowPosition(0.2f, speed + 3f, -1f);
    }

    /// <summary>
    /// Flat distance only, so height differences such as a raised cart do not block arrival.
    /// </summary>
    private bool Arrived(Vector3 to, float within)
    {
        return Vector3.Distance(Flat(Pos), Flat(to)) < within;
    }

    private static Vector3 Flat(Vector3 v)
    {
        return new Vector3(v.x, 0f, v.z);
    }

    /// <summary>
    /// The request lasts 0.15 s, so callers renew it every frame they want to face the point.
    /// </summary>
    private void FaceTo(Vector3 p, float speed)
    {
        faceTarget = p;
        faceSpeed = speed;
        faceUntil = Time.time + 0.15f;
    }

    /// <summary>
    /// Turns toward the FaceTo target while it is active, else along the agent's velocity (rate 4
    /// when carrying, else 8). It does nothing below 0.05 m/s of movement or with a near-zero
    /// direction. Slerp by rate × dt closes a fixed share of the remaining angle each frame.
    /// </summary>
    private void Face()
    {
        Vector3 direction;
        float speed;
        if (Time.time < faceUntil)
        {
            direction = Flat(faceTarget - Pos);
            speed = faceSpeed;
        }
        else
        {
            direction = Flat(enemy.NavMeshAgent.AgentVelocity);
            speed = hands.held != null && currentState == State.Carry ? 4f : 8f;
            if (direction.magnitude < 0.05f)
            {
                return;
            }
        }
        if (direction.sqrMagnitude < 0.0025f)
        {
            return;
        }
        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(direction.normalized), speed * Time.deltaTime);
    }

    /// <summary>
    /// Where the hands should hold an item for each state and phase. This covers the smash steps
    /// (raised, wound up or lowered at the floor point), the weapon poses, crouched hiding,
    /// lowering into the drop and the careless side carry.
    /// </summary>
    private Vector3 HoldPointFor(State s)
    {
        Vector3 chest = Pos + Vector3.up * 0.5f;
        if (s == State.Smash)
        {
            if (smashKind == SmashKind.Floor)
            {
                if (smashStep == 1)
                {
                    return Pos + Vector3.up * 1.55f + Fwd * 0.45f;
                }
                if (smashStep == 3)
                {
                    return smashPoint + Vector3.up * 0.45f;
                }
                return chest + Fwd * 0.9f;
            }
            if (smashKind == SmashKind.Wall)
            {
                if (smashStep == 1)
                {
                    return Pos + Vector3.up * 1.2f - Fwd * 0.1f + Right * 0.75f;
                }
                if (smashStep == 3)
                {
                    return chest + Fwd * 0.8f;
                }
                return chest + Fwd * 0.9f;
            }
            if (smashKind == SmashKind.Pit && smashStep == 1)
            {
                return Pos + Vector3.up * 1.3f + Fwd * 0.9f;
            }
            if (smashKind == SmashKind.Fumble)
            {
                return chest + Fwd * 0.85f + Vector3.up * 0.3f;
            }
        }
        if (s == State.Attack && hands.held != null && hands.held.GetComponent<ItemMeleeWhip>() != null)
        {
            return Pos + Vector3.up * 0.75f + Fwd * 0.6f + Right * 0.3f;
        }
        if (s == State.Attack && hands.Melee != null)
        {
            if (swingStart >= 0f)
            {
                if (!swingOverhead)
                {
                    return Pos + Vector3.up + Fwd * 0.1f + Right * 0.85f;
                }
                return Pos + Vector3.up * 1.65f - Fwd * 0.15f + Right * 0.25f;
            }
            return Pos + Vector3.up * 0.7f + Fwd * 0.8f + Right * 0.35f;
        }
        if (s == State.Attack && hands.Gun != null)
        {
            return Pos + Vector3.up * 0.55f + Fwd * 0.95f;
        }
        if (s == State.Hide)
        {
            return chest + Fwd * 0.5f + Vector3.down * (crouched ? 0.4f : 0f);
        }
        if (s == State.Carry && placing)
        {
            if (willBreak && hands.held != null && Value(hands.held) > targetValue)
            {
                return CarryTarget + Vector3.up * 0.9f;
            }
            // Lowering into a cart goes to 0.6 m above the drop, then 0.25 m after 1 s (0.35 m
            // when dropping on the floor).
            return CarryTarget + Vector3.up * (dropTarget != null ? (stateTimer > 1f ? 0.25f : 0.6f) : (stateTimer > 1f ? 0.35f : 0.6f));
        }
        if (s == State.Carry && Careless)
        {
            return chest + Fwd * 1.2f + Right * carelessSide + Vector3.up * 0.05f;
        }
        // Default carry 0.95 m ahead, pulled in when a wall is within 1.5 m: reach = clamp(hit −
        // 0.45, 0.45, 0.95) and raised by (0.95 − reach) × 0.4. Example: a wall at 1 m gives 0.55
        // m ahead and 0.16 m higher.
        float reach = 0.95f;
        if (Physics.Raycast(chest, Fwd, out RaycastHit hit, 1.5f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
        {
            reach = Mathf.Clamp(hit.distance - 0.45f, 0.45f, 0.95f);
        }
        return chest + Fwd * reach + Vector3.up * (0.95f - reach) * 0.4f;
    }

    /// <summary>
    /// Chooses the look for calm states; states that set their own look are skipped. He looks at
    /// what he holds, else at the item he is fetching. Otherwise, every 1.5–4 s he looks at a
    /// visible player within 9 m; of those passing a 60% roll, the last in list order wins, and if
    /// none pass the look is cleared.
    /// </summary>
    private void LookTick(float dt)
    {
        if (currentState == State.Attack || currentState == State.GrabPlayer || currentState == State.HoldPlayer || currentState == State.Hide || currentState == State.Linger || currentState == State.Flee)
        {
            return;
        }
        if (hands.held != null && !hands.loose)
        {
            SetLook(2, hands.held.photonView != null ? hands.held.photonView.ViewID : -1);
            return;
        }
        if (goal != null && (currentState == State.GetItem || currentState == State.GetOrb || currentState == State.GetWeapon))
        {
            SetLook(2, goal.photonView != null ? goal.photonView.ViewID : -1);
            return;
        }
        lookTimer -= dt;
        if (lookTimer > 0f)
        {
            return;
        }
        lookTimer = Random.Range(1.5f, 4f);
        PlayerAvatar target = null;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            if (Valid(player) && Vector3.Distance(player.transform.position, Pos) < 9f && Sees(player) && Random.value < 0.6f)
            {
                target = player;
            }
        }
        if (target != null)
        {
            SetLook(1, target.photonView.ViewID);
            return;
        }
        SetLook(0, -1);
    }

    /// <summary>
    /// Sends the look only when kind or target changed.
    /// </summary>
    private void SetLook(int kind, int view)
    {
        if (kind == lookKind && view == lookView)
        {
            return;
        }
        lookKind = kind;
        lookView = view;
        Rpc("LookRPC", RpcTarget.All, kind, view);
    }

    /// <summary>
    /// Random navmesh point near a level point between min and max away, falling back to all level
    /// points. Truck and start-room points are left out unless nothing else remains. The level
    /// point is jittered by up to 2.5 m and snapped within 5 m; if all fails it returns Pos.
    /// </summary>
    private Vector3 PickPoint(float min, float max)
    {
        List<LevelPoint> points = SemiFunc.LevelPointGetWithinDistance(Pos, min, max);
        if (points == null || points.Count == 0)
        {
            points = SemiFunc.LevelPointsGetAll();
        }
        List<LevelPoint> usable = points?.Where(p => p != null && !p.Truck && !p.inStartRoom).ToList();
        if (usable == null || usable.Count == 0)
        {
            usable = points;
        }
        Vector3 result = Pos;
        if (usable == null || usable.Count == 0)
        {
            return result;
        }
        if (NavMesh.SamplePosition(usable[Random.Range(0, usable.Count)].transform.position + Random.insideUnitSphere * 2.5f, out NavMeshHit hit, 5f, -1))
        {
            result = hit.position;
        }
        return result;
    }

    /// <summary>
    /// Draws seven points and keeps the one scoring highest on distance from `from` minus 0.3 ×
    /// distance from him, so far from the danger but not too far to walk.
    /// </summary>
    private Vector3 PickAwayFrom(Vector3 from, float min, float max)
    {
        Vector3 best = PickPoint(min, max);
        float bestScore = -1f;
        for (int i = 0; i < 6; i++)
        {
            Vector3 candidate = PickPoint(min, max);
            float score = Vector3.Distance(candidate, from) - Vector3.Distance(candidate, Pos) * 0.3f;
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }
        return best;
    }

    /// <summary>
    /// Camera shake scaled by 4, felt from 2 to 8 m around the point.
    /// </summary>
    private void Shake(Vector3 at, float strength)
    {
        if (GameDirector.instance != null)
        {
            GameDirector.instance.CameraImpact.ShakeDistance(strength * 4f, 2f, 8f, at, 0.1f);
        }
    }

    /// <summary>
    /// Priority items are set aside only briefly when they cannot be reached.
    /// </summary>
    private bool Priority(PhysGrabObject o)
    {
        return o != null && (orbs.Contains(o) || weapons.Contains(o) || o.GetComponent<ItemGrenade>() != null || o.GetComponent<ItemMine>() != null);
    }

    /// <summary>
    /// Past 64 entries, expired or destroyed ones are pruned before the new expiry is written.
    /// </summary>
    private void Forget(PhysGrabObject o, float seconds = 90f)
    {
        if (o == null)
        {
            return;
        }
        if (ignored.Count > 64)
        {
            foreach (PhysGrabObject stale in ignored.Where(kv => kv.Key == null || Time.time >= kv.Value).Select(kv => kv.Key).ToList())
            {
                ignored.Remove(stale);
            }
        }
        ignored[o] = Time.time + seconds;
    }

    /// <summary>
    /// Called when a tug over an item is lost. Weapons are set aside for only 2–5 s, other items
    /// 15–40 s. The first player holding it becomes prey, and he returns to Wander unless fleeing
    /// or despawning.
    /// </summary>
    internal void OnTugLost(PhysGrabObject o)
    {
        bool weapon = o != null && (o.GetComponent<ItemGun>() != null || o.GetComponent<ItemMelee>() != null || o.GetComponent<ItemGrenade>() != null || o.GetComponent<ItemMine>() != null);
        Forget(o, weapon ? Random.Range(2f, 5f) : Random.Range(15f, 40f));
        tugCooldown = 5f;
        if (currentState != State.Flee && currentState != State.Despawn)
        {
            prey = o != null && o.playerGrabbing.Count > 0 ? o.playerGrabbing[0].playerAvatar : null;
            UpdateState(State.Wander);
        }
    }

    /// <summary>
    /// Resets memory for a fresh spawn. Noticed items and visited points survive a respawn on the
    /// same level. Warm-up lasts the configured range on a new level and 8–15 s otherwise. A form
    /// is chosen and health sent.
    /// </summary>
    public void OnSpawn()
    {
        if (!IsHost)
        {
            return;
        }
        watchers.Clear();
        noticers.Clear();
        ignored.Clear();
        goal = null;
        prey = null;
        hands.Drop(Vector3.zero);
        bool newLevel = warmedLevel != LevelGenerator.Instance;
        if (newLevel)
        {
            seen.Clear();
            visited.Clear();
        }
        warmedLevel = LevelGenerator.Instance;
        warmupUntil = Time.time + (newLevel ? Random.Range(CvPlugin.WarmupMin.Value, CvPlugin.WarmupMax.Value) : Random.Range(8f, 15f));
        if (SemiFunc.EnemySpawn(enemy))
        {
            UpdateState(State.Spawn);
        }
        ChooseForm(false);
        SendHealth();
    }

    /// <summary>
    /// Lets go of everything and forgets who was watching.
    /// </summary>
    public void OnDespawn()
    {
        if (!IsHost)
        {
            return;
        }
        if (hands.heldPlayer != null)
        {
            hands.ReleasePlayer(0f);
        }
        hands.Drop(Vector3.zero);
        watchers.Clear();
        noticers.Clear();
    }

    /// <summary>
    /// While wandering, half of investigate events send him to the reachable investigated point.
    /// </summary>
    public void OnInvestigate()
    {
        if (!IsHost || currentState != State.Wander)
        {
            return;
        }
        if (Random.value < 0.5f && Reachable(enemy.StateInvestigate.onInvestigateTriggeredPosition, out Vector3 nav))
        {
            dest = nav;
        }
    }

    /// <summary>
    /// The body shows the hurt on every machine. On the host, he releases any player, drops unarmed
    /// items, stands up and flees. The flight starts from the nearest player within 15 m, or else
    /// from a point 5 m back along the hurt direction. A hurt during Flee restarts it with a new
    /// destination.
    /// </summary>
    public void OnHurt()
    {
        if (body != null)
        {
            body.Hurt();
        }
        if (!IsHost)
        {
            return;
        }
        SendHealth();
        if (currentState == State.Spawn || currentState == State.Despawn)
        {
            return;
        }
        if (hands.heldPlayer != null)
        {
            hands.ReleasePlayer(CvPlugin.ReleaseStun.Value);
        }
        if (hands.held != null && !Armed)
        {
            hands.Drop(Vector3.zero);
        }
        SetCrouch(false);
        prey = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(15f, Pos, false, default);
        fleeFrom = prey != null ? prey.transform.position : Pos - Flat(enemy.Health.hurtDirection).normalized * 5f;
        spooked = true;
        if (currentState == State.Flee)
        {
            stateImpulse = true;
            return;
        }
        UpdateState(State.Flee);
    }

    /// <summary>
    /// Death effects play on every machine; the host releases everything, clears the hack set and
    /// despawns the enemy.
    /// </summary>
    public void OnDeath()
    {
        GameDirector.instance.CameraShake.ShakeDistance(4f, 3f, 10f, transform.position, 0.4f);
        GameDirector.instance.CameraImpact.ShakeDistance(4f, 3f, 10f, transform.position, 0.1f);
        if (deathEffect != null && body != null)
        {
            deathEffect.position = body.transform.position + Vector3.up * 0.8f;
            deathEffect.rotation = body.transform.rotation;
        }
        if (particleSmoke != null)
        {
            particleSmoke.Play();
        }
        if (particleBits != null)
        {
            particleBits.Play();
        }
        if (particleDirectionalBits != null)
        {
            particleDirectionalBits.transform.rotation = Quaternion.LookRotation(-enemy.Health.hurtDirection.normalized);
            particleDirectionalBits.Play();
        }
        if (IsHost)
        {
            if (hands.heldPlayer != null)
            {
                hands.ReleasePlayer(0f);
            }
            hands.Drop(Vector3.zero);
            ClearHack();
            enemy.EnemyParent.Despawn();
        }
    }

    /// <summary>
    /// A player counts when present, not disabled and not dead.
    /// </summary>
    private static bool Valid(PlayerAvatar p)
    {
        return p != null && !p.isDisabled && !p.deadSet;
    }

    /// <summary>
    /// In multiplayer it sends a Photon RPC. In single-player it calls the private instance method
    /// of that name by reflection, with a default PhotonMessageInfo appended, so every RPC method
    /// here must be private and take that parameter last. Calls aimed at Others are skipped in
    /// single-player.
    /// </summary>
    private void Rpc(string method, RpcTarget to, params object[] args)
    {
        if (SemiFunc.IsMultiplayer())
        {
            photonView.RPC(method, to, args);
            return;
        }
        if (to != RpcTarget.Others)
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(this, Append(args));
        }
    }

    private static object[] Append(object[] args)
    {
        object[] result = new object[args.Length + 1];
        args.CopyTo(result, 0);
        result[args.Length] = default(PhotonMessageInfo);
        return result;
    }

    /// <summary>
    /// Host-only and ignores the current state, so a state cannot re-enter itself this way; callers
    /// restart one by setting stateImpulse instead. It clears aiming outside Attack and stands him
    /// up except in Hide, Linger and Wander.
    /// </summary>
    private void UpdateState(State s)
    {
        if (!IsHost || s == currentState)
        {
            return;
        }
        CvPlugin.Debug(string.Format("[Ctrl+V] {0} -> {1}", currentState, s));
        if (s != State.Attack)
        {
            hands.aiming = false;
        }
        if (s != State.Hide && s != State.Linger && s != State.Wander)
        {
            SetCrouch(false);
        }
        Rpc("UpdateStateRPC", RpcTarget.All, (int)s);
    }

    /// <summary>
    /// Host-only: tells every body which object is held and where it is held, by view ID and local
    /// point.
    /// </summary>
    internal void SendHold(int viewID, Vector3 local = default)
    {
        if (IsHost)
        {
            Rpc("HoldRPC", RpcTarget.All, viewID, local);
        }
    }

    internal void SendHealthNow()
    {
        SendHealth();
    }

    /// <summary>
    /// Sends the host's health to the others; the host's own EnemyHealth already holds it.
    /// </summary>
    private void SendHealth()
    {
        if (SemiFunc.IsMultiplayer() && enemy.Health != null)
        {
            photonView.RPC("HealthRPC", RpcTarget.Others, enemy.Health.healthCurrent);
        }
    }

    /// <summary>
    /// Every 4 s, sends clients the worn player, the hack IDs, the state, health and crouch, which
    /// overwrite their copy.
    /// </summary>
    private void SyncTick(float dt)
    {
        if (!SemiFunc.IsMultiplayer())
        {
            return;
        }
        syncTimer -= dt;
        if (syncTimer > 0f)
        {
            return;
        }
        syncTimer = 4f;
        int[] hackIDs = hacked.Where(p => p != null && p.photonView != null).Select(p => p.photonView.ViewID).ToArray();
        photonView.RPC("SyncRPC", RpcTarget.Others,
            copied != null ? copied.photonView.ViewID : -1,
            hackIDs,
            (int)currentState,
            enemy.Health != null ? enemy.Health.healthCurrent : -1,
            crouched);
    }

    /// <summary>
    /// Finds a player by photon view ID; negative IDs mean none.
    /// </summary>
    internal static PlayerAvatar FindPlayer(int viewID)
    {
        if (viewID < 0)
        {
            return null;
        }
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            if (player != null && player.photonView != null && player.photonView.ViewID == viewID)
            {
                return player;
            }
        }
        return null;
    }

    /// <summary>
    /// Finds the avatar whose photon view belongs to the message sender.
    /// </summary>
    private static PlayerAvatar FindPlayer(Photon.Realtime.Player owner)
    {
        if (owner is null)
        {
            return null;
        }
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            if (player != null && player.photonView != null && ReferenceEquals(player.photonView.Owner, owner))
            {
                return player;
            }
        }
        return null;
    }

    /// <summary>
    /// Finds a grab object by view ID; negative or unknown IDs return null.
    /// </summary>
    private static PhysGrabObject FindObject(int viewID)
    {
        if (viewID < 0)
        {
            return null;
        }
        PhotonView view = PhotonView.Find(viewID);
        if (view == null)
        {
            return null;
        }
        return view.GetComponent<PhysGrabObject>();
    }

    [PunRPC]
    private void UpdateStateRPC(int s, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }
        // Resets the per-state clock and timers and sets stateImpulse, so each handler runs its
        // setup on its next frame.
        currentState = (State)s;
        stateImpulse = true;
        stateClock = 0f;
        stateTimer = 0f;
        aimTime = 0f;
    }

    [PunRPC]
    private void WearRPC(int viewID, bool transition, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }
        // An unknown view ID leaves the current form in place.
        PlayerAvatar player = FindPlayer(viewID);
        if (player == null)
        {
            return;
        }
        copied = player;
        if (body != null)
        {
            body.Wear(player, transition);
        }
    }

    [PunRPC]
    private void HackRPC(int[] viewIDs, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }
        ApplyHack(viewIDs);
    }

    /// <summary>
    /// Clients rebuild the set from IDs and skip unknown ones; the host's set is already current.
    /// Both then hand it to CvHack.
    /// </summary>
    private void ApplyHack(int[] viewIDs)
    {
        if (!IsHost)
        {
            hacked.Clear();
            foreach (int id in viewIDs ?? new int[0])
            {
                PlayerAvatar player = FindPlayer(id);
                if (player is not null)
                {
                    hacked.Add(player);
                }
            }
        }
        CvHack.Set(this, hacked);
    }

    [PunRPC]
    private void HoldRPC(int viewID, Vector3 local, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info) || body == null)
        {
            return;
        }
        body.held = FindObject(viewID);
        body.heldLocalPoint = local;
        // The beam is shown only when the object was found.
        body.beamOn = body.held != null;
    }

    [PunRPC]
    private void LookRPC(int kind, int viewID, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info) || body == null)
        {
            return;
        }
        // Kind 1 looks at a player and kind 2 at an object; any other kind clears both. Any look
        // point is switched off.
        body.lookAt = kind == 1 ? FindPlayer(viewID) : null;
        body.lookObject = kind == 2 ? FindObject(viewID) : null;
        body.lookSpotOn = false;
    }

    [PunRPC]
    private void CrouchRPC(bool on, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }
        crouched = on;
        if (body != null)
        {
            body.crouching = on;
        }
    }

    [PunRPC]
    private void JumpRPC(PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info) || body == null)
        {
            return;
        }
        body.Jump();
    }

    [PunRPC]
    private void TumbleRPC(PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info) || body == null)
        {
            return;
        }
        body.Tumble();
    }

    [PunRPC]
    private void HealthRPC(int health, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info) || body == null)
        {
            return;
        }
        body.syncedHealth = health;
    }

    /// <summary>
    /// Applies the host snapshot. He re-wears only when the worn player differs. The state is set
    /// without resetting stateImpulse or the timers, so a client already in that state keeps its
    /// clock.
    /// </summary>
    [PunRPC]
    private void SyncRPC(int wearID, int[] hackIDs, int state, int health, bool crouch, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }
        PlayerAvatar worn = FindPlayer(wearID);
        if (worn != null && (copied != worn || body == null || body.source != worn))
        {
            copied = worn;
            if (body != null)
            {
                body.Wear(worn, false);
            }
        }
        ApplyHack(hackIDs);
        currentState = (State)state;
        if (body != null && health >= 0)
        {
            body.syncedHealth = health;
        }
        crouched = crouch;
        if (body != null)
        {
            body.crouching = crouch;
        }
    }

    /// <summary>
    /// The sender is matched to an avatar by photon owner; messages from unknown senders are
    /// dropped.
    /// </summary>
    [PunRPC]
    private void GazeReportRPC(int watching, PhotonMessageInfo info = default)
    {
        if (!IsHost)
        {
            return;
        }
        PlayerAvatar player = FindPlayer(info.Sender);
        if (player != null)
        {
            ReportWatch(player, watching);
        }
    }

    /// <summary>
    /// Items become known through Notice and stay known until a new level clears seen.
    /// </summary>
    private bool Knows(PhysGrabObject o)
    {
        return o != null && seen.ContainsKey(o);
    }

    /// <summary>
    /// Marks an item as known when it is within the sight distance and either within 3.5 m, loud
    /// and within 12 m, or in view. Already known items are skipped.
    /// </summary>
    private void Notice(PhysGrabObject o, bool loud, float sight = 24f)
    {
        if (o == null || seen.ContainsKey(o))
        {
            return;
        }
        float distance = Vector3.Distance(o.centerPoint, Pos);
        if (distance > sight)
        {
            return;
        }
        if (distance < 3.5f || loud && distance < 12f || CanSee(o.centerPoint, o.transform, sight))
        {
            seen[o] = Time.time;
            CvPlugin.Debug(string.Format("[Ctrl+V] noticed {0} ({1:0} m)", o.name, distance));
        }
    }

    /// <summary>
    /// Every 0.4 s it notices orbs (loud, 24 m), weapons (70 m) and valuables (24 m), prunes
    /// destroyed entries past 150, and marks nearby level points as visited.
    /// </summary>
    private void NoticeTick(float dt)
    {
        noticeTimer -= dt;
        if (noticeTimer > 0f || !Present)
        {
            return;
        }
        noticeTimer = 0.4f;
        foreach (PhysGrabObject orb in orbs)
        {
            Notice(orb, true, 24f);
        }
        foreach (PhysGrabObject weapon in weapons)
        {
            Notice(weapon, false, 70f);
        }
        if (ValuableDirector.instance != null)
        {
            foreach (ValuableObject valuable in ValuableDirector.instance.valuableList)
            {
                if (valuable != null)
                {
                    Notice(valuable.physGrabObject, false, 24f);
                }
            }
        }
        if (seen.Count > 150)
        {
            foreach (PhysGrabObject gone in seen.Keys.Where(k => k == null).ToList())
            {
                seen.Remove(gone);
            }
        }
        MarkVisited();
    }

    /// <summary>
    /// Adds grenades and mines to weapons, without duplicates, after the gun and melee scan.
    /// </summary>
    private void ScanExtras()
    {
        grenades.Clear();
        grenades.AddRange(FindObjectsOfType<ItemGrenade>().Where(g => g != null));
        mines.Clear();
        mines.AddRange(FindObjectsOfType<ItemMine>().Where(m => m != null));
        foreach (ItemGrenade grenade in grenades)
        {
            if (grenade.GetComponent<PhysGrabObject>() is PhysGrabObject grab && !weapons.Contains(grab))
            {
                weapons.Add(grab);
            }
        }
        foreach (ItemMine mine in mines)
        {
            if (mine.GetComponent<PhysGrabObject>() is PhysGrabObject grab && !weapons.Contains(grab))
            {
                weapons.Add(grab);
            }
        }
    }

    /// <summary>
    /// Holding a gun, melee item, grenade or mine. A staff counts only if hands reports it as Gun
    /// or Melee.
    /// </summary>
    private bool Armed => hands.held != null && (hands.Gun != null || hands.Melee != null || hands.held.GetComponent<ItemGrenade>() != null || hands.held.GetComponent<ItemMine>() != null);

    /// <summary>
    /// Stamps level points within 6 m with the current time.
    /// </summary>
    private void MarkVisited()
    {
        List<LevelPoint> near = SemiFunc.LevelPointGetWithinDistance(Pos, 0f, 6f);
        if (near == null)
        {
            return;
        }
        foreach (LevelPoint point in near)
        {
            if (point != null)
            {
                visited[point] = Time.time;
            }
        }
    }

    /// <summary>
    /// Picks an exploration target. Before extraction is done, points between 6 and 45 m that are
    /// neither truck nor start-room are scored as min(seconds since visit, 300, 400 if never) ×
    /// 0.15 − 0.5 × distance + random 0–12. Example: an unvisited point at 20 m scores 35 plus the
    /// roll, one visited 60 s ago at 10 m scores 4 plus the roll. Once all extraction points are
    /// done, only truck points count and the nearest is preferred. The top six are tried for a
    /// reachable navmesh point.
    /// </summary>
    private Vector3 PickExplore()
    {
        List<LevelPoint> points = SemiFunc.LevelPointsGetAll();
        if (points == null || points.Count == 0)
        {
            return PickPoint(8f, 30f);
        }
        bool allDone = RoundDirector.instance != null && RoundDirector.instance.allExtractionPointsCompleted;
        List<(LevelPoint point, float score)> candidates = new List<(LevelPoint point, float score)>();
        foreach (LevelPoint point in points)
        {
            if (point == null)
            {
                continue;
            }
            if (allDone ? !point.Truck : point.Truck || point.inStartRoom)
            {
                continue;
            }
            float distance = Vector3.Distance(point.transform.position, Pos);
            if (!allDone && (distance < 6f || distance > 45f))
            {
                continue;
            }
            float score = Mathf.Min(visited.TryGetValue(point, out float at) ? Time.time - at : 400f, 300f) * 0.15f - distance * 0.5f + Random.Range(0f, 12f);
            if (allDone)
            {
                score = -distance + Random.Range(0f, 4f);
            }
            candidates.Add((point, score));
        }
        foreach ((LevelPoint point, float score) candidate in candidates.OrderByDescending(x => x.score).Take(6))
        {
            if (NavMesh.SamplePosition(candidate.point.transform.position + Random.insideUnitSphere * 2f, out NavMeshHit hit, 3f, -1) && Reachable(hit.position, out Vector3 nav))
            {
                return nav;
            }
        }
        return PickPoint(8f, 30f);
    }

    /// <summary>
    /// Holds a facing toward p for time seconds; LookAround renews it as a FaceTo every frame until
    /// then.
    /// </summary>
    private void FaceFor(Vector3 p, float speed, float time)
    {
        faceHold = p;
        faceHoldSpeed = speed;
        faceHoldUntil = Time.time + time;
    }

    /// <summary>
    /// Every 0.6–1.5 s it glances at a random spot within 100° of his facing, 3–7 m out, and with
    /// chance turnChance also turns toward it for 0.9 s.
    /// </summary>
    private void LookAround(float turnChance)
    {
        if (Time.time < faceHoldUntil)
        {
            FaceTo(faceHold, faceHoldSpeed);
        }
        sweepTimer -= Time.deltaTime;
        if (sweepTimer > 0f)
        {
            return;
        }
        sweepTimer = Random.Range(0.6f, 1.5f);
        Vector3 direction = Quaternion.Euler(0f, Random.Range(-100f, 100f), 0f) * Fwd;
        Vector3 spot = Pos + direction * Random.Range(3f, 7f) + Vector3.up * Random.Range(-0.9f, 1.1f);
        SetLookPoint(spot);
        if (Random.value < turnChance)
        {
            FaceFor(spot, 2.5f, 0.9f);
        }
    }

    /// <summary>
    /// Always sends. Setting kind 3 makes the next SetLook to any player or object go out too.
    /// </summary>
    private void SetLookPoint(Vector3 p)
    {
        lookKind = 3;
        lookView = -1;
        Rpc("LookPointRPC", RpcTarget.All, p);
    }

    [PunRPC]
    private void LookPointRPC(Vector3 p, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info) || body == null)
        {
            return;
        }
        body.lookAt = null;
        body.lookObject = null;
        body.lookSpot = p;
        body.lookSpotOn = true;
    }

    /// <summary>
    /// Stages an "accident" with a player who carries a valuable or weapon. Searching runs every 1
    /// s once the cooldown is over, while wandering or lingering and free of load, crouch, fatigue
    /// and tumble cooldown. It targets the first visible player 4–14 m away who is not the copy and
    /// not tumbling. Finding one resets the cooldown to 60–150 s, and 40% of the time he lets it
    /// go.
    /// </summary>
    private void BumpTick(float dt)
    {
        bumpCooldown -= dt;
        if (bumpTarget != null)
        {
            if (!Valid(bumpTarget) || Time.time > bumpUntil || hands.Holding || winded || tumbleCooldown > 0f || currentState != State.Wander && currentState != State.Linger)
            {
                bumpTarget = null;
                return;
            }
            Vector3 targetPos = bumpTarget.transform.position;
            float distance = Vector3.Distance(Flat(targetPos), Flat(Pos));
            Vector3 direction = Flat(targetPos - Pos).normalized;
            // Lunges once 2.8–6 m away with the target in sight, a straight navmesh line to them,
            // and the target within 30° of his facing; otherwise he just turns toward them. The
            // approach gives up after 8 s.
            if (distance < 6f && distance > 2.8f && Sees(bumpTarget) && !NavMesh.Raycast(Feet, targetPos, out _, -1))
            {
                if (Vector3.Angle(Fwd, direction) < 30f)
                {
                    Lunge(bumpTarget, direction);
                    return;
                }
                FaceTo(targetPos, 6f);
            }
            return;
        }
        bumpCheck -= dt;
        if (bumpCheck > 0f || bumpCooldown > 0f)
        {
            return;
        }
        bumpCheck = 1f;
        if (hands.Holding || winded || crouched || tumbleCooldown > 0f || currentState != State.Wander && currentState != State.Linger)
        {
            return;
        }
        PlayerAvatar target = null;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            if (!Valid(player) || player == copied || player.isTumbling)
            {
                continue;
            }
            float distance = Vector3.Distance(player.transform.position, Pos);
            if (distance >= 4f && distance <= 14f && Sees(player) && HeldBy(player) != null)
            {
                target = player;
                break;
            }
        }
        if (target == null)
        {
            return;
        }
        bumpCooldown = Random.Range(60f, 150f);
        if (Random.value > 0.6f)
        {
            return;
        }
        bumpTarget = target;
        bumpUntil = Time.time + 8f;
        if (currentState == State.Linger)
        {
            UpdateState(State.Wander);
        }
        dest = target.transform.position;
        CvPlugin.Debug("[Ctrl+V] drifting towards " + target.playerName + " for an \"accident\"");
    }

    /// <summary>
    /// The valuable, or else the weapon, the player is grabbing; null if none or without a grabber.
    /// </summary>
    private PhysGrabObject HeldBy(PlayerAvatar p)
    {
        if (p.physGrabber == null || ValuableDirector.instance == null)
        {
            return null;
        }
        foreach (ValuableObject valuable in ValuableDirector.instance.valuableList)
        {
            if (valuable != null && valuable.physGrabObject != null && valuable.physGrabObject.playerGrabbing.Contains(p.physGrabber))
            {
                return valuable.physGrabObject;
            }
        }
        foreach (PhysGrabObject weapon in weapons)
        {
            if (weapon != null && weapon.playerGrabbing.Contains(p.physGrabber))
            {
                return weapon;
            }
        }
        return null;
    }

    /// <summary>
    /// Tumbles at a point 0.4 s ahead of the victim's flat velocity, at 8 m/s easing down.
    /// BumpContact checks each roll frame for contact.
    /// </summary>
    private void Lunge(PlayerAvatar victim, Vector3 dir)
    {
        bumpTarget = null;
        bumpVictim = victim;
        if (victim.rb != null)
        {
            dir = Flat(victim.transform.position + Flat(victim.rb.linearVelocity) * 0.4f - Pos).normalized;
        }
        tumbleFrom = Feet;
        tumbleDir = dir;
        knocked = true;
        knockedDown = false;
        knockSpeed = 8f;
        tumbleUntil = Time.time + CvBody.TumbleTime;
        tumbleCooldown = Random.Range(18f, 45f);
        transform.rotation = Quaternion.LookRotation(dir);
        CvPlugin.Debug("[Ctrl+V] tumble jump at " + victim.playerName);
        Rpc("TumbleRPC", RpcTarget.All);
    }

    /// <summary>
    /// On contact (within 1 m flat and 1.2 m in height) the victim tumbles for 1.5 s. The victim
    /// gets an 8 m/s push along his heading tilted up, plus spin, and is made to let go of what
    /// they carried. He then freezes for 2.3–2.9 s as if shocked. A victim already tumbling ends
    /// the attempt.
    /// </summary>
    private void BumpContact()
    {
        if (bumpVictim == null)
        {
            return;
        }
        if (!Valid(bumpVictim) || bumpVictim.isTumbling)
        {
            bumpVictim = null;
            return;
        }
        Vector3 victimPos = bumpVictim.transform.position;
        if (Vector3.Distance(Flat(victimPos), Flat(Pos)) > 1f || Mathf.Abs(victimPos.y - Feet.y) > 1.2f)
        {
            return;
        }
        PlayerAvatar victim = bumpVictim;
        bumpVictim = null;
        PhysGrabObject dropped = HeldBy(victim);
        PlayerTumble tumble = victim.tumble;
        if (tumble != null)
        {
            tumble.TumbleRequest(true, false);
            tumble.TumbleOverrideTime(1.5f);
            Vector3 push = (tumbleDir + Vector3.up * 0.4f).normalized * 8f;
            Vector3 spin = Vector3.Cross(Vector3.up, tumbleDir) * 5f * push.magnitude;
            tumble.physGrabObject.FreezeForces(0.1f, push, spin);
            victim.playerHealth.HurtFreezeOverride(0.1f);
        }
        if (dropped != null && dropped.photonView != null && victim.physGrabber != null)
        {
            victim.physGrabber.OverrideGrabRelease(dropped.photonView.ViewID, 1f);
        }
        shockUntil = Time.time + 1.7f + Random.Range(0.6f, 1.2f);
        CvPlugin.Debug("[Ctrl+V] bumped into " + victim.playerName + (dropped != null ? ", who dropped " + dropped.name : ""));
    }

    /// <summary>
    /// Opens the map now and then when calm: wandering or lingering, empty-handed, standing, not
    /// greeting, visible and not tumbling. It closes when any of that stops or its time runs out.
    /// </summary>
    private void MapTick(float dt)
    {
        bool allowed = (currentState == State.Wander || currentState == State.Linger) && !hands.Holding && !crouched && greetKind < 0 && body != null && body.Visible && !body.Tumbling;
        if (mapOpen)
        {
            if (!allowed || Time.time > mapUntil)
            {
                SetMap(false);
            }
            return;
        }
        mapNext -= dt;
        if (allowed && mapNext <= 0f)
        {
            OpenMap(Random.Range(2f, 6f));
        }
    }

    /// <summary>
    /// The next spontaneous map check is 40–110 s away.
    /// </summary>
    private void OpenMap(float seconds)
    {
        mapNext = Random.Range(40f, 110f);
        mapUntil = Time.time + seconds;
        SetMap(true);
        CvPlugin.Debug(string.Format("[Ctrl+V] checking the map ({0:0.0}s)", seconds));
    }

    /// <summary>
    /// Sends only on a change.
    /// </summary>
    private void SetMap(bool open)
    {
        if (mapOpen == open)
        {
            return;
        }
        mapOpen = open;
        Rpc("MapRPC", RpcTarget.All, open);
    }

    [PunRPC]
    private void MapRPC(bool open, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info) || body == null)
        {
            return;
        }
        body.mapOpen = open;
    }

    /// <summary>
    /// Answers a stare. A watcher (a level 2 report) other than the copy, within 8 m, staring for
    /// 1.6 s while he wanders or lingers, can trigger a greeting once the 25–50 s cooldown allows.
    /// 30% of the time he lets it pass. He switches to Linger so Greeting can run.
    /// </summary>
    private void GreetTick(float dt)
    {
        greetCooldown -= dt;
        if (currentState != State.Wander && currentState != State.Linger)
        {
            staredFor = 0f;
            return;
        }
        PlayerAvatar starer = null;
        foreach (KeyValuePair<PlayerAvatar, float> entry in watchers)
        {
            if (Valid(entry.Key) && entry.Value >= Time.time && entry.Key != copied && Vector3.Distance(entry.Key.transform.position, Pos) < 8f)
            {
                starer = entry.Key;
            }
        }
        staredFor = starer != null ? staredFor + dt : 0f;
        if (starer != null && staredFor > 1.6f && greetCooldown <= 0f && greetKind < 0)
        {
            greetCooldown = Random.Range(25f, 50f);
            staredFor = 0f;
            if (Random.value > 0.7f)
            {
                return;
            }
            greeted = starer;
            greetKind = Random.Range(0, 3);
            greetStep = 0;
            greetTimer = Random.Range(0.25f, 0.5f);
            UpdateState(State.Linger);
            CvPlugin.Debug("[Ctrl+V] answering " + starer.playerName + "'s stare (" + (greetKind == 0 ? "crouch-spam" : greetKind == 1 ? "hop" : "nod") + ")");
        }
    }

    /// <summary>
    /// Plays the chosen greeting and takes over the frame until it ends. Kind 0 toggles crouch
    /// every 0.22 s five times, then stands. Kind 1 does one hop. Kind 2 nods by looking 1.4 m
    /// below and 0.6 m above the player's head, four looks 0.28 s apart. The first action waits
    /// 0.25–0.5 s.
    /// </summary>
    private bool Greeting()
    {
        if (greetKind < 0)
        {
            return false;
        }
        if (!Valid(greeted))
        {
            greetKind = -1;
            return false;
        }
        enemy.NavMeshAgent.Stop(0.2f);
        FaceTo(greeted.transform.position, 8f);
        greetTimer -= Time.deltaTime;
        if (greetTimer > 0f)
        {
            return true;
        }
        Vector3 head = greeted.PlayerVisionTarget != null && greeted.PlayerVisionTarget.VisionTransform != null
            ? greeted.PlayerVisionTarget.VisionTransform.position
            : greeted.transform.position + Vector3.up * 1.4f;
        switch (greetKind)
        {
            case 0:
                SetLook(1, greeted.photonView.ViewID);
                SetCrouch(greetStep % 2 == 0);
                greetTimer = 0.22f;
                if (++greetStep > 4)
                {
                    SetCrouch(false);
                    greetKind = -1;
                }
                break;
            case 1:
                SetLook(1, greeted.photonView.ViewID);
                Jump(Vector3.zero, 4.2f, 0.35f);
                greetKind = -1;
                break;
            default:
                SetLookPoint(head + Vector3.down * (greetStep % 2 == 0 ? 1.4f : -0.6f));
                greetTimer = 0.28f;
                if (++greetStep > 3)
                {
                    SetLook(1, greeted.photonView.ViewID);
                    greetKind = -1;
                }
                break;
        }
        return true;
    }

    /// <summary>
    /// Random visible player other than the copy within 16 m, or null.
    /// </summary>
    private PlayerAvatar PickBuddy()
    {
        List<PlayerAvatar> candidates = SemiFunc.PlayerGetList()
            .Where(p => Valid(p) && p != copied && Vector3.Distance(p.transform.position, Pos) < 16f && Sees(p))
            .ToList();
        if (candidates.Count <= 0)
        {
            return null;
        }
        return candidates[Random.Range(0, candidates.Count)];
    }

    /// <summary>
    /// Follows the buddy until the time runs out or they get 25 m away. He sprints beyond 10 m,
    /// walks beyond 4.5 m, and inside that stands looking around.
    /// </summary>
    private bool FollowBuddy()
    {
        if (!Valid(buddy) || Time.time > buddyUntil)
        {
            buddy = null;
            return false;
        }
        float distance = Vector3.Distance(buddy.transform.position, Pos);
        if (distance > 25f)
        {
            buddy = null;
            return false;
        }
        if (distance > 4.5f)
        {
            Walk(buddy.transform.position, distance > 10f ? SprintSpeed : WalkSpeed, 25f);
        }
        else
        {
            enemy.NavMeshAgent.Stop(0.2f);
            LookAround(0.3f);
        }
        return true;
    }

    /// <summary>
    /// Careless while a planned breakage is on and he firmly holds an item still worth more than
    /// targetValue. It is off while placing, lifting, or in the careful spell after an Oops.
    /// </summary>
    private bool Careless => willBreak && Time.time > carefulUntil && !placing && hands.held != null && !hands.loose && !hands.Lifting && Value(hands.held) > targetValue;

    /// <summary>
    /// Applies careless-carry effects. hands is told the carry is fragile. A value loss of more
    /// than 0.5 triggers an Oops sized by the fraction lost. A hop landing drops the item 40% of
    /// the time. While moving more than 4 m from the drop, he hops at random about once every 20 s.
    /// </summary>
    private void CarryAccidents(PhysGrabObject o, float distToDrop)
    {
        bool careless = Careless;
        hands.fragile = careless;
        float value = Value(o);
        if (careless && lastCarryValue - value > 0.5f)
        {
            CvPlugin.Debug(string.Format("[Ctrl+V] {0} clipped something ({1:0} left, aiming for {2:0})", o.name, value, targetValue));
            Oops(o, (lastCarryValue - value) / Mathf.Max(1f, lastCarryValue));
        }
        lastCarryValue = value;
        bool airborne = body != null && body.Airborne;
        if (careless && wasAirborne && !airborne && Random.value < 0.4f)
        {
            hands.Throw(Fwd * 0.6f + Vector3.down * Random.Range(1f, 2.5f), true);
            fumblePause = Random.Range(0.4f, 0.8f);
            knocks++;
            CvPlugin.Debug("[Ctrl+V] lost " + o.name + " landing a hop");
        }
        wasAirborne = airborne;
        if (careless && distToDrop > 4f && Moving && !airborne && Random.value < 0.05f * Time.deltaTime)
        {
            Jump(Vector3.zero, 4f, 0.35f);
        }
    }

    /// <summary>
    /// Stops him for a pause that grows with the loss: lerp(0.35, 1.4, clamp01(lost × 2.5)) ×
    /// 0.8–1.2. Example: 20% lost gives 0.875 s before the random factor. Losses under 10% are
    /// ignored 60% of the time, and reactions are 2–4 s apart. He stays careful for 2–5 s after the
    /// pause.
    /// </summary>
    private void Oops(PhysGrabObject o, float lost)
    {
        if (Time.time < oopsCooldown || lost < 0.1f && Random.value < 0.6f)
        {
            return;
        }
        oopsCooldown = Time.time + Random.Range(2f, 4f);
        float pause = Mathf.Lerp(0.35f, 1.4f, Mathf.Clamp01(lost * 2.5f)) * Random.Range(0.8f, 1.2f);
        reactUntil = Time.time + pause;
        carefulUntil = reactUntil + Random.Range(2f, 5f);
        SetLook(2, o.photonView != null ? o.photonView.ViewID : -1);
        CvPlugin.Debug(string.Format("[Ctrl+V] oops ({0:0}% lost): stopping {1:0.0}s", lost * 100f, pause));
    }

    /// <summary>
    /// The carried item was destroyed in his hands: he stares at where it was for 1.2–2.4 s while
    /// lingering.
    /// </summary>
    private void Broke()
    {
        shockUntil = Time.time + Random.Range(1.2f, 2.4f);
        SetLookPoint(lastCarryPoint);
        CvPlugin.Debug("[Ctrl+V] it broke in his hands");
        UpdateState(State.Linger);
    }

    /// <summary>
    /// Holds him still while shocked. In the last 0.6 s, if he is still staring at a point, a 50%
    /// roll each frame makes him look at the nearest visible witness within 12 m.
    /// </summary>
    private bool Shocked()
    {
        if (Time.time >= shockUntil)
        {
            return false;
        }
        enemy.NavMeshAgent.Stop(0.2f);
        if (shockUntil - Time.time < 0.6f && lookKind == 3)
        {
            PlayerAvatar witness = SemiFunc.PlayerGetList()
                .Where(p => Valid(p) && p != copied && Vector3.Distance(p.transform.position, Pos) < 12f && Sees(p))
                .OrderBy(p => Vector3.Distance(p.transform.position, Pos))
                .FirstOrDefault();
            if (witness != null && Random.value < 0.5f)
            {
                SetLook(1, witness.photonView.ViewID);
            }
        }
        return true;
    }

    /// <summary>
    /// Handles a loose carried item and returns true while doing so. A player grabbing it ends the
    /// carry. Otherwise he waits out the fumble pause, walks back within Reach and grabs it again.
    /// </summary>
    private bool PickBackUp(PhysGrabObject o)
    {
        if (!hands.loose)
        {
            return false;
        }
        if (o.playerGrabbing.Count > 0)
        {
            hands.Drop(Vector3.zero);
            Forget(o, 90f);
            UpdateState(State.Linger);
            return true;
        }
        if (fumblePause > 0f)
        {
            fumblePause -= Time.deltaTime;
            enemy.NavMeshAgent.Stop(0.2f);
            FaceTo(o.centerPoint, 6f);
            return true;
        }
        if (Vector3.Distance(o.centerPoint, Pos) > Reach)
        {
            if (Reachable(o.centerPoint, out Vector3 nav))
            {
                Walk(nav, 2.08f, 25f);
            }
            return true;
        }
        hands.Regrab();
        return true;
    }

    /// <summary>
    /// Grenade use in two phases. Before cooking, he approaches to 13 m with sight, backs off under
    /// 5 m, and once facing within 20° with the cooldown over he switches it on. It then cooks for
    /// 0.4–1.1 s while he faces the prey.
    /// </summary>
    private void GrenadeAttack(ItemGrenade g, float dist, bool sees)
    {
        if (cookUntil < 0f)
        {
            if (!sees || dist > 13f)
            {
                Walk(prey.transform.position, dist > 10f ? SprintSpeed : WalkSpeed, 25f);
                return;
            }
            if (dist < 5f)
            {
                Walk(Pos + Flat(Pos - prey.transform.position).normalized * 3f, WalkSpeed, 25f);
                FaceTo(prey.transform.position, 8f);
                return;
            }
            enemy.NavMeshAgent.Stop(0.2f);
            FaceTo(prey.transform.position, 10f);
            if (attackCooldown > 0f || Vector3.Angle(Fwd, Flat(prey.transform.position - Pos)) > 20f)
            {
                return;
            }
            ItemToggle toggle = g.GetComponent<ItemToggle>();
            if (toggle != null && !toggle.toggleState)
            {
                toggle.ToggleItem(true, -1);
            }
            cookUntil = Time.time + Random.Range(0.4f, 1.1f);
            CvPlugin.Debug("[Ctrl+V] grenade: pin out");
            return;
        }
        enemy.NavMeshAgent.Stop(0.2f);
        if (Valid(prey))
        {
            FaceTo(prey.transform.position, 10f);
        }
        if (Time.time < cookUntil)
        {
            return;
        }
        cookUntil = -1f;
        PhysGrabObject held = hands.held;
        // Target: the prey's position led by 0.6 s of flat velocity plus up to 1.3 m of scatter,
        // or 8 m ahead without prey. The flight time is dist / 9 clamped to 0.6–1.2 s, so at 9 m
        // it flies for 1 s.
        Vector3 target = Valid(prey) ? prey.transform.position : Pos + Fwd * 8f;
        if (Valid(prey) && prey.rb != null)
        {
            target += Flat(prey.rb.linearVelocity) * 0.6f;
        }
        target += Flat(Random.insideUnitSphere) * 1.3f;
        hands.Throw(Lob(held.centerPoint, target, Mathf.Clamp(dist / 9f, 0.6f, 1.2f)), false);
        Forget(held, 90f);
        // His own grenade is already run from; DangerTick must not take it back.
        handledGrenades.Add(g);
        CvPlugin.Debug("[Ctrl+V] grenade: thrown");
        RunFrom(target);
    }

    /// <summary>
    /// Launch velocity that reaches `to` after `time` seconds under gravity: (Δ − ½·g·t²) / t.
    /// Example: 9 m level in 1 s gives (9, 4.905, 0).
    /// </summary>
    private static Vector3 Lob(Vector3 from, Vector3 to, float time)
    {
        return (to - from - 0.5f * Physics.gravity * time * time) / time;
    }

    /// <summary>
    /// Mine use. He picks a spot once, 35–60% of the way along the navmesh path to the prey, or his
    /// own spot without a path. He walks there for up to 25 s, crouches 0.9 s, switches the mine
    /// on, drops it and flees from it.
    /// </summary>
    private void MineAttack(ItemMine m, float dist)
    {
        if (!mineSpotSet)
        {
            mineSpotSet = true;
            mineSpot = Pos;
            NavMeshPath path = new NavMeshPath();
            if (Valid(prey) && NavMesh.CalculatePath(Feet, prey.transform.position, -1, path) && path.corners.Length > 1)
            {
                float total = 0f;
                for (int i = 1; i < path.corners.Length; i++)
                {
                    total += Vector3.Distance(path.corners[i - 1], path.corners[i]);
                }
                float along = total * Random.Range(0.35f, 0.6f);
                float walked = 0f;
                for (int i = 1; i < path.corners.Length; i++)
                {
                    float segment = Vector3.Distance(path.corners[i - 1], path.corners[i]);
                    if (walked + segment >= along)
                    {
                        // Interpolates inside the path segment that contains the chosen length.
                        // Example: 5 m in, with a 4 m first segment and a 4 m second one, lands a
                        // quarter of the way along the second.
                        mineSpot = Vector3.Lerp(path.corners[i - 1], path.corners[i], (along - walked) / Mathf.Max(segment, 0.01f));
                        break;
                    }
                    walked += segment;
                }
            }
            mineCrouch = 0f;
        }
        if (!Arrived(mineSpot, 1f) && stateClock < 25f)
        {
            Walk(mineSpot, WalkSpeed, 25f);
            return;
        }
        enemy.NavMeshAgent.Stop(0.2f);
        SetCrouch(true);
        mineCrouch += Time.deltaTime;
        if (mineCrouch < 0.9f)
        {
            return;
        }
        PhysGrabObject held = hands.held;
        ItemToggle toggle = m.GetComponent<ItemToggle>();
        if (toggle != null && !toggle.toggleState)
        {
            toggle.ToggleItem(true, -1);
        }
        hands.Drop(Vector3.zero);
        Forget(held, 90f);
        mineSpotSet = false;
        SetCrouch(false);
        CvPlugin.Debug("[Ctrl+V] mine: set");
        RunFrom(mineSpot);
    }

    /// <summary>
    /// Flees from a point. During an ongoing flight it restarts with a new destination, since
    /// UpdateState skips the same state.
    /// </summary>
    private void RunFrom(Vector3 from)
    {
        fleeFrom = from;
        spooked = true;
        prey = null;
        if (currentState == State.Flee)
        {
            stateImpulse = true;
            return;
        }
        UpdateState(State.Flee);
    }

    /// <summary>
    /// Every 0.2 s it reacts to the first live grenade within 7 m that is not in his hands and not
    /// yet handled. Each grenade gets one reaction; the handled set is emptied past 32.
    /// </summary>
    private void DangerTick(float dt)
    {
        dangerTimer -= dt;
        if (dangerTimer > 0f || !Present || currentState == State.Spawn)
        {
            return;
        }
        dangerTimer = 0.2f;
        foreach (ItemGrenade grenade in grenades)
        {
            if (grenade == null || !grenade.isActive || handledGrenades.Contains(grenade))
            {
                continue;
            }
            PhysGrabObject grab = grenade.GetComponent<PhysGrabObject>();
            if (grab == null || hands.held == grab)
            {
                continue;
            }
            float distance = Vector3.Distance(grab.centerPoint, Pos);
            if (distance > 7f)
            {
                continue;
            }
            handledGrenades.Add(grenade);
            if (handledGrenades.Count > 32)
            {
                handledGrenades.Clear();
            }
            float left = grenade.tickTime - grenade.grenadeTimer;
            // Within Reach + 0.4 m, with more than 1 s of fuse left, nobody holding it and no
            // player in his hands, 75% of the time he grabs it. He lobs it at its visible
            // activator, or 10 m out along the line from him through the grenade, then flees.
            if (distance <= Reach + 0.4f && left > 1f && grab.playerGrabbing.Count == 0 && hands.heldPlayer == null && Random.value < 0.75f)
            {
                hands.Drop(Vector3.zero);
                hands.Grab(grab);
                Vector3 target = grenade.activatorPlayerAvatar != null && Valid(grenade.activatorPlayerAvatar) && Sees(grenade.activatorPlayerAvatar)
                    ? grenade.activatorPlayerAvatar.transform.position
                    : Pos + Flat(grab.centerPoint - Pos).normalized * 10f;
                hands.Throw(Lob(grab.centerPoint, target, 0.9f), false);
                Forget(grab, 90f);
                CvPlugin.Debug("[Ctrl+V] threw a live grenade away");
                RunFrom(grab.centerPoint);
                return;
            }
            // Otherwise he lets go of a held player and any non-weapon and runs.
            if (hands.heldPlayer != null)
            {
                hands.ReleasePlayer(CvPlugin.ReleaseStun.Value);
            }
            if (hands.held != null && !Armed)
            {
                hands.Drop(Vector3.zero);
            }
            CvPlugin.Debug("[Ctrl+V] grenade! running");
            RunFrom(grab.centerPoint);
            return;
        }
    }

    /// <summary>
    /// Flat direction to the next path corner, or his facing when there is no path or the corner is
    /// within 0.2 m.
    /// </summary>
    private Vector3 MoveDir
    {
        get
        {
            NavMeshAgent agent = enemy.NavMeshAgent != null ? enemy.NavMeshAgent.Agent : null;
            Vector3 steer = agent != null && agent.hasPath ? Flat(agent.steeringTarget - Pos) : Vector3.zero;
            return steer.sqrMagnitude > 0.04f ? steer.normalized : Fwd;
        }
    }

    /// <summary>
    /// Hurried states, or any speed of 3.2 m/s or more; only these may tumble-launch over
    /// obstacles.
    /// </summary>
    private bool Urgent => currentState == State.Flee || currentState == State.Attack || currentState == State.GetWeapon || currentState == State.GrabPlayer
        || enemy.NavMeshAgent != null && enemy.NavMeshAgent.AgentVelocity.magnitude >= 3.2f;

    /// <summary>
    /// Every 0.15 s while walking on the ground, it sphere-casts 1.3 m ahead at knee height for
    /// grab objects. His own load, goal, tumbling players and enemies are ignored, and anything
    /// under 0.35 m tall is stepped over. The first matching option wins: hop it, tumble-launch
    /// over it, shove it aside, or walk round. Each decision starts a 1.2 s cooldown.
    /// </summary>
    private void ObstacleTick(float dt)
    {
        obstacleCooldown -= dt;
        obstacleTimer -= dt;
        if (obstacleTimer > 0f || obstacleCooldown > 0f)
        {
            return;
        }
        obstacleTimer = 0.15f;
        if (walkFrame < Time.frameCount - 1 || !Grounded || Time.time < detourUntil || hands.Lifting)
        {
            return;
        }
        Vector3 dir = MoveDir;
        if (!Physics.SphereCast(Feet + Vector3.up * 0.55f, 0.3f, dir, out RaycastHit hit, 1.3f, ObstacleMask, QueryTriggerInteraction.Ignore))
        {
            return;
        }
        PhysGrabObject obstacle = hit.collider.GetComponentInParent<PhysGrabObject>();
        if (obstacle == null || obstacle == hands.held || obstacle == goal || obstacle.GetComponent<PlayerTumble>() != null || obstacle.GetComponent<EnemyRigidbody>() != null)
        {
            return;
        }
        Bounds bounds = CvLift.BoundsOf(obstacle);
        float height = bounds.max.y - Feet.y;
        if (height < 0.35f)
        {
            return;
        }
        // Rough depth of the obstacle along the walking direction; walking along x uses the
        // bounds' x size.
        float depth = Mathf.Abs(dir.x) * bounds.size.x + Mathf.Abs(dir.z) * bounds.size.z;
        // A landing needs navmesh within 1 m of a point 0.9 m past the far side, at most 0.8 m
        // above or below his feet. Headroom means a 1.3 m capsule above the top is clear.
        bool landing = NavMesh.SamplePosition(Feet + dir * (hit.distance + depth + 0.9f), out NavMeshHit land, 1f, -1) && Mathf.Abs(land.position.y - Feet.y) < 0.8f;
        Vector3 top = new Vector3(bounds.center.x, bounds.max.y + 0.25f, bounds.center.z);
        bool headroom = !Physics.CheckCapsule(top, top + Vector3.up * 1.3f, 0.3f, SolidMask, QueryTriggerInteraction.Ignore);
        bool emptyHanded = !hands.Holding;
        bool grabbed = obstacle.playerGrabbing.Count > 0;
        obstacleCooldown = 1.2f;
        if (landing && headroom && height <= 1f)
        {
            // Obstacles up to 1 m are hopped 75% of the time when empty-handed or carrying lightly
            // (heaviness under 0.4); a miss falls through to the other options.
            if (emptyHanded || hands.Heaviness < 0.4f)
            {
                if (Random.value < 0.75f)
                {
                    LeapOver(height, Vector3.Distance(Flat(Feet), Flat(land.position)), dir, false);
                    CvPlugin.Debug("[Ctrl+V] jumping over " + obstacle.name);
                    return;
                }
            }
        }
        if (landing && headroom && height <= 1.7f && emptyHanded && Urgent && tumbleCooldown <= 0f)
        {
            LeapOver(height, Vector3.Distance(Flat(Feet), Flat(land.position)), dir, true);
            CvPlugin.Debug("[Ctrl+V] tumble-launching over " + obstacle.name);
            return;
        }
        // Unheld, light (under 6 kg) and non-kinematic objects get an impulse of mass × 3.5, a 3.5
        // m/s push forward and toward the side where their centre already lies.
        if (!grabbed && obstacle.rb != null && !obstacle.rb.isKinematic && obstacle.rb.mass < 6f)
        {
            Vector3 side = Vector3.Cross(Vector3.up, dir) * (Vector3.Dot(Vector3.Cross(Vector3.up, dir), bounds.center - Pos) >= 0f ? 1f : -1f);
            obstacle.rb.AddForce((dir * 0.6f + side * 0.8f).normalized * obstacle.rb.mass * 3.5f, ForceMode.Impulse);
            obstacle.EnemyInteractTimeSet();
            CvPlugin.Debug("[Ctrl+V] shoving " + obstacle.name + " aside");
            return;
        }
        Detour(obstacle, bounds, dir);
    }

    /// <summary>
    /// Jump that clears a height: up = sqrt(2·9.81·(top + margin)), flight = 2·up / 9.81, and the
    /// flat speed covers dist in that time within 2.5 to 6.5 (8 for tumbles). Example: top 0.6 m
    /// with a 0.35 m margin gives up 4.32 m/s and flight 0.88 s, so 3 m needs 3.41 m/s. It clears
    /// jumpCooldown first so the leap is not refused. A tumble-launch also starts a lunge-style
    /// tumble.
    /// </summary>
    private void LeapOver(float top, float dist, Vector3 dir, bool tumble)
    {
        float rise = top + (tumble ? 0.5f : 0.35f);
        float up = Mathf.Sqrt(19.62f * rise);
        float flight = 2f * up / 9.81f;
        float speed = Mathf.Clamp(dist / flight, 2.5f, tumble ? 8f : 6.5f);
        jumpCooldown = 0f;
        Jump(dir * speed, up, flight + 0.1f);
        if (!tumble)
        {
            return;
        }
        tumbleFrom = Feet;
        tumbleDir = dir;
        knocked = true;
        knockedDown = false;
        knockSpeed = speed;
        tumbleUntil = Time.time + CvBody.TumbleTime;
        tumbleCooldown = Random.Range(10f, 20f);
        transform.rotation = Quaternion.LookRotation(dir);
        Rpc("TumbleRPC", RpcTarget.All);
    }

    /// <summary>
    /// Looks for a navmesh point beside the obstacle, offset from its centre by its larger
    /// half-size plus 0.7 m, with a clear standing capsule. It tries the two sides in random order.
    /// Walk then heads there for up to 2.5 s.
    /// </summary>
    private void Detour(PhysGrabObject o, Bounds b, Vector3 dir)
    {
        Vector3 side = Vector3.Cross(Vector3.up, dir);
        float offset = Mathf.Max(b.extents.x, b.extents.z) + 0.7f;
        Vector3 point = Vector3.zero;
        bool found = false;
        foreach (float sign in Random.value < 0.5f ? new[] { 1f, -1f } : new[] { -1f, 1f })
        {
            if (NavMesh.SamplePosition(new Vector3(b.center.x, Feet.y, b.center.z) + side * sign * offset, out NavMeshHit hit, 0.8f, -1)
                && !Physics.CheckCapsule(hit.position + Vector3.up * 0.4f, hit.position + Vector3.up * 1.4f, 0.3f, SolidMask, QueryTriggerInteraction.Ignore))
            {
                point = hit.position;
                found = true;
                break;
            }
        }
        if (!found)
        {
            return;
        }
        detourPoint = point;
        detourUntil = Time.time + 2.5f;
        CvPlugin.Debug("[Ctrl+V] going round " + o.name);
    }

    /// <summary>
    /// Staff use in three steps: approach to 4–13 m with sight; look up and charge for 0.55–0.9 s;
    /// aim with lead and cast after 0.35–0.8 s. An empty staff is tossed and set aside.
    /// </summary>
    private void StaffAttack(Staff s, Vector3 aim, float dist, bool sees)
    {
        if (s.Empty)
        {
            PhysGrabObject spent = hands.held;
            hands.Throw(Fwd * 3f + Vector3.up * 2f, false);
            Forget(spent, 90f);
            staffStep = 0;
            hands.aiming = false;
            UpdateState(State.Wander);
            return;
        }
        FaceTo(prey.transform.position, 8f);
        if (staffStep == 0)
        {
            hands.aiming = false;
            if (!sees || dist > 13f)
            {
                Walk(prey.transform.position, dist > 9f ? SprintSpeed : WalkSpeed, 25f);
                return;
            }
            if (dist < 4f)
            {
                Walk(Pos + Flat(Pos - prey.transform.position).normalized * 3f, WalkSpeed, 25f);
                return;
            }
            enemy.NavMeshAgent.Stop(0.2f);
            if (attackCooldown > 0f)
            {
                return;
            }
            staffStep = 1;
            staffTimer = Random.Range(0.55f, 0.9f);
            SetLookPoint(Pos + Fwd * 0.8f + Vector3.up * 8f);
            CvPlugin.Debug("[Ctrl+V] staff: looking up to charge");
        }
        enemy.NavMeshAgent.Stop(0.2f);
        staffTimer -= Time.deltaTime;
        if (staffStep == 1)
        {
            hands.staffTip = s.Tip;
            hands.aiming = true;
            hands.aimAt = (s.Tip != null ? s.Tip.position : Pos) + Vector3.up * 5f;
            if (staffTimer > 0f)
            {
                return;
            }
            s.Charge();
            staffStep = 2;
            staffTimer = Random.Range(0.35f, 0.8f);
            return;
        }
        SetLook(1, prey.photonView.ViewID);
        // Leads the aim by the prey's flat velocity times dist / 9, clamped to 0.2–1.2 s; at 9 m
        // that is one second of movement.
        Vector3 lead = aim + (prey.rb != null ? Flat(prey.rb.linearVelocity) * Mathf.Clamp(dist / 9f, 0.2f, 1.2f) : Vector3.zero);
        hands.aimAt = lead;
        if (staffTimer > 0f)
        {
            return;
        }
        // Casts with up to 0.6 m of scatter, then waits 2–3.5 s before the next charge.
        s.Cast(lead + Random.insideUnitSphere * 0.6f);
        CvPlugin.Debug("[Ctrl+V] staff: cast");
        hands.aiming = false;
        staffStep = 0;
        attackCooldown = Random.Range(2f, 3.5f);
        backOffUntil = Time.time + Random.Range(0.5f, 1f);
    }

    /// <summary>
    /// How he answers a monster type; CounterFor picks it and StateHide carries it out.
    /// </summary>
    internal enum Counter
    {
        Ignore,
        StepAside,
        KeepAway,
        LookAway,
        Freeze,
        Hide,
    }

    /// <summary>
    /// How a held item gets knocked: slammed on the floor, against a wall, thrown into a pit, or
    /// dropped while walking.
    /// </summary>
    public enum SmashKind
    {
        Floor,
        Wall,
        Pit,
        Fumble,
    }

    /// <summary>
    /// States of the machine. They travel as ints in UpdateStateRPC and SyncRPC, so their order
    /// must match on host and clients.
    /// </summary>
    public enum State
    {
        Spawn,
        Wander,
        GetWeapon,
        Attack,
        GetItem,
        Carry,
        Smash,
        GetOrb,
        GrabPlayer,
        HoldPlayer,
        Flee,
        Despawn,
        Linger,
        Hide,
        Off,
    }
}
