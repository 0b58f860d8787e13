using System;
using CtrlV;
using UnityEngine;
using Xunit;

namespace Tests;

public class ReactionTests
{
	// A level with Alice close to him and Bob far off, and Ctrl+V wandering at the centre.
	static CvAI Wandering(out PlayerAvatar alice)
	{
		Host.NewLevel();
		alice = LevelContent.AddPlayer("Alice", new Vector3(3f, 0f, 3f), local: true);
		LevelContent.AddPlayer("Bob", new Vector3(-15f, 0f, -15f));
		CvAI ai = Host.Spawn(Vector3.zero);
		Assert.True(Host.RunUntil(() => ai.currentState == CvAI.State.Wander, 5f));
		return ai;
	}

	static CvAI Holding(out PlayerAvatar alice)
	{
		CvAI ai = Wandering(out alice);
		alice.tumble.TumbleRequest(true, false);
		Assert.True(Host.RunUntil(() => ai.currentState == CvAI.State.HoldPlayer, 10f));
		Assert.True(Host.Logged("-> GrabPlayer"));
		return ai;
	}

	// J8: a tumbled player in sight is grabbed and held aloft, kept tumbling, for HoldTime; then
	// let go stunned for ReleaseStun where he held her, and he gets well away from where she lies,
	// not knocked by the body he let go.
	[Fact]
	public void TumbledPlayerIsHeldAloftThenLetGoStunnedAndHeFlees()
	{
		CvAI ai = Holding(out PlayerAvatar alice);
		CvPlugin.HoldTime.Value = 3f;
		try
		{
			float from = Time.time;
			Host.RunUntil(() => false, 2f);
			Assert.True(alice.isTumbling);
			Assert.True(alice.tumble.transform.position.y > 1.5f);
			Assert.True(Host.RunUntil(() => ai.currentState == CvAI.State.Flee, 2f));
			Assert.InRange(Time.time - from, 2.9f, 3.2f);
			Assert.Null(ai.hands.heldPlayer);
			Vector3 held = alice.tumble.transform.position;
			// Nothing holds her any more, yet the stun keeps her tumbling past a plain tumble's end;
			// she lies where he let her go, and he runs from there.
			Host.RunUntil(() => false, 1.5f);
			Assert.True(alice.isTumbling);
			Assert.True(Vector3.Distance(alice.transform.position, new Vector3(held.x, 0f, held.z)) < 2.5f);
			Assert.True(Vector3.Distance(ai.enemy.Rigidbody.transform.position, alice.tumble.transform.position) > 5f);
			Host.RunUntil(() => false, 1f);
			Assert.False(alice.isTumbling);
			Assert.False(Host.Logged("knocked by"));
		}
		finally
		{
			CvPlugin.HoldTime.Value = 20f;
		}
	}

	// J9: another monster near him gets the reaction its kind calls for; all but a freeze take him
	// away from it.
	[Theory]
	[InlineData(typeof(EnemyDuck), "StepAside")]
	[InlineData(typeof(EnemyTick), "StepAside")]
	[InlineData(typeof(EnemyBang), "KeepAway")]
	[InlineData(typeof(EnemyCeilingEye), "LookAway")]
	[InlineData(typeof(EnemyHunter), "Freeze")]
	[InlineData(typeof(EnemyValuableThrower), "Hide")]
	public void NearbyMonsterGetsTheReactionOfItsKind(Type kind, string counter)
	{
		CvAI ai = Wandering(out _);
		Vector3 monster = ai.enemy.Rigidbody.transform.position + Vector3.right * 2f;
		LevelContent.AddMonster(kind, new Vector3(monster.x, 0f, monster.z));
		Assert.True(Host.RunUntil(() => ai.currentState == CvAI.State.Hide, 1f));
		Assert.True(Host.Logged(kind.Name + " 2.0 m away: " + counter));
		float away = 0f;
		Host.RunUntil(() => (away = Mathf.Max(away, Vector3.Distance(ai.enemy.Rigidbody.transform.position, monster))) < 0f, 2.5f);
		Assert.Equal(counter != "Freeze", away > 3f);
	}

	// J9: hurt while he holds a player, he lets go and flees from the nearest player.
	[Fact]
	public void HurtHeLetsGoAndFleesFromTheNearestPlayer()
	{
		CvAI ai = Holding(out PlayerAvatar alice);
		ai.enemy.Health.Hurt(10, Vector3.forward);
		Assert.Null(ai.hands.heldPlayer);
		Assert.Equal(CvAI.State.Flee, ai.currentState);
		float near = Vector3.Distance(ai.enemy.Rigidbody.transform.position, alice.transform.position);
		Host.RunUntil(() => false, 3f);
		Assert.True(Vector3.Distance(ai.enemy.Rigidbody.transform.position, alice.transform.position) > near + 5f);
	}

	// J9: hurt, he drops what he carries, but keeps a weapon.
	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void HurtHeDropsWhatHeCarriesButAWeapon(bool weapon)
	{
		CvAI ai = Wandering(out _);
		Vector3 at = ai.enemy.Rigidbody.transform.position + Vector3.forward;
		PhysGrabObject item = weapon ? LevelContent.AddGun(at).GetComponent<PhysGrabObject>() : LevelContent.AddValuable("Vase", at).physGrabObject;
		ai.hands.Grab(item);
		ai.enemy.Health.Hurt(10, Vector3.forward);
		Assert.Equal(weapon, ai.hands.held == item);
	}

	static CvNeck Neck(CvAI ai) => ai.GetComponent<CvNeck>();

	// A player's grabber meets the neck box off its centre.
	static void GrabNeck(PlayerAvatar p, CvNeck neck) =>
		p.physGrabber.StartGrabbingPhysObject(new RaycastHit { collider = neck.point.GetComponent<BoxCollider>(), point = neck.point.position + Vector3.up * 0.06f });

	// J11: a player grabbing his neck has the grab and its link put on the neck box's centre, and
	// each second gives him 10 health.
	[Fact]
	public void NeckGrabAimsAtTheNeckBoxAndDrainsTheHolder()
	{
		CvAI ai = Wandering(out PlayerAvatar alice);
		CvNeck neck = Neck(ai);
		ai.enemy.Health.healthCurrent = 50;
		GrabNeck(alice, neck);
		Vector3 centre = neck.grab.colliderTransform.position;
		Assert.Equal(centre, alice.physGrabber.physGrabPoint.position);
		Assert.Equal(centre, neck.grab.lastLinkPoint);
		Host.RunUntil(() => false, 1.1f);
		Assert.Equal(90, alice.playerHealth.health);
		Assert.Equal(60, ai.enemy.Health.healthCurrent);
	}

	// J11: the drain passes over a holder at 10 health or less and stops at his maximum.
	[Fact]
	public void NeckDrainSkipsWeakHoldersAndStopsAtHisMaximum()
	{
		CvAI ai = Wandering(out PlayerAvatar alice);
		PlayerAvatar weak = LevelContent.AddPlayer("Weak", new Vector3(-3f, 0f, 3f));
		weak.playerHealth.health = 10;
		ai.enemy.Health.healthCurrent = 85;
		GrabNeck(weak, Neck(ai));
		GrabNeck(alice, Neck(ai));
		Host.RunUntil(() => false, 3.1f);
		Assert.Equal(10, weak.playerHealth.health);
		Assert.Equal(85, alice.playerHealth.health);
		Assert.Equal(100, ai.enemy.Health.healthCurrent);
	}

	// J13: a cart a player pushes into him at 3 m/s or more knocks him down and his body rolls
	// as a ball; a slower or a loose cart does nothing.
	[Theory]
	[InlineData(5f, true, true)]
	[InlineData(2f, true, false)]
	[InlineData(5f, false, false)]
	public void PushedCartKnocksHimDown(float speed, bool pushed, bool knocked)
	{
		CvAI ai = Wandering(out PlayerAvatar alice);
		Transform body = ai.enemy.Rigidbody.transform;
		PhysGrabCart cart = LevelContent.AddCart(body.position + Vector3.back * 3f - Vector3.up * body.position.y);
		Rigidbody rb = cart.GetComponent<Rigidbody>();
		if (pushed) alice.physGrabber.StartGrabbingPhysObject(new RaycastHit { collider = cart.GetComponent<BoxCollider>(), point = cart.transform.position });
		float roll = 0f;
		Host.RunUntil(() =>
		{
			Vector3 to = body.position - cart.transform.position;
			to.y = 0f;
			rb.linearVelocity = to.normalized * speed + Vector3.up * rb.linearVelocity.y;
			roll = Mathf.Max(roll, Quaternion.Angle(Quaternion.identity, ai.body.rig.root.transform.localRotation));
			return false;
		}, 3f);
		Assert.Equal(knocked, Host.Logged("hit by a cart"));
		Assert.Equal(knocked, roll > 90f);
	}

	// J13: a tumbling player thrown into him by another knocks him down and hurts him as it would
	// a player, and not also the stock way; one only held against him does neither.
	[Theory]
	[InlineData(8f, true)]
	[InlineData(0f, false)]
	public void TumblingPlayerThrownAtHimKnocksHimDownAndHurtsHim(float speed, bool knocked)
	{
		CvAI ai = Wandering(out PlayerAvatar alice);
		PlayerAvatar carl = LevelContent.AddPlayer("Carl", new Vector3(0f, 0f, -5f));
		alice.tumble.TumbleRequest(true, false);
		alice.tumble.transform.position = ai.enemy.Rigidbody.transform.position + Vector3.back * 0.5f;
		carl.physGrabber.StartGrabbingPhysObject(new RaycastHit { collider = alice.tumble.hurtCollider.GetComponent<Collider>(), point = alice.tumble.transform.position });
		alice.tumble.rb.linearVelocity = Vector3.forward * speed;
		Assert.Equal(knocked, Host.RunUntil(() => Host.Logged("knocked by Alice's tumble"), 0.5f));
		Assert.Equal(knocked ? 100 - alice.tumble.hurtCollider.playerDamage : 100, ai.enemy.Health.healthCurrent);
		Assert.Equal(knocked, ai.body.Knocked);
	}
}
