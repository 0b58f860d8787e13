using CtrlV;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests;

public class CarryTests
{
	// A level with a watcher far off, a vase and, 19 m from it, a cart; he spawns by the vase.
	static CvAI VaseLevel(float breakChance, out ValuableObject vase, out PhysGrabCart cart)
	{
		Host.NewLevel();
		CvPlugin.BreakChance.Value = breakChance;
		LevelContent.AddPlayer("Watcher", new Vector3(-18f, 0f, -18f), local: true);
		vase = LevelContent.AddValuable("Valuable Vase", new Vector3(10f, 0f, 6f), 1.5f, 1200f);
		cart = LevelContent.AddCart(new Vector3(0f, 0f, -10f));
		return Host.Spawn(new Vector3(13f, 0f, 9f));
	}

	// J5: he lifts the vase, carries it and leaves it in the cart; damaged when it is meant to
	// break, whole when not.
	[Theory]
	[InlineData(1f, true)]
	[InlineData(0f, false)]
	public void CarriesValuableIntoCart(float breakChance, bool damaged)
	{
		try
		{
			VaseLevel(breakChance, out ValuableObject vase, out _);
			Assert.True(Host.RunUntil(() => Host.Logged("Carry -> Linger"), 90f));
			Assert.True(Host.Logged("carrying Valuable Vase (1.5 kg of"));
			Assert.True(Host.RunUntil(() => vase.GetComponent<PhysGrabObjectImpactDetector>().inCart && vase.GetComponent<Rigidbody>().linearVelocity.magnitude < 0.3f, 3f));
			Assert.Equal(damaged, vase.dollarValueCurrent < 1200f);
		}
		finally
		{
			CvPlugin.BreakChance.Value = CvPlugin.BreakChance.DefaultValue;
		}
	}

	// J5: a carry meant to break on the way fumbles once within its break distance of the cart,
	// loses value, and goes back to carrying.
	[Fact]
	public void CarelessCarryFumblesOnTheWay()
	{
		try
		{
			CvAI ai = VaseLevel(1f, out ValuableObject vase, out PhysGrabCart cart);
			var t = Traverse.Create(ai);
			Assert.True(Host.RunUntil(() => ai.currentState == CvAI.State.Carry, 30f));
			t.Field("breakNearCart").SetValue(false);
			Assert.True(Host.RunUntil(() => ai.currentState != CvAI.State.Carry, 30f));
			Assert.Equal(CvAI.State.Smash, ai.currentState);
			Vector3 apart = ai.enemy.Rigidbody.transform.position - cart.inCart.position;
			float distance = new Vector3(apart.x, 0f, apart.z).magnitude;
			Assert.InRange(distance, 4f, t.Field("breakAtDistance").GetValue<float>());
			Assert.True(Host.Logged("fumbling Valuable Vase"));
			Assert.True(Host.RunUntil(() => ai.currentState == CvAI.State.Carry, 20f));
			Assert.True(Host.Logged("knock 1: Valuable Vase"));
			Assert.True(vase.dollarValueCurrent < 1200f);
		}
		finally
		{
			CvPlugin.BreakChance.Value = CvPlugin.BreakChance.DefaultValue;
		}
	}

	// J6: an orb he knows of is picked up and smashed until it is destroyed.
	[Fact]
	public void OrbIsSmashedUntilDestroyed()
	{
		Host.NewLevel();
		LevelContent.AddPlayer("Watcher", new Vector3(-18f, 0f, -18f), local: true);
		EnemyValuable orb = LevelContent.AddOrb(new Vector3(12f, 0f, 12f));
		Host.Spawn(new Vector3(15f, 0f, 15f));
		Assert.True(Host.RunUntil(() => !orb, 60f));
		Assert.True(Host.Logged("smashing Enemy Valuable"));
	}
}
