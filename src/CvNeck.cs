using HarmonyLib;
using UnityEngine;

namespace CtrlV;

/// <summary>
/// Keeps a grabbable point on the back of his neck. Players holding it give
/// him some of their health.
/// </summary>
public class CvNeck : MonoBehaviour
{
	public CvAI ai;
	public StaticGrabObject grab;
	public Transform point;

	BoxCollider box;
	Collider shapeFrom;
	float timer;
	int lastGrabbers;
	CapsuleCollider bodyShape;

	void LateUpdate()
	{
		// The box is looked up from the point once and kept, so the point must carry a BoxCollider
		// for the neck to be grabbable at all.
		if (!box && point) box = point.GetComponent<BoxCollider>();
		if (!box || !grab) return;

		CvBody body = ai && ai.body ? ai.body : null;
		Rig rig = body != null ? body.rig : null;
		// The neck is grabbable only while his neck bone exists, he is visible, upright, not
		// stunned, and neither off nor despawning.
		bool live = rig != null && rig.neck && body.Visible && !body.Tumbling && ai.enemy && !ai.enemy.IsStunned() && ai.currentState != CvAI.State.Off && ai.currentState != CvAI.State.Despawn;

		if (live)
		{
			// The point sits at his neck, pushed just outside his own body.
			point.SetPositionAndRotation(OutsideBody(rig.neck.position), rig.neck.rotation);
			// Size the grabbing box to the real neck collider.
			if (rig.neckShape != shapeFrom)
			{
				shapeFrom = rig.neckShape;
				Shape(shapeFrom);
			}
		}
		// The box is only touched when its state changes.
		if (box.enabled != live) box.enabled = live;
		// When the neck stops being live, every holder is dropped, so nobody keeps a link to a
		// hidden or stunned body.
		if (!live) grab.playerGrabbing.Clear();

		Heal(live);
	}

	/// <summary>
	/// Pushes a point at his neck the rest of the way out of his own body.
	/// </summary>
	Vector3 OutsideBody(Vector3 p)
	{
		// The torso capsule is searched for once and cached.
		if (!bodyShape && ai.enemy && ai.enemy.Rigidbody)
		{
			// The biggest upright capsule is his torso.
			foreach (CapsuleCollider c in ai.enemy.Rigidbody.GetComponentsInChildren<CapsuleCollider>(true))
				if (c.direction == 1 && (!bodyShape || c.radius * c.height > bodyShape.radius * bodyShape.height)) bodyShape = c;
		}
		if (!bodyShape) return p;
		Vector3 center = bodyShape.transform.TransformPoint(bodyShape.center);
		// The larger horizontal scale is used, so the radius is never underestimated on an
		// unevenly scaled torso.
		float r = bodyShape.radius * Mathf.Max(bodyShape.transform.lossyScale.x, bodyShape.transform.lossyScale.z);
		Vector3 away = Vector3.ProjectOnPlane(p - center, Vector3.up);
		// With the neck straight above the torso centre there is no horizontal direction, so the
		// point goes behind him.
		if (away.sqrMagnitude < 0.0001f) away = -ai.transform.forward;
		if (away.magnitude >= r + 0.04f) return p;
		// The point keeps the neck height and sits 4 cm outside the torso; with r = 0.3 it lands
		// 0.34 from the torso axis.
		return new Vector3(center.x, p.y, center.z) + away.normalized * (r + 0.04f);
	}

	void Shape(Collider src)
	{
		if (!src) return;
		point.gameObject.layer = src.gameObject.layer;
		point.gameObject.tag = src.gameObject.tag;
		box.isTrigger = src.isTrigger;
		Vector3 s = src.transform.lossyScale;
		if (src is BoxCollider b)
		{
			box.center = b.center;
			// Box necks are scaled per axis but never smaller than 0.22 × 0.18 × 0.22, so a thin
			// neck stays easy to hit.
			box.size = Vector3.Max(Vector3.Scale(b.size, s), new Vector3(0.22f, 0.18f, 0.22f));
		}
		else if (src is SphereCollider sp)
		{
			box.center = sp.center;
			box.size = Vector3.one * sp.radius * 2f * Mathf.Max(s.x, s.y, s.z);
		}
		else if (src is CapsuleCollider cp)
		{
			box.center = cp.center;
			box.size = new Vector3(cp.radius * 2f, cp.height, cp.radius * 2f) * Mathf.Max(s.x, s.y, s.z);
		}
		StaticGrabObject srcGrab = src.GetComponent<StaticGrabObject>();
		if (srcGrab) grab.hoverText = srcGrab.hoverText;
		CvPlugin.Debug($"[Ctrl+V] neck grab ready: layer {LayerMask.LayerToName(point.gameObject.layer)}, tag {point.gameObject.tag}, size {box.size}, trigger {box.isTrigger}");
	}

	/// <summary>
	/// While a neck link holds him, each player holding it loses a little
	/// health each second and he gains it as health.
	/// </summary>
	void Heal(bool on)
	{
		if (grab.playerGrabbing.Count != lastGrabbers)
		{
			lastGrabbers = grab.playerGrabbing.Count;
			CvPlugin.Debug($"[Ctrl+V] neck held by {lastGrabbers}");
		}
		// Only the master client or a single player moves health, and the timer restarts whenever
		// nobody holds him, so a new grab waits a full second.
		if (!SemiFunc.IsMasterClientOrSingleplayer() || !on || grab.playerGrabbing.Count == 0)
		{
			timer = 0f;
			return;
		}
		timer += Time.deltaTime;
		if (timer < 1f) return;
		// The timer is reset rather than reduced, so there is at most one drain per second.
		timer = 0f;

		EnemyHealth health = ai.enemy.Health;
		// Drain stops at his maximum; with 100 max and 85 current, one holder gives 10, the next
		// 5, later ones nothing.
		int room = health.health - health.healthCurrent;
		foreach (PhysGrabber grabber in grab.playerGrabbing)
		{
			PlayerAvatar player = grabber ? grabber.playerAvatar : null;
			if (!player || !player.playerHealth) continue;
			int take = Mathf.Min(10, room);
			// Players at 10 health or less are never drained.
			if (take <= 0 || player.playerHealth.health <= 10) continue;
			room -= take;
			health.Heal(take);
			player.playerHealth.HurtOther(take, Vector3.zero, false, -1, true);
			player.HealedOther();
			CvPlugin.Debug($"[Ctrl+V] {player.playerName} gave him {take} health");
		}
		ai.SendHealthNow();
	}
}

// Aim a grab of his neck at the neck point's collider centre instead of the
// point the player grabbed for.
[HarmonyPatch(typeof(PhysGrabber), "StartGrabbingPhysObject")]
static class NeckGrabCenterPatch
{
	[HarmonyPostfix]
	static void Postfix(PhysGrabber __instance)
	{
		StaticGrabObject o = __instance.grabbedStaticGrabObject;
		if (!o || !o.GetComponent<CvNeck>() || !o.colliderTransform || !__instance.physGrabPoint) return;
		Vector3 point = o.colliderTransform.position;
		// Both the grab point and its local offset are moved, so the link stays on the collider
		// centre as he moves.
		__instance.physGrabPoint.position = point;
		if (__instance.grabbedObjectTransform) __instance.localGrabPosition = __instance.grabbedObjectTransform.InverseTransformPoint(point);
	}
}

[HarmonyPatch(typeof(StaticGrabObject), "GrabLink")]
static class NeckGrabLinkPatch
{
	[HarmonyPrefix]
	static void Prefix(StaticGrabObject __instance, ref Vector3 point)
	{
		// Runs before GrabLink, so the link is made at the collider centre.
		if (__instance.colliderTransform && __instance.GetComponent<CvNeck>()) point = __instance.colliderTransform.position;
	}
}
