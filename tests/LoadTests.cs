using System.Linq;
using System.Reflection;
using CtrlV;
using HarmonyLib;
using Xunit;

namespace Tests;

public class LoadTests
{
	// J1: added as the loader adds it, the plug-in binds its settings within their ranges, patches
	// every target and sets up the hack.
	[Fact]
	public void LoadingBindsSettingsAndAppliesEveryPatch()
	{
		_ = Host.Plugin;
		Assert.Equal(100, CvPlugin.Health.Value);
		CvPlugin.Health.Value = 5000;
		Assert.Equal(2000, CvPlugin.Health.Value);
		CvPlugin.BreakChance.Value = -1f;
		Assert.Equal(0f, CvPlugin.BreakChance.Value);
		CvPlugin.Health.Value = 100;
		CvPlugin.BreakChance.Value = 0.8f;

		var targets = typeof(CvPlugin).Assembly.GetTypes()
			.Select(t => t.GetCustomAttribute<HarmonyPatch>())
			.Where(a => a != null)
			.Select(a => AccessTools.Method(a.info.declaringType, a.info.methodName))
			.ToList();
		Assert.Equal(10, targets.Count);
		Assert.All(targets, m => Assert.Contains(CvPlugin.Guid, Harmony.GetPatchInfo(m).Owners));
		Assert.NotNull(UnityEngine.Object.FindObjectOfType<CvHack>());
	}
}
