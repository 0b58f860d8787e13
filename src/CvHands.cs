/*
 * Gives a CvAI copy physical hands that hold either a physics object or a tumbling player, and
 * only on the master client or in singleplayer. Callers set holdPoint, and each physics step moves
 * smoothHold toward it, either by smoothing or along a lift path. HoldObject or HoldPlayer then
 * pushes the held body toward smoothHold with capped force. Strike, Slam and Throw change how the
 * next steps drive the object. Every change of hold is reported through ai.SendHold, with a view
 * ID or -1. Grab and GrabPlayer begin by calling Drop, which clears the lift path, so SetLift must
 * be called after Grab.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CtrlV
{
    /// <summary>
    /// While GrabDisguise reports the enemy as disguised, EnemyRigidbody.PhysGrabOverCharge is
    /// skipped; once the enemy is stunned, the original runs again.
    /// </summary>
    [HarmonyPatch(typeof(EnemyRigidbody), "PhysGrabOverCharge")]
    internal static class OverchargePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(EnemyRigidbody __instance)
        {
            return !GrabDisguise.Disguised(__instance.enemy);
        }
    }

    public class CvHands : MonoBehaviour
    {
        public CvAI ai;
        public CvBody body;
        /// <summary>
        /// Can stay set after Throw with keep, marked loose, so that Regrab can take it up again.
        /// </summary>
        internal PhysGrabObject held;
        internal PlayerAvatar heldPlayer;
        /// <summary>
        /// The target set by callers; the hold code steers toward smoothHold, which trails this
        /// point.
        /// </summary>
        internal Vector3 holdPoint;
        internal bool aiming;
        internal Vector3 aimAt;
        /// <summary>
        /// While true, HoldObject stops renewing the indestructible override. It is set by Slam or
        /// Strike with breakIt, and cleared by Grab, Regrab and Drop.
        /// </summary>
        internal bool fragile;
        /// <summary>
        /// A loose object is still referenced but no force is applied to it.
        /// </summary>
        internal bool loose;
        /// <summary>
        /// The grab point in the held object's local space. It is taken from centerPoint at grab
        /// time and is zero for a held player.
        /// </summary>
        private Vector3 localGrab;
        private Vector3 smoothHold;
        /// <summary>
        /// When false, the next FixedUpdate snaps smoothHold to holdPoint instead of smoothing from
        /// a stale position.
        /// </summary>
        private bool smoothSet;
        /// <summary>
        /// Counts the seconds the hold has stayed too far away; HoldObject and HoldPlayer drop when
        /// it passes their limit.
        /// </summary>
        private float lostTimer;
        private float tugTimer;
        private float slamUntil;
        private float slamStart;
        private float slamSpeed;
        private Vector3 slamVelocity;
        private Vector3 slamSpin;
        internal Transform staffTip;
        /// <summary>
        /// The distance between the held point and smoothHold in the last hold step.
        /// </summary>
        internal float Lag { get; private set; }
        /// <summary>
        /// The speed of the grab point relative to the holder enemy's rigidbody.
        /// </summary>
        internal float Swing { get; private set; }
        internal bool Slamming
        {
            get { return Time.time < slamUntil; }
        }
        /// <summary>
        /// Set to the slam speed when a slam stalls against something, and reset to 0 by each
        /// Strike.
        /// </summary>
        internal float ImpactSpeed { get; private set; }
        internal bool Holding
        {
            get { return held || heldPlayer; }
        }
        internal ItemGun Gun
        {
            get { return held ? held.GetComponent<ItemGun>() : null; }
        }
        internal ItemMelee Melee
        {
            get { return held ? held.GetComponent<ItemMelee>() : null; }
        }
        private readonly List<Vector3> lift = new List<Vector3>();
        internal bool Lifting
        {
            // False when the path is empty or every waypoint has been passed.
            get { return held && !loose && liftAt < lift.Count; }
        }
        internal void SetLift(List<Vector3> path)
        {
            // The path is copied, so the caller's list can be changed afterwards.
            lift.Clear();
            if (path != null)
            {
                lift.AddRange(path);
            }
            liftAt = 0;
            liftWiggles = 0;
            liftClock = 0f;
            // MaxValue makes the first measured distance count as progress.
            liftBest = float.MaxValue;
        }
        private int liftAt;
        private int liftWiggles;
        private float liftClock;
        private float liftBest;
        // The game's strength upgrade level for the copied player.
        internal float Strength(PlayerAvatar p)
        {
            int lvl = 0;
            if (p && StatsManager.instance && !string.IsNullOrEmpty(p.steamID))
            {
                StatsManager.instance.playerUpgradeStrength.TryGetValue(p.steamID, out lvl);
            }
            // An upgrade level of 2 gives 1 + 0.2 × 2 = 1.4; a missing player or ID leaves the
            // level at 0, so the result is 1.
            return 1f + 0.2f * lvl;
        }
        /// <summary>
        /// A cached multiplier, refreshed by CanLift and Grab from the copied player.
        /// </summary>
        private float strength = 1f;
        private float MaxForce
        {
            // At strength 1.4 the force limit is 32 × 1.4 = 44.8.
            get { return 32f * strength; }
        }
        internal float Capacity
        {
            // The heaviest mass the hands can hold up: the force limit divided by gravity times
            // the margin, with the margin floored at 0.5. At strength 1 and a margin of 1 this is
            // 32 / 9.81 ≈ 3.26 kg.
            get { return MaxForce / (9.81f * Mathf.Max(0.5f, CvPlugin.LiftMargin.Value)); }
        }
        internal bool CanLift(PhysGrabObject o)
        {
            strength = Strength(ai.copied);
            return o && o.rb && o.rb.mass <= Capacity;
        }
        internal float Heaviness
        {
            // Mass as a fraction of capacity, clamped to 0..1; it is 0 when nothing is held or the
            // object has no rigidbody.
            get { return held && held.rb ? Mathf.Clamp01(held.rb.mass / Mathf.Max(0.1f, Capacity)) : 0f; }
        }
        internal void Grab(PhysGrabObject o)
        {
            if (!o)
            {
                return;
            }
            // Releases any earlier hold and clears the lift path, aiming, staff tip and slam.
            Drop(Vector3.zero);
            strength = Strength(ai.copied);
            held = o;
            loose = false;
            fragile = false;
            localGrab = o.transform.InverseTransformPoint(o.centerPoint);
            lostTimer = tugTimer = 0f;
            holdPoint = o.centerPoint;
            smoothSet = false;
            // An object without a PhotonView is still held locally but is reported as -1.
            ai.SendHold(o.photonView ? o.photonView.ViewID : -1, localGrab);
        }
        internal void GrabPlayer(PlayerAvatar p)
        {
            // A player can only be held through their tumble physics object.
            if (!p || !p.tumble)
            {
                return;
            }
            Drop(Vector3.zero);
            heldPlayer = p;
            lostTimer = 0f;
            PhysGrabObject pgo = p.tumble.physGrabObject;
            localGrab = Vector3.zero;
            holdPoint = p.tumble.transform.position;
            smoothSet = false;
            ai.SendHold(pgo && pgo.photonView ? pgo.photonView.ViewID : -1, localGrab);
        }
        internal void Slam(Vector3 velocity, float time)
        {
            Strike(velocity, Vector3.zero, time, true);
        }
        internal void Strike(Vector3 velocity, Vector3 spin, float time, bool breakIt = false)
        {
            if (!held)
            {
                return;
            }
            // breakIt only ever sets fragile; a later Strike without it does not clear the flag.
            if (breakIt)
            {
                fragile = true;
            }
            slamSpin = spin;
            slamVelocity = velocity;
            // The speed is kept so HoldObject can detect the stall when the object hits something.
            slamSpeed = velocity.magnitude;
            slamStart = Time.time;
            slamUntil = Time.time + time;
            ImpactSpeed = 0f;
        }
        internal void Throw(Vector3 velocity, bool keep)
        {
            if (!held)
            {
                return;
            }
            PhysGrabObject o = held;
            // The indestructible override that HoldObject keeps renewing is ended only for a
            // non-fragile hold.
            if (!fragile)
            {
                o.ResetIndestructible();
            }
            // Kinematic bodies and zero velocity keep their motion; a thrown body gets a random
            // spin of 4 rad/s.
            if (o.rb && !o.rb.isKinematic && velocity != Vector3.zero)
            {
                o.rb.linearVelocity = velocity;
                o.rb.angularVelocity = Random.onUnitSphere * 4f;
            }
            slamUntil = 0f;
            ai.SendHold(-1);
            // With keep, the object is released physically but stays referenced as loose until
            // Regrab or Drop.
            if (keep)
            {
                loose = true;
            }
            else
            {
                held = null;
            }
        }
        internal void Drop(Vector3 velocity)
        {
            if (held)
            {
                // A loose object was already thrown, so only its references are cleared here.
                if (!loose)
                {
                    Throw(velocity, false);
                }
                held = null;
                loose = false;
            }
            if (heldPlayer)
            {
                heldPlayer = null;
                ai.SendHold(-1);
            }
            // These resets run even when nothing was held.
            aiming = false;
            staffTip = null;
            lift.Clear();
            fragile = false;
            slamUntil = 0f;
        }
        internal void Regrab()
        {
            if (!held || !loose)
            {
                return;
            }
            loose = false;
            fragile = false;
            // The grab point is measured again, because the object moved while it was loose.
            localGrab = held.transform.InverseTransformPoint(held.centerPoint);
            lostTimer = 0f;
            smoothSet = false;
            ai.SendHold(held.photonView ? held.photonView.ViewID : -1, localGrab);
        }
        internal Vector3 HeldPoint
        {
            get
            {
                if (held)
                {
                    return held.transform.TransformPoint(localGrab);
                }
                return heldPlayer ? heldPlayer.tumble.transform.position : Vector3.zero;
            }
        }
        private void FixedUpdate()
        {
            // Clients where SemiFunc reports neither master nor singleplayer drive nothing here.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            // Destroyed or deactivated objects are forgotten without a Throw.
            if (held && (held.dead || !held.gameObject.activeInHierarchy))
            {
                held = null;
                loose = false;
                ai.SendHold(-1);
            }
            // An object that turns kinematic or is equipped counts as taken away, so the AI is
            // told before the drop.
            if (held && !loose && (!held.rb || held.rb.isKinematic || Equipped(held)))
            {
                ai.OnTugLost(held);
                Drop(Vector3.zero);
            }
            if (heldPlayer && (heldPlayer.isDisabled || heldPlayer.deadSet || !heldPlayer.tumble))
            {
                heldPlayer = null;
                ai.SendHold(-1);
            }
            // The first step after a new hold starts smoothing from holdPoint itself.
            if (!smoothSet)
            {
                smoothHold = holdPoint;
                smoothSet = true;
            }
            if (Lifting)
            {
                LiftStep();
            }
            else
            {
                // At a 0.02 s physics step the blend is 0.18 of the gap per step; during a slam
                // the factor of 1 snaps straight to holdPoint.
                smoothHold = Vector3.Lerp(smoothHold, holdPoint, Slamming ? 1f : 9f * Time.fixedDeltaTime);
            }
            if (held && !loose)
            {
                HoldObject();
            }
            if (heldPlayer)
            {
                HoldPlayer();
            }
        }
        // Follows the lift path at a fixed pace; a point that stops getting closer gets up to two wiggle points inserted before it is skipped.
        private void LiftStep()
        {
            // The target moves at 2.2 m/s, which is 0.044 m per 0.02 s step.
            float dt = Time.fixedDeltaTime;
            Vector3 target = lift[liftAt];
            smoothHold = Vector3.MoveTowards(smoothHold, target, 2.2f * dt);
            float left = Vector3.Distance(held.centerPoint, target);
            liftClock += dt;
            // Only gains of more than 3 cm count as progress. Capping the clock at 0.3 s gives a
            // stalled point at least 0.8 s more before the 1.1 s check.
            if (left < liftBest - 0.03f)
            {
                liftBest = left;
                liftClock = Mathf.Min(liftClock, 0.3f);
            }
            // Within 18 cm the waypoint counts as reached.
            if (left < 0.18f)
            {
                liftAt++;
                liftClock = 0f;
                liftBest = float.MaxValue;
                return;
            }
            if (liftClock < 1.1f)
            {
                return;
            }
            liftClock = 0f;
            liftBest = float.MaxValue;
            // liftWiggles is reset only by SetLift, so the two inserted points are shared by the
            // whole path; after that, a stalled point is skipped.
            if (liftWiggles++ < 2)
            {
                // The inserted point sits 25 cm above the object and up to 25 cm to either side of
                // the line to the target. It goes in at liftAt, so it becomes the current target.
                Vector3 side = Vector3.Cross(Vector3.up, target - held.centerPoint).normalized;
                lift.Insert(liftAt, held.centerPoint + Vector3.up * 0.25f + side * Random.Range(-0.25f, 0.25f));
                return;
            }
            liftAt++;
        }
        private static bool Equipped(PhysGrabObject o)
        {
            ItemEquippable eq = o.GetComponent<ItemEquippable>();
            return eq && (eq.isEquipped || eq.IsEquipped());
        }
        private Vector3 HolderVelocity
        {
            get
            {
                // Zero when the enemy has no rigidbody; it is subtracted so that Swing is measured
                // relative to the holder.
                EnemyRigidbody er = ai.enemy ? ai.enemy.Rigidbody : null;
                if (!er || !er.rb)
                {
                    return Vector3.zero;
                }
                return er.rb.linearVelocity;
            }
        }
        private void HoldObject()
        {
            PhysGrabObject o = held;
            if (!o.rb || o.rb.isKinematic)
            {
                return;
            }
            Rigidbody rb = o.rb;
            o.EnemyInteractTimeSet();
            if (!fragile)
            {
                // These overrides last 0.1 s and are renewed every step, so they lapse soon after
                // holding stops.
                o.OverrideIndestructible(0.1f);
                o.OverrideBreakEffects(0.1f);
            }
            if (o.playerGrabbing.Count > 0)
            {
                // Players must keep grabbing for more than 0.8 s in a row before the AI gives the
                // object up.
                tugTimer += Time.fixedDeltaTime;
                if (tugTimer > 0.8f)
                {
                    ai.OnTugLost(o);
                    Drop(Vector3.zero);
                    return;
                }
            }
            else
            {
                tugTimer = 0f;
            }
            Vector3 point = o.transform.TransformPoint(localGrab);
            Lag = Vector3.Distance(point, smoothHold);
            Vector3 swing = rb.GetPointVelocity(point) - HolderVelocity;
            Swing = swing.magnitude;
            // A grab point more than 4.5 m from the body's GrabOrigin for over 0.75 s makes the
            // hands drop it.
            lostTimer = Vector3.Distance(point, body.GrabOrigin) > 4.5f ? lostTimer + Time.fixedDeltaTime : 0f;
            if (lostTimer > 0.75f)
            {
                Drop(Vector3.zero);
                return;
            }
            if (Slamming)
            {
                float t = Time.time - slamStart;
                // After 60 ms, a speed below 35% of the slam speed counts as an impact. A 10 m/s
                // slam slowed to 3 m/s records 10.
                if (t > 0.06f && rb.linearVelocity.magnitude < slamSpeed * 0.35f)
                {
                    ImpactSpeed = slamSpeed;
                    slamUntil = 0f;
                }
                else
                {
                    // Each step blends 60% toward the slam velocity; returning here skips the
                    // normal hold force.
                    rb.linearVelocity = Vector3.Lerp(rb.linearVelocity, slamVelocity, 0.6f);
                    if (slamSpin != Vector3.zero)
                    {
                        rb.angularVelocity = Vector3.Lerp(rb.angularVelocity, slamSpin, 0.6f);
                    }
                    return;
                }
            }
            ItemGun gun = aiming ? Gun : null;
            Transform tip = gun ? gun.gunMuzzle : aiming ? staffTip : null;
            bool gunOrMelee = gun || Melee;
            // A spring of 55 per metre with damping of 12 on the relative velocity. An object 0.1
            // m behind with no swing wants 5.5 m/s².
            Vector3 want = (smoothHold - point) * 55f - swing * 12f;
            // Subtracting gravity adds lift that cancels the object's weight when it uses gravity.
            Vector3 force = rb.mass * (want - (rb.useGravity ? Physics.gravity : Vector3.zero));
            // Guns and melee items get 1.6 times the limit, so at strength 1 the cap is 51.2
            // instead of 32.
            float cap = MaxForce * (gunOrMelee ? 1.6f : 1f);
            if (force.magnitude > cap)
            {
                force = force.normalized * cap;
            }
            // Guns and melee items are pushed at the centre of mass so the force adds no spin;
            // other objects are pulled by their grab point.
            if (gunOrMelee)
            {
                rb.AddForce(force);
            }
            else
            {
                rb.AddForceAtPosition(force, point);
            }
            // Turns the object so the muzzle or staff tip points at aimAt.
            if (tip)
            {
                Vector3 toTarget = aimAt - tip.position;
                Quaternion target = Quaternion.FromToRotation(tip.forward, toTarget.normalized) * o.transform.rotation;
                Vector3 torque = SemiFunc.PhysFollowRotation(o.transform, target, rb, 1.2f);
                rb.AddTorque(torque * (6f * Time.fixedDeltaTime), ForceMode.VelocityChange);
            }
            else
            {
                // Without aiming, spin is damped in proportion to mass.
                rb.AddTorque(-rb.angularVelocity * (rb.mass * 0.35f));
            }
        }
        private void HoldPlayer()
        {
            PlayerAvatar p = heldPlayer;
            PlayerTumble t = p.tumble;
            if (!t.isTumbling)
            {
                t.TumbleRequest(true, false);
            }
            // These overrides last at most 0.5 s and are renewed each step, so they end shortly
            // after the hold stops.
            t.OverrideTumbleHold(0.5f);
            p.FallDamageResetSet(0.1f);
            PhysGrabObject pgo = t.physGrabObject;
            pgo.OverrideMass(1f, 0.1f);
            pgo.OverrideAngularDrag(2f, 0.1f);
            pgo.OverrideDrag(1f, 0.1f);
            t.OverrideEnemyHurt(0.1f);
            // Players grabbing the held player halve both the pull and the turn.
            float weaken = pgo.playerGrabbing.Count > 0 ? 0.5f : 1f;
            Vector3 force = SemiFunc.PhysFollowPosition(t.transform.position, smoothHold, t.rb.linearVelocity, 10f * weaken);
            t.rb.AddForce(force * (10f * Time.fixedDeltaTime * weaken), ForceMode.VelocityChange);
            // Turns the player to face against the body's forward direction, flattened onto the
            // ground.
            Quaternion target = Quaternion.LookRotation(-Vector3.ProjectOnPlane(body.transform.forward, Vector3.up), Vector3.up);
            Vector3 torque = SemiFunc.PhysFollowRotation(t.transform, target, t.rb, 0.2f * weaken);
            t.rb.AddTorque(torque * (Time.fixedDeltaTime * weaken), ForceMode.VelocityChange);
            Lag = Vector3.Distance(t.transform.position, smoothHold);
            // More than 4 m of lag for over 1.5 s drops the player.
            lostTimer = Lag > 4f ? lostTimer + Time.fixedDeltaTime : 0f;
            if (lostTimer > 1.5f)
            {
                Drop(Vector3.zero);
            }
        }
        /// <summary>
        /// Lets the player go without Drop, so aiming and lift state are kept, and applies a stun
        /// when stun is above 0.
        /// </summary>
        internal void ReleasePlayer(float stun)
        {
            PlayerAvatar p = heldPlayer;
            if (!p)
            {
                return;
            }
            heldPlayer = null;
            ai.SendHold(-1);
            if (p.tumble && stun > 0f)
            {
                p.tumble.TumbleStunTime(stun);
            }
        }
    }
}
