using System.Linq;
using CtrlV;
using UnityEngine;
using Xunit;

namespace Tests;

public class DisguiseTests
{
	static void Watch(CvAI ai) => Camera.main.transform.rotation = Quaternion.LookRotation(ai.body.HeadPosition - Camera.main.transform.position);
	static void LookAway() => Camera.main.transform.rotation = Quaternion.LookRotation(Vector3.back);

	// J3: once his switch time is up he waits while the local player watches him; unseen for
	// 0.8 s he takes the other player's form, old and new copies flickering for about 0.45 s, and
	// the name tag changes.
	[Fact]
	public void UnseenHeSwitchesFormWithFlicker()
	{
		Host.NewLevel(warmup: 60f);
		CvPlugin.SwitchMin.Value = CvPlugin.SwitchMax.Value = 2f;
		try
		{
			LevelContent.AddPlayer("Alice", new Vector3(-15f, 0f, -15f), local: true);
			PlayerAvatar bob = LevelContent.AddPlayer("Bob", new Vector3(15f, 0f, -15f));
			CvAI ai = Host.Spawn(new Vector3(8f, 0f, 8f));
			Assert.False(Host.RunUntil(() => { Watch(ai); return Host.Logged("switching form"); }, 6f));
			GameObject old = ai.body.rig.root;
			LookAway();
			Assert.True(Host.RunUntil(() => Host.Logged("switching form"), 3f));
			Engine.Step();
			Assert.Same(bob, ai.body.source);
			Assert.True(old && ai.body.rig.root && ai.body.rig.root != old);
			Assert.Equal("Bob", Object.FindObjectsOfType<CvNameTag>().Single().text.text);
			Assert.True(Host.RunUntil(() => !old, 0.6f));
		}
		finally
		{
			CvPlugin.SwitchMin.Value = 70f;
			CvPlugin.SwitchMax.Value = 150f;
		}
	}

	// J12: a hurt flashes the copy, plays the worn player's hurt sound and sets the neck light
	// from his health; death plays the effects, clears the hack and despawns him.
	[Fact]
	public void HurtFlashesAndLightsNeckDeathClearsHackAndDespawns()
	{
		Host.NewLevel(warmup: 60f);
		PlayerAvatar alice = LevelContent.AddPlayer("Alice", new Vector3(-15f, 0f, -15f), local: true);
		LevelContent.AddPlayer("Bob", new Vector3(5f, 0f, 5f));
		CvAI ai = Host.Spawn(new Vector3(8f, 0f, 8f));
		Assert.True(Host.RunUntil(() => CvHack.LocalHacked, 5f));
		ai.enemy.Health.Hurt(30, Vector3.forward);
		Engine.Step();
		var body = ai.body.rig.root.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).Where(m => m.name == "Player Avatar - Body");
		Assert.All(body, m => Assert.True(m.GetFloat("_ColorOverlayAmount") > 0.5f));
		Assert.Single(alice.playerHealth.hurtOther.played);
		Assert.Equal(Mathf.Lerp(0.98f, 0f, 0.7f), ai.body.rig.healthMat.GetFloat("_OffsetX"), 3);
		Assert.True(Host.RunUntil(() => body.All(m => m.GetFloat("_ColorOverlayAmount") == 0f), 1f));

		ai.enemy.Health.Hurt(100, Vector3.forward);
		Assert.True(ai.particleSmoke.isPlaying && ai.particleBits.isPlaying);
		Assert.False(CvHack.LocalHacked);
		Assert.False(ai.enemy.EnemyParent.Spawned);
		Assert.False(ai.body.isActiveAndEnabled);
	}

	// J14: held by the local player while disguised, he shows no enemy name and takes no
	// overcharge; stunned, both come back. A whip he holds counts as held.
	[Fact]
	public void HeldDisguisedHidesNameAndOverchargeAndHisWhipIsHeld()
	{
		Host.NewLevel();
		PlayerAvatar alice = LevelContent.AddPlayer("Alice", new Vector3(-15f, 0f, -15f), local: true);
		LevelContent.AddPlayer("Bob", new Vector3(5f, 0f, 5f));
		ItemMeleeWhip whip = LevelContent.AddWhip(new Vector3(10f, 0f, 8f));
		ItemMeleeWhip lying = LevelContent.AddWhip(new Vector3(-10f, 0f, 8f));
		CvAI ai = Host.Spawn(new Vector3(8f, 0f, 8f));
		Assert.True(Host.RunUntil(() => Host.Logged("armed with Item Melee Whip"), 10f));
		Assert.True(whip.HolderValid(null));
		Assert.False(lying.HolderValid(null));

		EnemyRigidbody rb = ai.enemy.Rigidbody;
		alice.physGrabber.StartGrabbingPhysObject(new RaycastHit { collider = rb.GetComponent<Collider>(), point = rb.transform.position });
		Engine.Run(0.5f);
		Assert.Equal("", ItemInfoUI.instance.shown);
		Assert.Equal(0f, rb.overCharge);
		ai.enemy.Stun(2f);
		Engine.Run(0.5f);
		Assert.Equal("Ctrl+V", ItemInfoUI.instance.shown);
		Assert.True(rb.overCharge > 0f);
	}

	// J15: after about a second of the local camera on him, the worn player's name fades in to
	// half alpha; looking away fades it out.
	[Fact]
	public void NameTagFadesInAfterLookingAndOutAfterLookingAway()
	{
		Host.NewLevel(warmup: 60f);
		LevelContent.AddPlayer("Alice", new Vector3(-15f, 0f, -15f), local: true);
		CvAI ai = Host.Spawn(new Vector3(8f, 0f, 8f));
		LookAway();
		Engine.Run(1f);
		TMPro.TextMeshProUGUI text = Object.FindObjectsOfType<CvNameTag>().Single().text;
		Assert.Equal("Alice", text.text);
		void Close()
		{
			Camera.main.transform.position = ai.body.transform.position + new Vector3(0f, 1.5f, -6f);
			Watch(ai);
		}
		Assert.False(Host.RunUntil(() => { Close(); return text.color.a > 0.01f; }, 0.6f));
		Assert.True(Host.RunUntil(() => { Close(); return text.color.a > 0.49f; }, 2f));
		LookAway();
		Assert.True(Host.RunUntil(() => text.color.a < 0.01f, 1.5f));
	}
}
