/*
 * Draws a copied player body for an enemy: each frame it follows a target transform, puts its feet
 * on the ground below, smooths position and velocity, springs its yaw, and drives a Rig that does
 * the animating, lighting, beam and map poses. Wear changes which player is copied, either at once
 * or through a 0.45 s flicker in which the old rig lives on as fading and gets the same animation
 * and pose calls. Tumble and Knock start two separate curled-ball poses on their own timers, and
 * Knock also freezes Update for 0.1 s. The internal look, crouch, beam, map and health fields are
 * inputs that Update reads every frame.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

namespace CtrlV;

public class CvBody : MonoBehaviour
{
    /// <summary>
    /// The transform whose position and facing the body chases; while it is unset Update does
    /// nothing at all.
    /// </summary>
    public Transform followTarget;
    public Enemy enemy;
    public CvAI ai;
    /// <summary>
    /// Its shared material's overlay amount and color are mirrored onto the rig by HurtTick.
    /// </summary>
    public MeshRenderer flashProxy;
    public Transform visionPoint;
    public Transform killLook;
    /// <summary>
    /// The player currently copied; its jump, land, crouch, tumble and hurt sounds are the ones
    /// played.
    /// </summary>
    internal PlayerAvatar source;
    internal Rig rig;
    /// <summary>
    /// The old rig during a Wear transition; it keeps receiving Animate and Pose calls until
    /// SwitchTick destroys it.
    /// </summary>
    private Rig fading;
    /// <summary>
    /// Negative means no switch is running; otherwise it counts seconds since the switch last
    /// started.
    /// </summary>
    private float switchTimer = -1f;
    private int switchFlips;
    private float switchFlipTimer;
    /// <summary>
    /// Set by Wear and used up on the next SwitchTick that has no fading rig, which builds its rig.
    /// </summary>
    private PlayerAvatar pendingSource;
    /// <summary>
    /// Time the current tumble began, or negative when there is none; TumblePose clears it after
    /// TumbleTime.
    /// </summary>
    private float tumbleStart = -1f;
    internal bool crouching;
    internal PlayerAvatar lookAt;              // who head + arms are watching
    internal PhysGrabObject lookObject;        // a carried thing that takes the aim instead
    internal Vector3 lookSpot;                 // a place to watch instead of a player
    internal bool lookSpotOn;
    internal Vector3 lookPoint;                // where the head is aimed this frame
    internal bool hasLookPoint;
    internal PhysGrabObject held;
    internal Vector3 heldLocalPoint;           // the stuck point, local to it
    internal bool beamOn;
    internal bool mapOpen;                     // flicks its eyes down at the map screen
    /// <summary>
    /// Starts far in the past so JumpRising is false until the first Jump.
    /// </summary>
    private float jumpStart = -99f;            // for the rise-and-fall animation
    /// <summary>
    /// For 0.35 s after Jump, Update skips the ground snap so the body can rise with its target.
    /// </summary>
    internal bool JumpRising => Time.time - jumpStart < 0.35f;
    internal void Jump()
    {
        jumpStart = Time.time;
        if (source && source.jumpSound != null)
            source.jumpSound.Play(transform.position, 1f, 1f, 1f, 1f);
    }
    private float airTime;
    private bool lastCrouch;
    internal bool Airborne;
    /// <summary>
    /// True for a tumble's whole 1.7 s or any knock; TumbleMoving narrows that to a tumble's first
    /// 1.15 s or a knock that is still rolling.
    /// </summary>
    internal bool Tumbling => tumbleStart >= 0f || Knocked;
    internal bool TumbleMoving => (tumbleStart >= 0f && Time.time - tumbleStart < TumbleRoll) || KnockRolling;

    /// <summary>
    /// TumbleTime is the whole tumble, TumbleRoll the part spent spinning and TumbleAir the part
    /// spent in the air, all in seconds from Tumble.
    /// </summary>
    internal const float TumbleTime = 1.7f;
    internal const float TumbleRoll = 1.15f;
    internal const float TumbleAir = 0.55f;
    private bool tumbleLanded;

    private Vector3 visualPosition;
    private bool placed;
    private Vector3 lastPos;
    private Vector3 velocity;
    private CvNameTag nameTag;
    private AudioSource switchAudio;
    private static AudioClip switchClip;
    /// <summary>
    /// Knock length measured from knockStart, so a knock ends at knockStart + knockTime.
    /// </summary>
    private float knockTime;
    /// <summary>
    /// Update returns early until this time, freezing the body's movement and poses as a hit stop.
    /// </summary>
    private float hitStopUntil;

    private float knockStart = -1f;
    private float knockSpin;
    private Vector3 knockAxis;
    private Quaternion knockRoll = Quaternion.identity;
    private bool knockSounded;

    internal bool Knocked => knockStart >= 0f;

    /// <summary>
    /// Both branches make the knock end `time` seconds after this call. A fresh hit at T sets
    /// knockStart to T+0.1 and knockTime to time-0.1, so it ends at T+time. A repeat hit at S keeps
    /// knockStart and sets knockTime to S+time-knockStart, moving the end to S+time. The 0.1 s
    /// delay matches the hit stop, so the ball pose starts when Update resumes.
    /// </summary>
    internal void Knock(Vector3 dir, float time, bool fresh)
    {
        hitStopUntil = Time.time + 0.1f;

        // The push is taken into body space and flattened so the roll axis lies level and square
        // to it; a near-zero push falls back to the local right axis.
        var localPush = Quaternion.Inverse(transform.rotation) * dir;
        localPush.y = 0f;
        var axis = localPush.sqrMagnitude > 1e-4f ? Vector3.Cross(Vector3.up, localPush.normalized) : Vector3.right;
        if (fresh || !Knocked)
        {
            tumbleStart = -1f;
            knockStart = Time.time + 0.1f;
            knockRoll = Quaternion.identity;
            knockSounded = false;
            knockTime = time - 0.1f;
        }
        else
        {
            knockTime = Time.time + time - knockStart;
        }
        knockAxis = axis;
        // Spin is reset to 540 deg/s on every hit, fresh or not.
        knockSpin = 540f;
    }

    /// <summary>
    /// Height of the ball's centre; both ball poses pivot about this point rather than the feet.
    /// </summary>
    private const float BallRadius = 0.45f;

    /// <summary>
    /// Curls the rig into a ball that rolls by how far the body moved and spins about knockAxis;
    /// once the knock time is used up it clears knockStart and resets both rigs' poses.
    /// </summary>
    private void KnockPose(float dt)
    {
        if (!Knocked || rig == null)
            return;
        var t = Time.time - knockStart;
        // Still waiting out the 0.1 s delay set by Knock.
        if (t < 0f)
            return;
        if (t >= knockTime)
        {
            knockStart = -1f;
            rig.Pose(Vector3.zero, Quaternion.identity);
            if (fading != null)
                fading.Pose(Vector3.zero, Quaternion.identity);
            return;
        }

        if (!knockSounded)
        {
            knockSounded = true;
            var tumble = source ? source.tumble : null;
            if (tumble && tumble.impactSound != null)
                tumble.impactSound.Play(transform.position + Vector3.up * BallRadius, 1f, 1f, 1f, 1f);
        }

        // Rolls with the ground speed, plus a spin that winds down.
        var local = Quaternion.Inverse(transform.rotation) * velocity;
        local.y = 0f;
        // Arc length over radius gives the rolled angle: 2 m/s over 0.02 s is 0.04 m, /0.45 ≈
        // 0.089 rad ≈ 5.1 degrees.
        var rolled = local.magnitude * dt / BallRadius * Mathf.Rad2Deg;
        if (local.sqrMagnitude > 0.01f)
            knockRoll = Quaternion.AngleAxis(rolled, Vector3.Cross(Vector3.up, local.normalized)) * knockRoll;
        // At 900 deg/s² the starting 540 deg/s spin dies out after 0.6 s.
        knockSpin = Mathf.MoveTowards(knockSpin, 0f, 900f * dt);
        knockRoll = Quaternion.AngleAxis(knockSpin * dt, knockAxis) * knockRoll;

        // Uncurls over the last 0.3 seconds.
        var blend = Mathf.Clamp01((knockTime - t) / 0.3f);
        var rot = Quaternion.Slerp(Quaternion.identity, knockRoll, blend);
        var ball = Vector3.up * BallRadius;
        // This offset makes the rotation turn about the ball centre: the point BallRadius above
        // the feet maps back onto itself.
        var offset = ball - rot * ball;
        rig.Pose(offset, rot);
        if (fading != null)
            fading.Pose(offset, rot);
    }

    /// <summary>
    /// Stays true while the knock has begun and either horizontal speed exceeds 1 m/s or spin is
    /// above 60 deg/s.
    /// </summary>
    internal bool KnockRolling => Knocked && Time.time >= knockStart && (Flat(velocity).magnitude > 1f || knockSpin > 60f);
    private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

    // Flickers between the old body and the new one while the disguise changes.
    private void SwitchTick(float dt)
    {
        if (switchTimer < 0f)
            return;
        switchTimer += dt;

        // The first tick after Wear builds the new rig and demotes the current one to fading; a
        // failed build restores the old rig and ends the switch. Resetting lastHealth and
        // lastFlash makes HealthTick and HurtTick repaint the new rig's materials.
        if (pendingSource && fading == null)
        {
            fading = rig;
            rig = Rig.Build(pendingSource, transform);
            if (rig == null)
            {
                rig = fading;
                fading = null;
                switchTimer = -1f;
                return;
            }
            rig.CopyPoseFrom(fading);
            source = pendingSource;
            rig.Settle(this, velocity);
            lastHealth = -1;
            lastFlash = -1f;
            Tag(source);
            pendingSource = null;
        }

        // Without a fading rig there is nothing to flicker, so the switch is over.
        if (fading == null)
        {
            switchTimer = -1f;
            return;
        }

        rig.Twitch(UnityEngine.Random.Range(-4f, 4f));

        switchFlipTimer -= dt;
        if (switchFlipTimer <= 0f)
        {
            switchFlips++;
            switchFlipTimer = UnityEngine.Random.Range(0.035f, 0.07f);
            // Flips alternate every 35–70 ms: the first (count 1) shows the old rig and hides the
            // new one, the second shows the new one.
            bool incoming = switchFlips % 2 == 0;
            rig.SetVisible(incoming);
            fading.SetVisible(!incoming);
        }

        // The switch ends after 0.45 s, leaving only the new rig; a look asked for meanwhile
        // starts the next switch.
        if (switchTimer > 0.45f)
        {
            rig.SetVisible(true);
            fading.Destroy();
            fading = null;
            switchTimer = pendingSource ? 0f : -1f;
        }
    }

    // A short gated noise burst, built once and shared.
    private void PlaySwitchSound()
    {
        // 11025 samples at 44100 Hz make a quarter-second mono clip, held in a static so every
        // body shares it.
        if (!switchClip)
        {
            const int samples = 11025;
            var data = new float[samples];
            float noise = 0f;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)samples;
                // t runs from 0 to 1, so sin(t·70) goes through about 11 cycles; the burst is at
                // full volume where it exceeds 0.2 and at quarter volume elsewhere.
                float gate = Mathf.Sin(t * 70f) > 0.2f ? 1f : 0.25f;
                // Easing toward a fresh random value each sample smooths the noise, and (1 - t)
                // fades it out over the clip.
                noise = Mathf.Lerp(noise, UnityEngine.Random.Range(-1f, 1f), 0.35f);
                data[i] = noise * gate * (1f - t) * 0.5f;
            }
            switchClip = AudioClip.Create("ctrlv_switch", samples, 1, 44100, false);
            switchClip.SetData(data, 0);
        }
        if (!switchAudio)
        {
            // Each body gets its own 3D source on first use, fading linearly from 1 m to silence
            // at 9 m.
            switchAudio = gameObject.AddComponent<AudioSource>();
            switchAudio.spatialBlend = 1f;
            switchAudio.rolloffMode = AudioRolloffMode.Linear;
            switchAudio.minDistance = 1f;
            switchAudio.maxDistance = 9f;
            switchAudio.playOnAwake = false;
            if (AudioManager.instance)
                switchAudio.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        }
        switchAudio.pitch = UnityEngine.Random.Range(0.9f, 1.15f);
        switchAudio.PlayOneShot(switchClip, 0.35f);
    }

    /// <summary>
    /// With transition, and only when a rig exists and the body has been placed, p is queued for
    /// SwitchTick and the switch sound plays; otherwise Replace rebuilds at once. A missing player
    /// or missing visuals does nothing.
    /// </summary>
    internal void Wear(PlayerAvatar p, bool transition)
    {
        if (!p || !p.playerAvatarVisuals)
            return;
        if (transition && rig != null && placed)
        {
            pendingSource = p;
            switchTimer = 0f;
            switchFlips = 0;
            switchFlipTimer = 0f;
            PlaySwitchSound();
            return;
        }
        Replace(p);
    }

    private void Replace(PlayerAvatar p)
    {
        // If the rig cannot be built, the old rig and its source stay in place.
        var r = Rig.Build(p, transform);
        if (r == null)
            return;
        if (rig != null)
            rig.Destroy();
        rig = r;
        source = p;
        rig.Settle(this, velocity);
        lastHealth = -1;
        lastFlash = -1f;
        Tag(p);
        CvPlugin.Debug($"[Ctrl+V] now looks like {p.playerName}");
    }

    private void Tag(PlayerAvatar p)
    {
        if (nameTag)
            Destroy(nameTag.gameObject);
        nameTag = CvNameTag.Create(p, this);
    }

    private void OnDestroy()
    {
        if (rig != null)
            rig.Destroy();
        if (fading != null)
            fading.Destroy();
        if (nameTag)
            Destroy(nameTag.gameObject);
    }

    /// <summary>
    /// True only if a rig exists and its root is active in the hierarchy.
    /// </summary>
    internal bool Visible => rig != null && rig.root && rig.root.activeInHierarchy;
    internal void SetShown(bool shown)
    {
        if (rig != null)
            rig.root.SetActive(shown);
        if (nameTag)
            nameTag.gameObject.SetActive(shown);
    }

    private void OnDisable()
    {
        if (nameTag)
            nameTag.gameObject.SetActive(false);
    }

    private void OnEnable()
    {
        if (nameTag)
            nameTag.gameObject.SetActive(true);
        // Clearing placed makes the next Update snap to the target instead of sliding from where
        // it was disabled.
        placed = false;
    }

    private void Update()
    {
        if (!followTarget)
            return;
        var dt = Time.deltaTime;

        // A zero delta would divide by zero in the velocity step below; during hit stop the whole
        // update is skipped.
        if (dt <= 0f || Time.time < hitStopUntil)
            return;

        var pos = followTarget.position;
        // Casts 3 m down from 0.2 m above the target on the Default layer. When ground is no more
        // than 1.01 m below and no jump is rising, the feet go on the ground; otherwise the body
        // hangs PivotHeight below the target and counts as airborne.
        if (Physics.Raycast(pos + Vector3.up * 0.2f, Vector3.down, out var ground, 3f,
                LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)
            && pos.y - ground.point.y <= 1.01f
            && !JumpRising)
        {
            pos.y = ground.point.y;
            Airborne = false;
        }
        else
        {
            pos.y -= CvFactory.PivotHeight;
            Airborne = true;
        }

        // Landing: the stock sound, once per touchdown.
        if (Airborne)
            airTime += dt;
        else
        {
            // Only falls longer than 0.3 s play the land sound.
            if (airTime > 0.3f && source && source.landSound != null)
                source.landSound.Play(transform.position, 1f, 1f, 1f, 1f);
            airTime = 0f;
        }

        // Crouch/stand sounds.
        if (crouching != lastCrouch)
        {
            lastCrouch = crouching;
            // Going down plays the stand-to-crouch sound, coming up the reverse.
            var snd = source ? (crouching ? source.standToCrouchSound : source.crouchToStandSound) : null;
            if (snd != null)
                snd.Play(transform.position + Vector3.up * 0.5f, 1f, 1f, 1f, 1f);
        }

        // The first placement snaps, so the smoothing below starts from the target.
        if (!placed)
        {
            visualPosition = pos;
            lastPos = pos;
            placed = true;
        }
        // A rate of 25·dt closes about 42% of the gap per frame at 60 fps (dt ≈ 0.0167); velocity
        // is then smoothed from the visual motion, not from the target's.
        visualPosition = Vector3.Lerp(visualPosition, pos, 25f * dt);
        transform.position = visualPosition;
        velocity = Vector3.Lerp(velocity, (visualPosition - lastPos) / dt, 10f * dt);
        lastPos = visualPosition;

        var yaw = followTarget.rotation;
        var flat = Vector3.ProjectOnPlane(yaw * Vector3.forward, Vector3.up);
        // If the target faces almost straight up or down, its flattened forward is too short, so
        // its raw rotation is used.
        if (flat.sqrMagnitude > 0.01f)
            yaw = Quaternion.LookRotation(flat, Vector3.up);
        if (rig != null)
            transform.rotation = SemiFunc.SpringQuaternionGet(rig.bodySpring, yaw, dt);
        else
            transform.rotation = yaw;

        if (visionPoint)
            visionPoint.localPosition = new Vector3(0f, crouching ? 0.9425f : CvFactory.EyeHeight, 0.15f);
        if (killLook && rig != null && rig.headLookAt)
            killLook.position = rig.headLookAt.position;

        // SwitchTick runs before the rig check and can replace rig, so the calls below use the
        // current one.
        SwitchTick(dt);
        if (rig == null)
            return;
        LookPoint();
        rig.Animate(this, velocity, dt);
        if (fading != null)
            fading.Animate(this, velocity, dt);
        // The tumble and knock poses come after Animate and also go to the fading rig while a
        // switch runs.
        TumblePose();
        KnockPose(dt);
        HealthTick();
        HurtTick(dt);
        rig.FlashlightTick(this, dt);
        if (nameTag)
            nameTag.Follow(rig);
    }

    /// <summary>
    /// Flashlight, map and beam placement run here, after this frame's Update has moved and
    /// animated the rig.
    /// </summary>
    private void LateUpdate()
    {
        if (rig == null)
            return;
        rig.FlashlightFollow(this, Time.deltaTime);
        rig.MapFollow(this, Time.deltaTime);
        rig.Beam(this, Time.deltaTime);
    }

    // The ball pose, driven by the clone's own timer.
    private void TumblePose()
    {
        if (tumbleStart < 0f)
            return;
        // Height follows 3u(1-u) with u = t/TumbleAir, peaking at 0.75 m at 0.275 s and back at
        // zero at 0.55 s, where the impact sound plays once.
        var t = Time.time - tumbleStart;
        var ball = Vector3.up * BallRadius;
        if (t >= TumbleTime)
        {
            tumbleStart = -1f;
            rig.Pose(Vector3.zero, Quaternion.identity);
            if (fading != null)
                fading.Pose(Vector3.zero, Quaternion.identity);
            return;
        }

        // thrown up, then down
        float rise = t < TumbleAir ? 3f * (t / TumbleAir) * (1f - t / TumbleAir) : 0f;
        float spin;
        if (t < TumbleRoll)
        {
            var f = t / TumbleRoll;
            // At f = 0.5 the spin is 540 degrees; it ends at 720, which matches upright, so
            // dropping to 0 after TumbleRoll does not jump.
            spin = 720f * (1f - (1f - f) * (1f - f));     // curled, two full rolls, easing out
        }
        else
        {
            spin = 0f;
        }

        if (!tumbleLanded && t >= TumbleAir)
        {
            tumbleLanded = true;
            var tumble = source ? source.tumble : null;
            if (tumble && tumble.impactSound != null)
                tumble.impactSound.Play(transform.position + Vector3.up * 0.4f, 1f, 1f, 1f, 1f);
        }

        // The forward roll, about the ball's own lateral axis.
        var rot = Quaternion.Euler(spin, 0f, 0f);
        // Same pivot about the ball centre as the knock pose, lifted by rise.
        var offset = Vector3.up * rise + (ball - rot * ball);
        rig.Pose(offset, rot);
        if (fading != null)
            fading.Pose(offset, rot);
    }

    /// <summary>
    /// The rig's grabber when present, else a fixed offset above the feet.
    /// </summary>
    internal Vector3 GrabOrigin => rig != null && rig.grabber
        ? rig.grabber.position
        : transform.position + Vector3.up * 1.1f;    // chest height

    internal Vector3 HeadPosition => rig != null && rig.headLookAt
        ? rig.headLookAt.position
        : transform.position + Vector3.up * 1.45f;

    /// <summary>
    /// Picks one aim target in priority order: the stuck point on a held object while the beam is
    /// on, the map screen, a carried object, a fixed spot, then a live player. With none of these,
    /// hasLookPoint ends false.
    /// </summary>
    private void LookPoint()
    {
        hasLookPoint = true;
        if (beamOn && held)
        {
            lookPoint = held.transform.TransformPoint(heldLocalPoint);
            return;
        }
        if (mapOpen && rig != null)
        {
            lookPoint = rig.MapDisplayPoint;
            return;
        }
        if (lookObject)
        {
            lookPoint = lookObject.centerPoint;
            return;
        }
        if (lookSpotOn)
        {
            lookPoint = lookSpot;
            return;
        }
        if (lookAt && !lookAt.isDisabled)
        {
            // For the local player the main camera's position is used, so the head aims at the
            // viewpoint itself.
            var cam = lookAt.isLocal && CameraUtils.Instance ? CameraUtils.Instance.MainCamera : null;
            if (cam)
                lookPoint = cam.transform.position;
            else if (lookAt.PlayerVisionTarget && lookAt.PlayerVisionTarget.VisionTransform)
                lookPoint = lookAt.PlayerVisionTarget.VisionTransform.position;
            else
                lookPoint = lookAt.transform.position + Vector3.up * 1.4f;
        }
        else
        {
            hasLookPoint = false;
        }
    }

    internal void Tumble()
    {
        // Clearing tumbleLanded lets the landing impact sound play again for this tumble.
        tumbleStart = Time.time;
        tumbleLanded = false;
        var tumble = source ? source.tumble : null;
        if (tumble && tumble.tumbleLaunchSound != null)
            tumble.tumbleLaunchSound.Play(transform.position + Vector3.up * 0.5f, 1f, 1f, 1f, 1f);
    }

    // The player's hurt sound, plus a head twitch on the rig.
    internal void Hurt()
    {
        if (source && source.playerHealth && source.playerHealth.hurtOther != null)
            source.playerHealth.hurtOther.Play(transform.position + Vector3.up, 1f, 1f, 1f, 1f);
        rig?.Twitch(UnityEngine.Random.Range(-12f, 12f));
    }

    // Mirrors the hurt flash of the proxy's overlay material onto the rig.
    private float lastFlash = -1f;
    private void HurtTick(float dt)
    {
        var mat = flashProxy ? flashProxy.sharedMaterial : null;
        if (!mat || !mat.HasProperty("_ColorOverlayAmount"))
            return;
        var amount = mat.GetFloat("_ColorOverlayAmount");
        var color = mat.HasProperty("_ColorOverlay") ? mat.GetColor("_ColorOverlay") : Color.red;
        // Only changes are pushed; lastFlash starts at -1 and is reset on each rig swap, which
        // forces the first value through. Red is used when there is no overlay color property.
        if (Mathf.Approximately(amount, lastFlash))
            return;
        lastFlash = amount;
        rig.Flash(amount, color);
    }

    /// <summary>
    /// On a non-master client this value is shown in place of the enemy's own health once it is 0
    /// or more; -1 means none has been set.
    /// </summary>
    internal int syncedHealth = -1;
    private int lastHealth = -1;
    private void HealthTick()
    {
        var e = enemy ? enemy.Health : null;
        // Needs both an enemy health component and rig.healthMat before touching rig.healthMats.
        if (!e || rig.healthMat == null)
            return;
        int cur = Mathf.Max(0, SemiFunc.IsMasterClientOrSingleplayer() || syncedHealth < 0
            ? e.healthCurrent : syncedHealth);
        if (cur == lastHealth)
            return;
        lastHealth = cur;

        // 50 of 100 health gives pct 0.5 and offset 0.49; full health gives 0, which is replaced
        // by -0.5; a max health of 0 or less counts as empty.
        float pct = e.health > 0 ? cur / (float)e.health : 0f;
        float offset = Mathf.Lerp(0.98f, 0f, pct);
        if (offset <= 0f)
            offset = -0.5f;

        // The tint comes from the rig's gradient if it has one; emission takes the tint but keeps
        // the material's own alpha.
        var tint = rig.healthGradient != null ? rig.healthGradient.Evaluate(pct) : Color.white;
        foreach (var m in rig.healthMats)
            if (m)
            {
                if (m.HasProperty("_OffsetX"))
                    m.SetFloat("_OffsetX", offset);
                if (rig.healthGradient != null)
                {
                    if (m.HasProperty("_AlbedoColor"))
                        m.SetColor("_AlbedoColor", tint);
                    if (m.HasProperty("_EmissionColor"))
                    {
                        var emission = tint;
                        emission.a = m.GetColor("_EmissionColor").a;
                        m.SetColor("_EmissionColor", emission);
                    }
                }
            }
        CvPlugin.Debug($"[Ctrl+V] neck light: {cur}/{e.health}");
    }
}
