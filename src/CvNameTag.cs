/*
 * Builds a name tag for a body from the game's player name prefab and keeps it above the body.
 * Check runs every 0.25 s and adds look time while the camera's view ray passes near the body and
 * nothing blocks the view. One second of looking opens a short show window, and Update fades the
 * text in during that window and out otherwise. Follow must be called with a rig, because Update
 * does nothing past its body check until head and root are known.
 */
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace CtrlV
{
    // A name tag above the body, built from the game's player name prefab; it fades in after the body has been looked at for a while.
    internal class CvNameTag : WorldSpaceUIChild
    {
        internal TextMeshProUGUI text;
        internal CvBody body;
        private Vector3 follow;
        private float followY;
        private float showTimer;
        private float showTotal;
        private float showResetTimer;
        private float checkTimer;
        private Transform head;
        private Transform rootT;

        internal static CvNameTag Create(PlayerAvatar p, CvBody body)
        {
            WorldSpaceUIParent instance = WorldSpaceUIParent.instance;
            if (!instance || !instance.playerNamePrefab)
            {
                // Null when the UI parent or its prefab is missing, so callers must check the
                // result.
                return null;
            }
            GameObject go = Object.Instantiate(instance.playerNamePrefab, instance.transform.position, instance.transform.rotation, instance.transform);
            go.name = "Ctrl+V Name";
            WorldSpaceUIPlayerName tag = go.GetComponent<WorldSpaceUIPlayerName>();
            TextMeshProUGUI txt = tag ? tag.text : go.GetComponentInChildren<TextMeshProUGUI>(true);
            if (tag)
            {
                // The game's own component is removed at once, and this component takes over its
                // text.
                Object.DestroyImmediate(tag);
            }
            CvNameTag t = go.AddComponent<CvNameTag>();
            t.text = txt;
            t.body = body;
            if (txt)
            {
                txt.text = p.playerName;
                // Starts fully transparent until Check has seen enough looking.
                txt.color = new Color(1f, 1f, 1f, 0f);
            }
            return t;
        }

        internal void Follow(Rig rig)
        {
            head = rig.headLookAt;
            rootT = rig.root ? rig.root.transform : null;
        }

        private void OnDisable()
        {
            if (text)
            {
                text.color = new Color(1f, 1f, 1f, 0f);
            }
        }

        public override void Update()
        {
            base.Update();
            // The tag destroys itself once its body is gone.
            if (!body)
            {
                Destroy(gameObject);
                return;
            }
            if (!text || !head || !rootT)
            {
                return;
            }
            Check();
            // Two checks in a row without a sighting (0.5 s) reset the gathered look time.
            if (showResetTimer > 0f)
            {
                showResetTimer -= Time.deltaTime;
                if (showResetTimer <= 0f)
                {
                    showTotal = 0f;
                }
            }
            // Fades out quickly while spectating, when the show window has run out, or when the
            // body is hidden; otherwise it fades toward half opacity.
            if (SpectateCamera.instance || showTimer <= 0f || !body.Visible)
            {
                text.color = Color.Lerp(text.color, new Color(1f, 1f, 1f, 0f), Time.deltaTime * 20f);
            }
            else
            {
                showTimer -= Time.deltaTime;
                text.color = Color.Lerp(text.color, new Color(1f, 1f, 1f, 0.5f), Time.deltaTime * 5f);
            }
            // The tag follows the head horizontally at root height; its height above the root is
            // smoothed separately.
            Vector3 anchor = head.position;
            anchor.y = rootT.position.y;
            follow = Vector3.Lerp(follow, anchor, Time.deltaTime * 30f);
            float want = head.position.y - rootT.position.y + 0.35f;
            // Gaps over 0.2 m close quickly and smaller ones slowly, which keeps small head bobs
            // from making the tag jitter.
            followY = Mathf.Lerp(followY, want, Time.deltaTime * (Mathf.Abs(followY - want) > 0.2f ? 20f : 3f));
            worldPosition = follow + Vector3.up * followY;
            Camera cam = Camera.main;
            if (cam)
            {
                // The text shrinks by one point per metre, so at 5 m it is 15.
                text.fontSize = 20f - Vector3.Distance(worldPosition, cam.transform.position);
            }
        }

        // Whether any of seven points along a→b lies within the given distance in front of the eye and within the radius of its view ray.
        private static bool SegmentNearRay(Vector3 o, Vector3 f, Vector3 a, Vector3 b, float maxDist, float radius, out Vector3 point)
        {
            point = a;
            float best = float.MaxValue;
            // Seven samples, at i/6 for i from 0 to 6.
            for (int i = 0; i <= 6; i++)
            {
                Vector3 p = Vector3.Lerp(a, b, i / 6f);
                float along = Vector3.Dot(p - o, f);
                // Points behind the eye or beyond maxDist are skipped.
                if (along < 0f || along > maxDist)
                {
                    continue;
                }
                // The perpendicular distance from the sample to the view ray.
                float off = Vector3.Distance(p, o + f * along);
                if (off < best)
                {
                    best = off;
                    point = p;
                }
            }
            // If no sample is in range, best stays at MaxValue and the result is false.
            return best <= radius;
        }

        private void Check()
        {
            checkTimer -= Time.deltaTime;
            if (checkTimer > 0f)
            {
                return;
            }
            checkTimer = 0.25f;
            // No tags outside the main game state, while the map is open, or when player names are
            // turned off.
            if (GameDirector.instance.currentState != GameDirector.gameState.Main)
            {
                return;
            }
            if (Map.Instance && Map.Instance.Active)
            {
                return;
            }
            if (GameplayManager.instance && !GameplayManager.instance.playerNames)
            {
                return;
            }
            if (!body.Visible)
            {
                return;
            }
            Camera cam = Camera.main;
            if (!cam)
            {
                return;
            }
            Vector3 origin = cam.transform.position;
            Vector3 forward = cam.transform.forward;
            // The tested segment runs from 20 cm above the root to the head.
            Vector3 feet = rootT.position + Vector3.up * 0.2f;
            Vector3 aimed = head.position;
            const float length = 15f;
            if (!SegmentNearRay(origin, forward, feet, aimed, length, 0.55f, out Vector3 seen))
            {
                return;
            }
            Vector3 toCamera = origin - seen;
            // Casts from the seen point back to the camera through vision-blocking layers without
            // the Player layer; any hit means the body is hidden.
            if (Physics.Raycast(seen, toCamera, toCamera.magnitude, (int)SemiFunc.LayerMaskGetVisionObstruct() - LayerMask.GetMask("Player"), QueryTriggerInteraction.Collide))
            {
                return;
            }
            // checkTimer was just set to 0.25, so four sightings add up to 1 s and open a 0.5 s
            // show window.
            showTotal += checkTimer;
            showResetTimer = 0.5f;
            if (showTotal >= 1f)
            {
                showTimer = 0.5f;
            }
        }
    }
}
