/*
 * Sets up the mod when BepInEx loads it. Awake first binds every setting, so the Harmony patches
 * and CvHack.Init can read them; it then applies the patches. Once patched, the enemy director's
 * Awake hands each director to CvFactory.TryRegister. Debug lets the rest of the mod log only when
 * debug logging is switched on.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace CtrlV;

/// <summary>
/// Ctrl+V (1.0.3)
///
/// Binds his settings, applies the Harmony patches and sets up the hack.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public class CvPlugin : BaseUnityPlugin
{
	/// <summary>
	/// Guid also names the Harmony instance in Awake, and these three constants fill in the
	/// BepInPlugin attribute.
	/// </summary>
	public const string Guid = "dradalix.ctrlv";
	public const string Name = "Ctrl+V";
	public const string Version = "1.0.3";

	/// <summary>
	/// Holds the plugin's own logger; it stays null until Awake assigns it.
	/// </summary>
	internal static ManualLogSource Log;

	/// <summary>
	/// Each entry stays null until Awake binds it. Code that reads .Value before then, such as
	/// Debug, would throw.
	/// </summary>
	internal static ConfigEntry<bool> Enabled;
	internal static ConfigEntry<int> Health;
	internal static ConfigEntry<float> BreakChance;
	internal static ConfigEntry<float> LiftMargin;
	internal static ConfigEntry<float> HoldTime;
	internal static ConfigEntry<float> ReleaseStun;
	internal static ConfigEntry<float> SwitchMin;
	internal static ConfigEntry<float> SwitchMax;
	internal static ConfigEntry<float> WarmupMin;
	internal static ConfigEntry<float> WarmupMax;
	internal static ConfigEntry<bool> HackMic;
	internal static ConfigEntry<bool> HackChat;
	internal static ConfigEntry<bool> DebugLogging;

	void Awake()
	{
		Log = Logger;
		Enabled = Config.Bind("General", "Enabled", true, "Add Ctrl+V to the tier 2 enemy pool.");
		// AcceptableValueRange keeps Health within 1 to 2000; BreakChance is held to 0 to 1 the
		// same way.
		Health = Config.Bind("Combat", "Health", 100, new ConfigDescription("His health, shown on the back of his neck like a player's.", new AcceptableValueRange<int>(1, 2000)));
		BreakChance = Config.Bind("Behaviour", "BreakChance", 0.8f, new ConfigDescription("Chance that a valuable he carries to the cart gets damaged on the way (knocked into walls, dropped, dumped into the cart). The rest he carries carefully, so he looks like he is helping.", new AcceptableValueRange<float>(0f, 1f)));
		LiftMargin = Config.Bind("Behaviour", "LiftMargin", 1.15f, "How much stronger than gravity his pull must be before he picks a valuable up. He lifts what the player he copies could lift; raise this to make him pickier.");
		HoldTime = Config.Bind("Behaviour", "HoldTime", 20f, "How long (s) he holds a tumbling player in the air before he lets go and runs.");
		ReleaseStun = Config.Bind("Behaviour", "ReleaseStun", 2f, "How long (s) the player he lets go of stays stunned.");
		WarmupMin = Config.Bind("Behaviour", "WarmupMin", 40f, "When he first appears in a level he only wanders around (away from the truck) for at least this long (s) before he touches anything.");
		WarmupMax = Config.Bind("Behaviour", "WarmupMax", 75f, "Longest such wander (s) at the start of a level.");
		SwitchMin = Config.Bind("Disguise", "SwitchMin", 70f, "Shortest time (s) before he wants to take another player's form. He only changes once nobody can see him, into the player farthest from him.");
		SwitchMax = Config.Bind("Disguise", "SwitchMax", 150f, "Longest time (s) before he takes another player's form.");
		HackMic = Config.Bind("Hack", "MuteMic", true, "Once he is seen (or sees someone) while copying a player, that player cannot talk until he takes another form or is killed.");
		HackChat = Config.Bind("Hack", "BlockChat", true, "Once he is seen (or sees someone) while copying a player, that player cannot type in chat until he takes another form or is killed.");
		DebugLogging = Config.Bind("Debug", "DebugLogging", false, "Log what he is doing.");

		// PatchAll applies every [HarmonyPatch] class in this assembly, including the neck grab
		// patches and the director prefix below. It runs after the settings are bound, so the
		// patches can read them.
		new Harmony(Guid).PatchAll(typeof(CvPlugin).Assembly);
		CvHack.Init();
		Log.LogInfo($"{Name} {Version} loaded.");
	}

	/// <summary>
	/// Reads DebugLogging.Value on every call, so turning the setting on or off takes effect on the
	/// next message.
	/// </summary>
	internal static void Debug(string s)
	{
		if (DebugLogging.Value) Log.LogInfo(s);
	}
}

/// <summary>Adds him to the enemy director.</summary>
[HarmonyPatch(typeof(EnemyDirector), "Awake")]
static class EnemyDirectorAwakePatch
{
	/// <summary>
	/// As a prefix, this runs before EnemyDirector's own Awake body.
	/// </summary>
	[HarmonyPrefix]
	static void Prefix(EnemyDirector __instance)
	{
		CvFactory.TryRegister(__instance);
	}
}
