/*
 * Builds a new enemy prefab once by cloning the prefab of a game enemy found in the director's
 * difficulty lists. It strips that enemy's own behaviours, model and effects, and wires in the
 * CvAI, CvHands, CvBody, CvNeck and CvCartHit components. TryRegister finds the base, rarity and
 * donor setups by name and calls BuildTemplate, which uses CopyPublicFields and FitBody. It then
 * wraps the result in a new EnemySetup and EnemyContent and passes it to REPOLib's
 * Enemies.RegisterEnemy. Template and Setup stay static so other code can reach the built prefab
 * and setup afterwards, and any exception during the build is caught and logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Animations;
using UnityEngine.Events;

namespace CtrlV
{
    // Ctrl+V, registered as a tier 2 enemy. The prefab is a copy of the
    // game's own Hunter with its hunter-specific parts replaced.
    internal static class CvFactory
    {
        /// <summary>
        /// These names are matched by exact string equality against the director's setups, so a
        /// renamed game asset makes its lookup fail.
        /// </summary>
        private const string BaseSetupName = "Enemy - Hunter";
        private const string DonorSetupName = "Enemy - Valuable Thrower";
        private const string RaritySetupName = "Enemy - Bowtie";
        internal const string PrefabName = "Enemy - Ctrl+V";

        /// <summary>
        /// Set on the first enabled call, before the build starts, so a build that failed is not
        /// retried on later calls.
        /// </summary>
        private static bool attempted;

        // the built prefab and its setup, kept after registration
        internal static GameObject Template;
        /// <summary>
        /// Assigned only after RegisterEnemy returns, while Template is set earlier, so Template
        /// can be non-null with Setup still null if registration throws.
        /// </summary>
        internal static EnemySetup Setup;


        // eye height above the prefab origin
        internal const float EyeHeight = 1.45f;

        internal const float PivotHeight = 0.76f;

        // the standing rigidbody, cut down to the cart rather than left at man height
        private const float BodyHeight = 1.55f;
        /// <summary>
        /// BodyHeight and BodyRadius are world-space limits; FitBody divides them by each
        /// collider's scale to get local sizes.
        /// </summary>
        private const float BodyRadius = 0.33f;

        internal static void TryRegister(EnemyDirector director)
        {
            // The config check comes before the flag is set, so while the plugin is disabled each
            // call returns without marking the attempt.
            if (attempted || !CvPlugin.Enabled.Value)
            {
                return;
            }
            attempted = true;
            try
            {
                // All three tiers are searched, so the base, rarity and donor setups are found
                // whichever tier the game files them under.
                List<EnemySetup> all = director.enemiesDifficulty1
                    .Concat(director.enemiesDifficulty2)
                    .Concat(director.enemiesDifficulty3)
                    .ToList();
                EnemySetup baseSetup = all.FirstOrDefault(s => s && s.name == BaseSetupName);
                // Only the first spawn object of the base setup is used; a missing setup or an
                // empty list stops registration with an error.
                if (!baseSetup || baseSetup.spawnObjects == null || baseSetup.spawnObjects.Count == 0)
                {
                    CvPlugin.Log.LogError("Base enemy 'Enemy - Hunter' not found; a game update may have changed it.");
                    return;
                }
                GameObject basePrefab = Resources.Load<GameObject>(baseSetup.spawnObjects[0].ResourcePath);
                if (!basePrefab)
                {
                    CvPlugin.Log.LogError("Could not load base prefab " + baseSetup.spawnObjects[0].ResourcePath);
                    return;
                }

                // what the enemy counts as, for rarity: the Bowtie's preset,
                // failing that any tier 2 preset, failing that the hunter's
                EnemySetup rarity = all.FirstOrDefault(s => s && s.name == RaritySetupName)
                    ?? director.enemiesDifficulty2.FirstOrDefault(s => s && s.rarityPreset)
                    ?? baseSetup;

                // the vision cone is the donor's, if its prefab loads
                EnemyVision vision = null;
                // Unlike the base, a missing donor is not an error: vision stays null, and
                // BuildTemplate keeps the clone's own vision numbers before applying its fixed
                // values.
                EnemySetup donor = all.FirstOrDefault(x => x && x.name == DonorSetupName);
                GameObject donorPrefab = donor && donor.spawnObjects != null && donor.spawnObjects.Count > 0
                    ? Resources.Load<GameObject>(donor.spawnObjects[0].ResourcePath)
                    : null;
                if (donorPrefab)
                {
                    vision = donorPrefab.GetComponentInChildren<EnemyVision>(true);
                }

                // If the clone lacks the Controller, Rigidbody or [VISUALS] children,
                // BuildTemplate throws on first use, and the catch below logs it before anything
                // is registered.
                Template = BuildTemplate(basePrefab, CvPlugin.Health.Value, vision);

                // no level restriction; the prefab goes through the content's own list
                EnemySetup setup = ScriptableObject.CreateInstance<EnemySetup>();
                setup.name = PrefabName;
                // Only the rarity preset is borrowed from the chosen setup; every other setup
                // field is set here.
                setup.rarityPreset = rarity.rarityPreset;
                setup.levelsCompletedCondition = false;
                setup.levelsCompletedMin = 0;
                setup.levelsCompletedMax = 10;
                // Left empty because the prefab reaches REPOLib through the content's
                // _spawnObjects list below.
                setup.spawnObjects = new List<PrefabRef>();

                EnemyContent content = ScriptableObject.CreateInstance<EnemyContent>();
                content.name = PrefabName;

                // EnemyContent keeps its setup and prefab list in private fields
                AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, setup);
                AccessTools.Field(typeof(EnemyContent), "_spawnObjects").SetValue(content, new List<GameObject> { Template });

                Enemies.RegisterEnemy(content);
                Setup = setup;
                CvPlugin.Log.LogInfo($"Ctrl+V registered as a tier 2 enemy ({CvPlugin.Health.Value} HP).");
            }
            catch (Exception e)
            {
                CvPlugin.Log.LogError("Failed to build Ctrl+V: " + e);
            }
        }


        // The hunter's standing rigidbody, cut down to the cart: every solid
        // collider is shrunk, whether or not it is enabled.
        private static void FitBody(Transform rbT)
        {
            // Disabled children are included; trigger colliders keep their size, so only the solid
            // body changes.
            foreach (Collider c in rbT.GetComponentsInChildren<Collider>(true))
            {
                if (c.isTrigger)
                {
                    continue;
                }
                // Direction 1 is the Y axis, so only upright capsules are fitted; capsules along X
                // or Z match none of the branches and stay as they are.
                if (c is CapsuleCollider cap && cap.direction == 1)
                {
                    // The bottom is kept so the capsule shrinks from the top and its base stays
                    // put. For example, center.y 0.9 and height 1.8 at scale 1 give a bottom of 0,
                    // a new height of 1.55 and a new center.y of 0.775.
                    float bottom = cap.center.y - cap.height * 0.5f;
                    // s converts the world limits to local units: at lossyScale.y 2, s is 0.5, so
                    // the height cap is 0.775 local, which is 1.55 in the world. A near-zero scale
                    // falls back to 1 instead of dividing by it.
                    float s = Mathf.Abs(cap.transform.lossyScale.y) > 0.001f ? 1f / cap.transform.lossyScale.y : 1f;
                    float old = cap.height;
                    // Min only ever shrinks, so a collider already shorter or thinner than the
                    // limit is left as it is.
                    cap.height = Mathf.Min(cap.height, BodyHeight * s);
                    cap.radius = Mathf.Min(cap.radius, BodyRadius * s);
                    cap.center = new Vector3(cap.center.x, bottom + cap.height * 0.5f, cap.center.z);
                    CvPlugin.Debug($"[Ctrl+V] capsule {c.name}: {old:0.00} -> {cap.height:0.00}");
                }
                else if (c is BoxCollider box)
                {
                    float bottom = box.center.y - box.size.y * 0.5f;
                    float s = Mathf.Abs(box.transform.lossyScale.y) > 0.001f ? 1f / box.transform.lossyScale.y : 1f;
                    Vector3 size = box.size;
                    size.y = Mathf.Min(size.y, BodyHeight * s);
                    // 0.66 is twice BodyRadius, so a box footprint is capped at the capsule's
                    // width.
                    size.x = Mathf.Min(size.x, 0.66f * s);
                    size.z = Mathf.Min(size.z, 0.66f * s);
                    box.size = size;
                    box.center = new Vector3(box.center.x, bottom + size.y * 0.5f, box.center.z);
                }
                else if (c is SphereCollider sphere)
                {
                    // Spheres use the x scale rather than y, with the divisor floored at 0.001.
                    sphere.radius = Mathf.Min(sphere.radius, BodyRadius / Mathf.Max(0.001f, sphere.transform.lossyScale.x));
                }
            }
        }

        // Every public primitive, enum and LayerMask field copied.
        private static void CopyPublicFields<T>(T from, T to) where T : Component
        {
            // typeof(T) yields inherited public instance fields too; properties and
            // reference-typed fields such as transforms and events are skipped, so the target
            // keeps its own references.
            foreach (FieldInfo f in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                Type ft = f.FieldType;
                if (ft.IsPrimitive || ft.IsEnum || ft == typeof(LayerMask))
                {
                    f.SetValue(to, f.GetValue(from));
                }
            }
        }

        /// <summary>
        /// Returns a configured copy of basePrefab under a hidden holder that survives scene loads.
        /// health goes into EnemyHealth, and visionTemplate, when non-null, supplies the vision
        /// cone's base numbers. Instances later made from the returned prefab take its own active
        /// state, not the holder's.
        /// </summary>
        private static GameObject BuildTemplate(GameObject basePrefab, int health, EnemyVision visionTemplate)
        {
            // parented to an inactive holder until fully configured, so the
            // hunter's Start and OnEnable never run against a half-stripped copy
            GameObject holder = new GameObject("Ctrl+V Prefab Holder");
            // The holder must be inactive before Instantiate, so the clone is created inactive in
            // the hierarchy and its Awake is deferred as well.
            holder.SetActive(false);
            holder.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(holder);

            GameObject prefab = UnityEngine.Object.Instantiate(basePrefab, holder.transform);
            prefab.name = PrefabName;

            // GetComponent results here are not null-checked; a missing component throws into
            // TryRegister's catch.
            EnemyParent parent = prefab.GetComponent<EnemyParent>();
            parent.enemyName = "Ctrl+V";
            parent.enemyNameLocalized = null;
            parent.difficulty = EnemyParent.Difficulty.Difficulty2;
            parent.SpawnedTimeMin = 120f;
            parent.SpawnedTimeMax = 200f;

            // Controller, Rigidbody and [VISUALS] are looked up under EnableObject, while Always
            // Active sits directly under the prefab root and is the only one checked for null.
            Transform enable = parent.EnableObject.transform;
            Transform root = enable.Find("Controller");
            Transform rb = enable.Find("Rigidbody");
            Transform visuals = enable.Find("[VISUALS]");
            Transform alwaysActive = prefab.transform.Find("Always Active");

            // a material from the model for the hurt flash, preferring one
            // with an overlay colour
            Material casing = visuals.GetComponentsInChildren<MeshRenderer>(true)
                .Select(r => r.sharedMaterial)
                .FirstOrDefault(m => m && m.HasProperty("_ColorOverlay"))
                ?? visuals.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m);

            // the new behaviours on the same GameObject; the hunter's own is removed
            CvAI ai = root.gameObject.AddComponent<CvAI>();
            CvHands hands = root.gameObject.AddComponent<CvHands>();
            // DestroyImmediate takes effect at once, so the template is already stripped when it
            // is returned and later cloned.
            UnityEngine.Object.DestroyImmediate(root.GetComponent<EnemyHunter>());

            // the hunter's animator, constraint and visual children go
            UnityEngine.Object.DestroyImmediate(visuals.GetComponent<EnemyHunterAnim>());
            UnityEngine.Object.DestroyImmediate(visuals.GetComponent<Animator>());
            UnityEngine.Object.DestroyImmediate(visuals.GetComponent<ParentConstraint>());
            // The loop runs from the last child down because each removal shifts the indices after
            // it. The casing material is read before this loop because these are the model
            // renderers it comes from.
            for (int i = visuals.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(visuals.GetChild(i).gameObject);
            }

            // Both children are optional; a missing one is skipped.
            Transform raySource = rb.Find("Investigate Ray");
            if (raySource)
            {
                UnityEngine.Object.DestroyImmediate(raySource.gameObject);
            }
            Transform hum = rb.Find("Audio Source Humming");
            if (hum)
            {
                UnityEngine.Object.DestroyImmediate(hum.gameObject);
            }

            // the hunter's always-active effects are stripped; its death
            // effect is kept for the new behaviour
            if (alwaysActive)
            {
                UnityEngine.Object.DestroyImmediate(alwaysActive.GetComponent<EnemyHunterAlwaysActive>());
                // The two slash paths remove only the boot particles under Death Effect, leaving
                // the rest of it for CvAI.
                foreach (string childPath in new[] { "Shoot Effect", "Hit Effect", "Teleport Effect", "Death Effect/Particle Boot Right", "Death Effect/Particle Boot Left" })
                {
                    Transform child = alwaysActive.Find(childPath);
                    if (child)
                    {
                        UnityEngine.Object.DestroyImmediate(child.gameObject);
                    }
                }
                Transform death = alwaysActive.Find("Death Effect");
                if (death)
                {
                    // The constraint is removed, and the transform and three particle systems go
                    // to CvAI; any particle child that is missing leaves its field null.
                    UnityEngine.Object.DestroyImmediate(death.GetComponent<PositionConstraint>());
                    ai.deathEffect = death;
                    ai.particleSmoke = death.Find("Particle Smoke")?.GetComponent<ParticleSystem>();
                    ai.particleBits = death.Find("Particle Bits Far")?.GetComponent<ParticleSystem>();
                    ai.particleDirectionalBits = death.Find("Particle Bits Short")?.GetComponent<ParticleSystem>();
                }
            }

            // vision: the hunter's cone, given the donor's numbers, then tuned
            EnemyVision existing = root.GetComponent<EnemyVision>();
            // Reuses the clone's EnemyVision or adds one. Donor values are copied first and the
            // fixed values below overwrite them, so for those fields the tuned numbers always win.
            EnemyVision vision = existing ? existing : root.gameObject.AddComponent<EnemyVision>();
            if (visionTemplate)
            {
                CopyPublicFields(visionTemplate, vision);
            }
            if (vision.onVisionTriggered == null)
            {
                // The event is created here only when the component has none.
                vision.onVisionTriggered = new UnityEvent();
            }
            // The eye is placed under [VISUALS], EyeHeight up and 0.15 forward, and the same
            // transform is handed to CvBody as visionPoint.
            Transform eye = new GameObject("Vision Transform").transform;
            eye.SetParent(visuals, false);
            eye.localPosition = new Vector3(0f, EyeHeight, 0.15f);
            vision.VisionTransform = eye;
            vision.VisionDistance = 20f;
            vision.VisionDistanceClose = 5f;
            vision.VisionDistanceCloseCrouch = 3f;
            vision.VisionDotCrouch = 0.45f;
            vision.VisionDotCrawl = 0.65f;
            vision.VisionsToTriggerCrouch = 4;
            vision.VisionsToTriggerCrawl = 8;

            // FitBody covers the whole Rigidbody subtree, including colliders on inactive
            // children.
            FitBody(rb);

            Enemy enemy = root.GetComponent<Enemy>();
            enemy.Type = EnemyType.Medium;
            root.GetComponent<EnemyHealth>().health = health;

            NavMeshAgent agent = root.GetComponent<NavMeshAgent>();
            agent.speed = 2.6f;
            agent.acceleration = 25f;
            agent.angularSpeed = 540f;
            agent.radius = 0.4f;

            // Kill Look sits at eye height, 0.1 forward.
            Transform killLook = new GameObject("Kill Look").transform;
            killLook.SetParent(visuals, false);
            killLook.localPosition = new Vector3(0f, EyeHeight, 0.1f);
            enemy.KillLookAtTransform = killLook;

            Transform flashT = new GameObject("Mesh").transform;
            flashT.SetParent(visuals, false);
            // EnemyHealth's private meshParent is pointed at a new empty Mesh child, since the
            // original model children were destroyed above. The proxy under it has a MeshFilter
            // with no mesh, carries only the casing material, and is passed to CvBody as
            // flashProxy.
            AccessTools.Field(typeof(EnemyHealth), "meshParent").SetValue(root.GetComponent<EnemyHealth>(), flashT);
            GameObject flashProxy = new GameObject("Hurt Flash Proxy");
            flashProxy.transform.SetParent(flashT, false);
            flashProxy.AddComponent<MeshFilter>();
            MeshRenderer flashRenderer = flashProxy.AddComponent<MeshRenderer>();
            flashRenderer.sharedMaterial = casing;
            flashRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // the neck grab point, inactive until enabled at runtime
            Transform neckT = new GameObject("Neck Grab").transform;
            neckT.SetParent(root, false);
            // The collider starts disabled and its object is tagged for grabbing; StaticGrabObject
            // on the root uses it for both its collider and its UI position.
            BoxCollider neckCol = neckT.gameObject.AddComponent<BoxCollider>();
            neckCol.size = new Vector3(0.25f, 0.2f, 0.2f);
            neckCol.enabled = false;
            neckT.gameObject.tag = "Phys Grab Object";
            StaticGrabObject neckGrab = root.gameObject.AddComponent<StaticGrabObject>();
            neckGrab.colliderTransform = neckT;
            neckGrab.uiPosition = neckT;

            // The components are wired by direct references here: CvAI, CvBody and CvHands each
            // get the others, CvCartHit gets the AI, and CvNeck gets the AI, the grab and its
            // point.
            rb.gameObject.AddComponent<CvCartHit>().ai = ai;
            CvNeck neck = root.gameObject.AddComponent<CvNeck>();
            neck.ai = ai;
            neck.grab = neckGrab;
            neck.point = neckT;

            CvBody body = visuals.gameObject.AddComponent<CvBody>();
            // Find returns null when Visuals Follow is absent, so the rigidbody transform itself
            // is followed.
            body.followTarget = rb.Find("Visuals Follow") ?? rb;
            body.enemy = enemy;
            body.ai = ai;
            body.flashProxy = flashRenderer;
            body.visionPoint = eye;
            body.killLook = killLook;
            ai.body = body;
            ai.hands = hands;
            hands.ai = ai;
            hands.body = body;

            return prefab;
        }
    }
}
