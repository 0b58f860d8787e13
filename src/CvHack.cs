/*
 * Locks the local player's microphone and chat while any live CvAI lists them as a victim, and
 * shows a glitching on-screen warning. Set records, per CvAI, the players it holds in a static
 * dictionary; LocalHacked scans it, and the Harmony patches on PlayerVoiceChat and ChatManager
 * query it each time they run. Init must be called once to create the persistent object. Its
 * Update prunes destroyed enemies, builds the HUD when first needed, fades it, and plays a crackle
 * when a lockout starts. Denied lets the chat patches trigger the HUD's kick.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CtrlV
{
    // ---------------- hack ----------------

    // Microphone and chat hacking. While the local player is among the
    // victims of a live Ctrl+V, their voice transmission is switched off
    // and the chat refuses to open.
    internal class CvHack : MonoBehaviour
    {
        private static CvHack instance;

        /// <summary>
        /// True when the local avatar is in any set whose enemy still exists. Unity's overloaded
        /// bool makes destroyed CvAI keys false, so stale entries are ignored even before Update
        /// prunes them. With no local avatar the result is false.
        /// </summary>
        internal static bool LocalHacked
        {
            get
            {
                PlayerAvatar self = PlayerAvatar.instance;
                if (!self)
                {
                    return false;
                }
                foreach (KeyValuePair<CvAI, HashSet<PlayerAvatar>> p in victims)
                {
                    if (p.Key && p.Value.Contains(self))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        internal static void Init()
        {
            GameObject g = new GameObject("Ctrl+V Hack");
            DontDestroyOnLoad(g);
            g.hideFlags = HideFlags.HideAndDontSave;
            instance = g.AddComponent<CvHack>();
        }
        internal static void Set(CvAI ai, IEnumerable<PlayerAvatar> hacked)
        {
            // Copying into a new set drops duplicates and detaches it from the caller's
            // collection. An empty input removes the enemy's entry, so every stored set is
            // non-empty.
            HashSet<PlayerAvatar> set = new HashSet<PlayerAvatar>(hacked);
            if (set.Count > 0)
            {
                victims[ai] = set;
            }
            else
            {
                victims.Remove(ai);
            }
            CvPlugin.Debug("[Ctrl+V] hacked: " + (set.Count > 0 ? string.Join(", ", set.Select(p => p ? p.playerName : "?")) : "nobody"));
        }

        /// <summary>
        /// Keyed by enemy, so each Set call replaces only that enemy's victims; a player stays
        /// locked while any enemy still lists them.
        /// </summary>
        private static readonly Dictionary<CvAI, HashSet<PlayerAvatar>> victims =
            new Dictionary<CvAI, HashSet<PlayerAvatar>>();

        // the lockout screen: a glitching MIC HACKED, with a crackle run
        // through the game's mixer, and a kick when the player tries to
        // talk or chat anyway

        private Canvas canvas;
        private RectTransform box;
        private TextMeshProUGUI title;
        private TextMeshProUGUI sub;
        private Image bar;
        private float alpha;
        private float glitchTimer;
        private float denyKick;
        /// <summary>
        /// Holds the previous frame's state, so the crackle plays only on the frame the lockout
        /// turns on.
        /// </summary>
        private bool wasOn;
        private AudioSource audioSource;
        private AudioClip crackle;

        private static readonly string Glyphs = "#@%&$/\\|01";
        private const string Title = "MIC HACKED";

        /// <summary>
        /// Does nothing before Init has created the instance; otherwise denyKick jumps to 1 and
        /// Update decays it.
        /// </summary>
        internal static void Denied() { if (instance) instance.denyKick = 1f; }

        private void Update()
        {
            // victims of despawned enemies are dropped
            List<CvAI> dead = new List<CvAI>();
            // Destroyed keys are collected first and removed afterwards, since removing from a
            // dictionary while enumerating it throws.
            foreach (KeyValuePair<CvAI, HashSet<PlayerAvatar>> p in victims)
            {
                if (!p.Key)
                {
                    dead.Add(p.Key);
                }
            }
            foreach (CvAI d in dead)
            {
                victims.Remove(d);
            }

            // only on our own machine, which is all a per-player lockout needs
            bool on = LocalHacked && (CvPlugin.HackMic.Value || CvPlugin.HackChat.Value);
            // The HUD is built the first time a lockout is on and kept afterwards; until then
            // Update stops at the next check.
            if (on && !canvas)
            {
                Build();
            }
            if (!canvas)
            {
                return;
            }
            // On the very first lockout frame, Build and Crackle both run, in that order.
            if (on && !wasOn)
            {
                Crackle();
            }
            wasOn = on;

            // Fades in at 8 per second and out at 3, so a full fade-in takes 0.125 s and a
            // fade-out about 0.33 s.
            alpha = Mathf.MoveTowards(alpha, on ? 1f : 0f, Time.deltaTime * (on ? 8f : 3f));
            bool show = alpha > 0.001f;
            // Toggled only on change; the HUD keeps drawing, glitch included, through the fade-out
            // after the lockout ends.
            if (canvas.enabled != show)
            {
                canvas.enabled = show;
            }
            if (!show)
            {
                return;
            }

            // the glitch: the title swaps letters for a few frames, with a
            // harder flicker now and then
            glitchTimer -= Time.deltaTime;
            float flicker = 1f;
            if (glitchTimer <= 0f)
            {
                // Each new interval has a 35% chance of a glitch frame; otherwise the clean title
                // and position return.
                glitchTimer = UnityEngine.Random.Range(0.05f, 0.4f);
                if (UnityEngine.Random.value < 0.35f)
                {
                    char[] c = Title.ToCharArray();
                    // Integer Range excludes its maximum, so one or two positions are picked. A
                    // pick landing on the space changes nothing, and the same index can be hit
                    // twice.
                    int n = UnityEngine.Random.Range(1, 3);
                    for (int i = 0; i < n; i++)
                    {
                        int at = UnityEngine.Random.Range(0, c.Length);
                        if (c[at] != ' ')
                        {
                            c[at] = Glyphs[UnityEngine.Random.Range(0, Glyphs.Length)];
                        }
                    }
                    title.text = new string(c);
                    box.anchoredPosition = new Vector2(
                        UnityEngine.Random.Range(-6f, 6f),
                        -110f + UnityEngine.Random.Range(-2f, 2f));
                }
                else
                {
                    title.text = Title;
                    box.anchoredPosition = new Vector2(0f, -110f);
                }
            }
            // The hard flicker is rolled every frame, independently of the glitch timer.
            if (UnityEngine.Random.value < 0.04f)
            {
                flicker = 0.35f;
            }

            // the refusal: a kick, then back
            denyKick = Mathf.MoveTowards(denyKick, 0f, Time.deltaTime * 3f);
            // At denyKick 1 the box is 12% larger with a slight horizontal jitter; decaying at 3
            // per second, it returns to normal in about a third of a second.
            float kick = 1f + 0.12f * denyKick;
            box.localScale = new Vector3(kick + UnityEngine.Random.Range(-0.02f, 0.02f) * denyKick, kick, 1f);

            Color red = new Color(1f, 0.16f, 0.12f, alpha * flicker);
            title.color = red;
            string chatLine = CvPlugin.HackChat.Value ? "chat locked" : "";
            string micLine = CvPlugin.HackMic.Value ? "nobody can hear you" : "";
            // A disabled feature's line is an empty string, so the separator appears only when
            // both are on.
            sub.text = micLine.Length > 0 && chatLine.Length > 0 ? micLine + "  ·  " + chatLine : micLine + chatLine;
            sub.color = new Color(1f, 0.55f, 0.5f, alpha * 0.8f * flicker);
            bar.color = new Color(0.08f, 0f, 0f, alpha * 0.55f);
        }

        /// <summary>
        /// Creates the overlay canvas under this persistent object, sorted at 500 and scaled
        /// against 1920x1080 by height. It starts hidden, and Update enables it.
        /// </summary>
        private void Build()
        {
            GameObject cg = new GameObject("Ctrl+V Hack HUD");
            cg.transform.SetParent(transform, false);
            canvas = cg.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 500;
            CanvasScaler s = cg.AddComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920, 1080);
            s.matchWidthOrHeight = 1f;

            box = new GameObject("Box").AddComponent<RectTransform>();
            box.SetParent(cg.transform, false);
            // Anchored and pivoted at the top centre, so -110 puts the box 110 reference pixels
            // below the top edge.
            box.anchorMin = box.anchorMax = new Vector2(0.5f, 1f);
            box.pivot = new Vector2(0.5f, 1f);
            box.sizeDelta = new Vector2(460, 96);
            box.anchoredPosition = new Vector2(0f, -110f);
            // a dark band behind the words
            bar = box.gameObject.AddComponent<Image>();

            // the chat's own font, so the letters are the game's own
            TMP_FontAsset font = null;
            // The chat's font comes first, then the first TextMeshPro font among loaded objects;
            // if neither exists, the texts keep whatever font the component starts with.
            if (ChatUI.instance && ChatUI.instance.chatText)
            {
                font = ChatUI.instance.chatText.font;
            }
            if (!font)
            {
                foreach (TextMeshProUGUI t in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
                {
                    if (t && t.font)
                    {
                        font = t.font;
                        break;
                    }
                }
            }
            title = Text(box, "Title", font, 52f, new Vector2(0f, -8f), new Vector2(460, 60));
            title.text = Title;
            title.fontStyle = FontStyles.Bold;
            title.characterSpacing = 8;
            sub = Text(box, "Sub", font, 22f, new Vector2(0f, -62f), new Vector2(460, 30));
            canvas.enabled = false;
        }

        /// <summary>
        /// Builds one label anchored at the top centre of parent, with wrapping off and
        /// raycastTarget off.
        /// </summary>
        private static TextMeshProUGUI Text(RectTransform parent, string name, TMP_FontAsset font, float size, Vector2 pos, Vector2 dims)
        {
            RectTransform r = new GameObject(name).AddComponent<RectTransform>();
            r.SetParent(parent, false);
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 1f);
            r.pivot = new Vector2(0.5f, 1f);
            r.anchoredPosition = pos;
            r.sizeDelta = dims;
            TextMeshProUGUI t = r.gameObject.AddComponent<TextMeshProUGUI>();
            if (font)
            {
                t.font = font;
            }
            t.fontSize = size;
            t.alignment = TextAlignmentOptions.Center;
            t.enableWordWrapping = false;
            t.raycastTarget = false;
            return t;
        }

        // a short synthesized noise burst, played through the game's sound mixer
        private void Crackle()
        {
            // The clip is built once and reused: 13230 samples at 44100 Hz is 0.3 s of mono audio.
            if (!crackle)
            {
                int n = 13230;
                float[] d = new float[n];
                float c = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = (float)i / n;
                    // a gating of the noise, so it stutters rather than hissing
                    float gate = Mathf.PerlinNoise(t * 40f, 0.3f) > 0.45f ? 1f : 0.15f;
                    // Moving halfway toward a fresh random value each sample smooths the raw
                    // noise. The sine over t rises from 0 to a peak at the midpoint and back to 0,
                    // so the burst starts and ends silent.
                    c = Mathf.Lerp(c, UnityEngine.Random.Range(-1f, 1f), 0.5f);
                    d[i] = c * gate * Mathf.Sin(t * Mathf.PI) * 0.45f;
                }
                crackle = AudioClip.Create("ctrlv_hack", n, 1, 44100, false);
                crackle.SetData(d, 0);
            }
            if (!audioSource)
            {
                audioSource = gameObject.AddComponent<AudioSource>();
                audioSource.spatialBlend = 0f;
                audioSource.playOnAwake = false;
                // The source is routed to the sound group only if AudioManager exists when it is
                // first created; otherwise it stays unrouted.
                if (AudioManager.instance)
                {
                    audioSource.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
                }
            }
            audioSource.PlayOneShot(crackle, 0.4f);
        }
    }

    // keeps the hacked player's voice from being transmitted
    [HarmonyPatch(typeof(PlayerVoiceChat), "TransmitEnabledTick")]
    internal static class VoicePatch
    {
        /// <summary>
        /// As a postfix it runs after each TransmitEnabledTick, so whatever that tick set is
        /// overridden for as long as the lockout lasts.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(PlayerVoiceChat __instance)
        {
            if (!CvPlugin.HackMic.Value || !CvHack.LocalHacked)
            {
                return;
            }
            // the recorder's own gate; the processor stops local capture
            if (!__instance.MicrophoneOwnerIsLocal() || !__instance.recorder)
            {
                return;
            }
            __instance.localVoicePlaybackProcessor?.CaptureEnabledSet(false);
            __instance.recorder.TransmitEnabled = false;
        }
    }

    [HarmonyPatch(typeof(ChatManager), "StateInactive")]
    internal static class ChatOpenPatch
    {
        // the chat stays shut; a denial click covers the attempt to open it
        [HarmonyPrefix]
        private static bool Prefix(ChatManager __instance)
        {
            // Returning true lets StateInactive run normally. Under the lockout, the chat UI is
            // hidden, pending text is cleared, and false is returned so the original never runs.
            if (!CvPlugin.HackChat.Value || !CvHack.LocalHacked)
            {
                return true;
            }
            if (ChatUI.instance)
            {
                ChatUI.instance.Hide();
            }
            __instance.chatMessage = "";
            __instance.chatActive = false;
            // The denial feedback fires only on the frame the chat key is pressed while no other
            // text input is active.
            if (SemiFunc.NoTextInputsActive() && SemiFunc.InputDown(InputKey.Chat))
            {
                if (MenuManager.instance)
                {
                    MenuManager.instance.MenuEffectClick(MenuManager.MenuClickEffectType.Deny, null, 1f, 1f, true, true);
                }
                CvHack.Denied();
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(ChatManager), "StateActive")]
    internal static class ChatActivePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ChatManager __instance)
        {
            // The same guard as the open patch; under the lockout, returning false skips
            // StateActive entirely.
            if (!CvPlugin.HackChat.Value || !CvHack.LocalHacked)
            {
                return true;
            }
            // back to the inactive state, so no message is ever sent
            __instance.StateSet(ChatManager.ChatState.Inactive);
            if (MenuManager.instance)
            {
                MenuManager.instance.MenuEffectClick(MenuManager.MenuClickEffectType.Deny, null, 1f, 1f, true, true);
            }
            CvHack.Denied();
            return false;
        }
    }
}
