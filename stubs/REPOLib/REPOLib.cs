// Stand-in for REPOLib, a small working replacement: Enemies.RegisterEnemy adds the content's setup
// to the enemy director's list for its difficulty and makes its prefab spawnable through the
// setup's spawn objects.
using System.Collections.Generic;
using HarmonyLib;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
	public class EnemyContent : ScriptableObject
	{
		[SerializeField] private EnemySetup _setup;
		[SerializeField] private List<GameObject> _spawnObjects = new();
		public EnemySetup Setup => _setup;
		public IReadOnlyList<GameObject> SpawnObjects => _spawnObjects;
	}
}

namespace REPOLib.Modules
{
	public static class Enemies
	{
		public static readonly List<EnemySetup> RegisteredEnemies = new();
		static readonly Dictionary<EnemySetup, EnemyParent.Difficulty> tiers = new();

		// Every director woken later gets the registered enemies too, as each level has its own.
		static Enemies()
		{
			new Harmony("REPOLib").Patch(AccessTools.Method(typeof(EnemyDirector), "Awake"), postfix: new HarmonyMethod(typeof(Enemies), nameof(Join)));
		}

		public static void RegisterEnemy(EnemyContent content)
		{
			EnemySetup setup = content.Setup;
			foreach (GameObject prefab in content.SpawnObjects)
			{
				string path = "Enemies/" + prefab.name;
				Resources.Items[path] = prefab;
				setup.spawnObjects.Add(new PrefabRef { PrefabName = prefab.name, ResourcePath = path });
			}
			EnemyParent parent = content.SpawnObjects.Count > 0 ? content.SpawnObjects[0].GetComponent<EnemyParent>() : null;
			tiers[setup] = parent ? parent.difficulty : EnemyParent.Difficulty.Difficulty1;
			RegisteredEnemies.Add(setup);
			// The director being woken now is the first one the enemy joins.
			Join(Object.FindObjectOfType<EnemyDirector>());
		}

		static void Join(EnemyDirector __instance)
		{
			if (!__instance) return;
			foreach (EnemySetup setup in RegisteredEnemies)
			{
				List<EnemySetup> list = tiers[setup] switch
				{
					EnemyParent.Difficulty.Difficulty1 => __instance.enemiesDifficulty1,
					EnemyParent.Difficulty.Difficulty3 => __instance.enemiesDifficulty3,
					_ => __instance.enemiesDifficulty2,
				};
				if (!list.Contains(setup)) list.Add(setup);
			}
		}
	}
}
