/*
 * On the host only, every physics contact with a cart, entering or staying, is passed to the AI
 * with a contact point and the cart's speed.
 */
using UnityEngine;

namespace CtrlV;

// Host-side: reports carts that run into the killer to its AI.
public class CvCartHit : MonoBehaviour
{
    public CvAI ai;

    private void OnCollisionEnter(Collision c)
    {
        Hit(c);
    }

    private void OnCollisionStay(Collision c)
    {
        Hit(c);
    }

    private void Hit(Collision c)
    {
        if (!ai || !SemiFunc.IsMasterClientOrSingleplayer())
            return;
        var cart = c.collider ? c.collider.GetComponentInParent<PhysGrabCart>() : null;
        if (!cart)
            return;

        // Averages all contact points; with none, the cart collider's closest point to this body
        // is used.
        var point = Vector3.zero;
        int count = c.contactCount;
        for (int i = 0; i < count; i++)
            point += c.GetContact(i).point;
        point = count > 0 ? point / count : c.collider.ClosestPoint(transform.position);

        var obj = cart.GetComponent<PhysGrabObject>();
        var detector = obj ? obj.impactDetector : null;
        // Speed comes from the impact detector's stored velocity, falling back to the rigidbody's
        // when that is zero.
        float speed = detector ? detector.previousPreviousVelocityRaw.magnitude : 0f;
        if (speed <= 0f && obj && obj.rb)
            speed = obj.rb.linearVelocity.magnitude;

        ai.OnCartHit(cart, point, speed);
    }
}
