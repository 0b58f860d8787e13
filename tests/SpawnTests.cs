using System.Linq;
using CtrlV;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests;

public class SpawnTests
{
	// J2: the director's wake registers him as a tier 2 setup built from the Hunter, with his
	// parts and the configured health.
	[Fact]
	public void DirectorWakeRegistersTierTwoEnemyFromHunter()
	{
		Host.NewLevel();
		EnemyDirector d = LevelContent.Generate();
		EnemySetup setup = d.enemiesDifficulty2.Single(s => s.name == "Enemy - Ctrl+V");
		Assert.Same(CvFactory.Setup, setup);
		GameObject prefab = Resources.Load<GameObject>(setup.spawnObjects[0].ResourcePath);
		Assert.Equal(EnemyParent.Difficulty.Difficulty2, prefab.GetComponent<EnemyParent>().difficulty);
		Transform controller = prefab.transform.Find("Enable/Controller");
		Assert.NotNull(controller.GetComponent<CvAI>());
		Assert.NotNull(controller.GetComponent<CvHands>());
		Assert.NotNull(controller.GetComponent<CvNeck>());
		Assert.Null(controller.GetComponent<EnemyHunter>());
		Assert.NotNull(prefab.transform.Find("Enable/[VISUALS]").GetComponent<CvBody>());
		Assert.NotNull(prefab.transform.Find("Enable/Rigidbody").GetComponent<CvCartHit>());
		Assert.Equal(CvPlugin.Health.Value, controller.GetComponent<EnemyHealth>().health);
	}

	// J2: without the Hunter the build is abandoned with an error and nothing is registered.
	[Fact]
	public void MissingHunterLogsErrorAndRegistersNothing()
	{
		Host.NewLevel();
		var attempted = AccessTools.Field(typeof(CvFactory), "attempted");
		var registered = REPOLib.Modules.Enemies.RegisteredEnemies.Count;
		attempted.SetValue(null, false);
		try
		{
			LevelContent.Generate(withHunter: false);
		}
		finally
		{
			attempted.SetValue(null, true);
		}
		Assert.True(Host.Logged("Base enemy 'Enemy - Hunter' not found"));
		Assert.Equal(registered, REPOLib.Modules.Enemies.RegisteredEnemies.Count);
	}

	// J3: spawned, he wears the player farthest from him: a copy of that player's visuals with
	// its own materials, and a name tag with that player's name.
	[Fact]
	public void SpawnWearsFarthestPlayerWithOwnMaterialsAndNameTag()
	{
		Host.NewLevel(warmup: 60f);
		PlayerAvatar near = LevelContent.AddPlayer("Near", new Vector3(5f, 0f, 5f), local: true);
		PlayerAvatar far = LevelContent.AddPlayer("Far", new Vector3(-15f, 0f, -15f));
		CvAI ai = Host.Spawn(new Vector3(8f, 0f, 8f));
		Assert.True(Host.RunUntil(() => ai.currentState == CvAI.State.Wander, 5f));
		Assert.Same(far, ai.body.source);
		Assert.True(Host.Logged("now looks like Far"));
		Transform copy = ai.body.rig.root.transform;
		Assert.True(copy.IsChildOf(ai.body.transform));
		Assert.NotNull(copy.Find("Leg Twist/Lean/Tilt/Body Top"));
		Material own = copy.Find("Leg Twist").GetComponent<MeshRenderer>().sharedMaterial;
		Assert.NotSame(far.playerAvatarVisuals.transform.Find("Leg Twist").GetComponent<MeshRenderer>().sharedMaterial, own);
		Assert.DoesNotContain(copy.GetComponentsInChildren<MonoBehaviour>(true), m => m is not CvAnimEvents);
		var tag = Object.FindObjectsOfType<CvNameTag>().Single();
		Assert.Equal("Far", tag.text.text);
	}

	// J4: while he passes as a player he walks between the level's points and lingers at them.
	[Fact]
	public void WanderWalksBetweenLevelPoints()
	{
		Host.NewLevel(warmup: 300f);
		LevelContent.AddPlayer("Watcher", new Vector3(-18f, 0f, -18f), local: true);
		CvAI ai = Host.Spawn(new Vector3(10f, 0f, 10f));
		Vector3 start = ai.enemy.Rigidbody.transform.position;
		Assert.True(Host.RunUntil(() => Host.Logged("Wander -> Linger"), 40f));
		Vector3 there = ai.enemy.Rigidbody.transform.position;
		Assert.True(Vector3.Distance(start, there) > 3f);
		// He heads for a spot up to 2 m off a point and stops within 1.2 m of that spot.
		Assert.Contains(SemiFunc.LevelPointsGetAll(), p => Vector3.Distance(new Vector3(there.x, 0f, there.z), p.transform.position) < 3.2f);
		Assert.True(Host.RunUntil(() => Host.Logged("Linger -> Wander"), 30f));
	}

	// J4: walking, he is lifted up a step just ahead of his feet; not up a wall, nor when he stands.
	[Theory]
	[InlineData(0.2f, 2.6f, 0.2f)]
	[InlineData(0.6f, 2.6f, 0f)]
	[InlineData(0.2f, 0f, 0f)]
	public void StairAssistLiftsWalkingBodyUpLowSteps(float stepHeight, float speed, float lifted)
	{
		Host.NewLevel(warmup: 300f);
		LevelContent.AddPlayer("Watcher", new Vector3(-18f, 0f, -18f), local: true);
		CvAI ai = Host.Spawn(new Vector3(0f, 0f, 0f));
		Engine.Step();
		Rigidbody rb = ai.enemy.Rigidbody.rb;
		rb.position = new Vector3(0f, 0.76f, 0f);
		GameObject step = new("Step");
		step.AddComponent<BoxCollider>().size = new Vector3(2f, stepHeight, 1f);
		step.transform.position = new Vector3(0f, stepHeight / 2f, 0.7f);
		ai.enemy.NavMeshAgent.Agent.velocity = Vector3.forward * speed;
		StairAssist.FixedTick(ai.enemy, 0.76f, 0.3f);
		Assert.Equal(0.76f + lifted, rb.position.y, 2);
	}
}
