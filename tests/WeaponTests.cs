using CtrlV;
using UnityEngine;
using Xunit;

namespace Tests;

public class WeaponTests
{
	static Component Lay(string kind, Vector3 at) => kind switch
	{
		"gun" => LevelContent.AddGun(at),
		"melee" => LevelContent.AddMelee(at),
		"staff" => LevelContent.AddStaff(at),
		"grenade" => LevelContent.AddGrenade(at),
		_ => LevelContent.AddWhip(at),
	};

	// J7: past the warm-up he notices the one weapon, fetches it and uses it on the one player by
	// its kind: the gun's shot, the sword's hurt collider, the staff's cast and the lobbed grenade
	// hurt her (and his own thrown grenade sets off no reaction in him); the whip's cast catches
	// her and flings her body some metres.
	[Theory]
	[InlineData("gun")]
	[InlineData("melee")]
	[InlineData("staff")]
	[InlineData("grenade")]
	[InlineData("whip")]
	public void FetchesWeaponAndAttacksThePlayerWithIt(string kind)
	{
		Host.NewLevel();
		PlayerAvatar target = LevelContent.AddPlayer("Target", new Vector3(-2f, 0f, -4f), local: true);
		Component item = Lay(kind, new Vector3(7f, 0f, 8f));
		Host.Spawn(new Vector3(9f, 0f, 9f));
		Assert.True(Host.RunUntil(() => Host.Logged("armed with " + item.name), 30f));
		if (item is ItemMeleeWhip whip)
		{
			Assert.True(Host.RunUntil(() => whip.currentState == ItemMeleeWhip.State.Tethered && target.isTumbling, 20f));
			// Each fling throws her some metres, however long he held the catch first.
			for (int n = 1; n <= 6; n++)
			{
				Assert.True(Host.RunUntil(() => whip.flings >= n, 10f));
				Vector3 flung = target.tumble.transform.position;
				float flew = 0f;
				Host.RunUntil(() => (flew = Mathf.Max(flew, Vector3.Distance(flung, target.tumble.transform.position))) < 0f, 1f);
				Assert.True(flew > 3f);
			}
		}
		else
			Assert.True(Host.RunUntil(() => target.playerHealth.health < 100, 20f));
		if (kind == "grenade")
			Assert.False(Host.Logged("threw a live grenade away") || Host.Logged("grenade! running"));
	}

	// J7: a mine is set on the way to the player, and he runs; she walks into it and it goes off.
	[Fact]
	public void MineIsSetOnTheWayToThePlayer()
	{
		Host.NewLevel();
		PlayerAvatar target = LevelContent.AddPlayer("Target", new Vector3(-2f, 0f, -4f), local: true);
		ItemMine mine = LevelContent.AddMine(new Vector3(7f, 0f, 8f));
		CvAI ai = Host.Spawn(new Vector3(9f, 0f, 9f));
		Assert.True(Host.RunUntil(() => Host.Logged("mine: set") && mine.state == ItemMine.States.Armed, 40f));
		Assert.Equal(CvAI.State.Flee, ai.currentState);
		Vector3 from = target.transform.position, to = new Vector3(7f, 0f, 8f);
		for (float t = 0f; t <= 1f && mine.state == ItemMine.States.Armed; t += 0.01f)
		{
			target.transform.position = Vector3.Lerp(from, to, t);
			Engine.Step();
		}
		Assert.Equal(ItemMine.States.Triggered, mine.state);
		Assert.True(target.playerHealth.health < 100);
	}

	// J7: a live grenade by him is thrown away (it flies off) or run from; either way he flees.
	[Fact]
	public void LiveGrenadeNearHimIsThrownAwayOrRunFrom()
	{
		Host.NewLevel();
		LevelContent.AddPlayer("Target", new Vector3(-15f, 0f, -15f), local: true);
		CvAI ai = Host.Spawn(new Vector3(9f, 0f, 9f));
		Assert.True(Host.RunUntil(() => ai.currentState == CvAI.State.Wander, 5f));
		Vector3 at = ai.enemy.Rigidbody.transform.position + Vector3.right * 1.5f;
		ItemGrenade grenade = LevelContent.AddGrenade(new Vector3(at.x, 0f, at.z));
		grenade.GetComponent<ItemToggle>().ToggleItem(true);
		Assert.True(Host.RunUntil(() => ai.currentState == CvAI.State.Flee, 1f));
		if (Host.Logged("threw a live grenade away"))
			Assert.True(Host.RunUntil(() => Vector3.Distance(grenade.transform.position, at) > 6f, 2f));
		else
			Assert.True(Host.Logged("grenade! running"));
	}
}
