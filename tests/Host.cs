// The host's part for the tests, as the start does it: the loader adds the plug-in once per
// process, and each test lays out a level from the stand-in game's content and runs its frames.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using CtrlV;
using UnityEngine;
using Xunit;

// One collection, so the tests run one at a time in the same order every run.
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly, DisableTestParallelization = true)]

namespace Tests;

static class Host
{
	internal static readonly List<string> Log = new();

	static Host()
	{
		BepInEx.Logging.Logger.Listeners.Clear();
		BepInEx.Logging.Logger.Listeners.Add(Log.Add);
	}

	internal static CvPlugin Plugin => Chainloader.Load<CvPlugin>();

	/// <summary>A new level with the plug-in loaded, a player gives the settings, the log starts empty.</summary>
	internal static void NewLevel(float warmup = 0f)
	{
		_ = Plugin;
		Photon.Pun.PhotonNetwork.LeaveRoom();
		CvPlugin.DebugLogging.Value = true;
		CvPlugin.WarmupMin.Value = warmup;
		CvPlugin.WarmupMax.Value = warmup;
		// Each level rolls the same numbers, whichever tests ran before it.
		UnityEngine.Random.InitState(1);
		LevelContent.Load();
		LevelContent.AddLevelPoints();
		Log.Clear();
	}

	/// <summary>The director wakes and the registered Ctrl+V spawns.</summary>
	internal static CvAI Spawn(Vector3 at)
	{
		LevelContent.Generate();
		EnemyParent p = LevelContent.Spawn("Enemy - Ctrl+V", at);
		return p.GetComponentInChildren<CvAI>();
	}

	/// <summary>Runs frames until the condition holds, or the seconds run out.</summary>
	internal static bool RunUntil(Func<bool> done, float seconds)
	{
		for (float t = 0f; t < seconds; t += 0.02f)
		{
			if (done()) return true;
			Engine.Step();
		}
		return done();
	}

	internal static bool Logged(string part) => Log.Any(l => l.Contains(part));
}
