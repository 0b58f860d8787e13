/*
 * Plans collision-free paths for lifting a physics object, using box casts against the Default
 * layer with a box slightly smaller than the object's collider bounds. Plan first tries the
 * straight way to the hold point. Failing that, it tests six first points around the object, each
 * followed by a direct move, a move at hold height or a move above the hold point, and ends with a
 * small unchecked nudge. StandSide picks the horizontal direction with the most room when the
 * space above the object is blocked.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CtrlV
{
    internal static class CvLift
    {
        /// <summary>
        /// Only colliders on the Default layer count as obstacles.
        /// </summary>
        private static readonly int Level = LayerMask.GetMask("Default");

        internal static Bounds BoundsOf(PhysGrabObject o)
        {
            // Without any enabled non-trigger collider, a 0.2 m box around centerPoint is used.
            Bounds b = new Bounds(o.centerPoint, Vector3.one * 0.2f);
            bool any = false;
            foreach (Collider c in o.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger)
                {
                    continue;
                }
                if (!any)
                {
                    b = c.bounds;
                    any = true;
                }
                else
                {
                    b.Encapsulate(c.bounds);
                }
            }
            return b;
        }

        private static Vector3 Half(Bounds b)
        {
            // A box of 85% of the object's size, with half-sizes of at least 4 cm.
            return Vector3.Max(b.extents * 0.85f, Vector3.one * 0.04f);
        }

        internal static bool Clear(Vector3 a, Vector3 b, Vector3 half)
        {
            Vector3 d = b - a;
            float dist = d.magnitude;
            // Moves under 1 cm count as clear, which also avoids dividing by zero.
            if (dist < 0.01f)
            {
                return true;
            }
            return !Physics.BoxCast(a, half, d / dist, Quaternion.identity, dist, Level, QueryTriggerInteraction.Ignore);
        }

        private static bool Fits(Vector3 p, Vector3 half)
        {
            return !Physics.CheckBox(p, half, Quaternion.identity, Level, QueryTriggerInteraction.Ignore);
        }

        // Waypoints that carry the object from where it rests to the hold point; empty when the straight way is clear.
        internal static List<Vector3> Plan(PhysGrabObject o, Vector3 hold, Vector3 holder)
        {
            List<Vector3> r = new List<Vector3>();
            Bounds b = BoundsOf(o);
            Vector3 half = Half(b);
            // The start is raised 3 cm above the bounds centre.
            Vector3 center = b.center + Vector3.up * 0.03f;
            if (Clear(center, hold, half))
            {
                return r;
            }
            Vector3 toward = Vector3.ProjectOnPlane(holder - center, Vector3.up);
            // When the holder is within 10 cm horizontally, world forward is used instead.
            toward = toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward;
            Vector3 across = Vector3.Cross(Vector3.up, toward);
            float clear = Mathf.Max(0.35f, b.extents.y + 0.2f);
            // An object with half-sizes of 0.3 gets a clearance of 0.5 and a reach of 0.55.
            float reach = Mathf.Max(0.4f, Mathf.Max(b.extents.x, b.extents.z) + 0.25f);
            Vector3[] ups =
            {
                center + Vector3.up * clear,
                center + (toward + Vector3.up).normalized * reach,
                center + toward * reach,
                center + toward * (reach * 1.6f),
                center + across * reach + Vector3.up * 0.15f,
                center - across * reach + Vector3.up * 0.15f,
            };
            foreach (Vector3 up in ups)
            {
                // A candidate needs room for the box and a clear way from the start.
                if (!Fits(up, half) || !Clear(center, up, half))
                {
                    continue;
                }
                if (Clear(up, hold, half))
                {
                    r.Add(up);
                    return r;
                }
                // Keeps the candidate's horizontal position at the hold height.
                Vector3 detour = new Vector3(up.x, hold.y, up.z);
                if (Fits(detour, half) && Clear(up, detour, half) && Clear(detour, hold, half))
                {
                    r.Add(up);
                    r.Add(detour);
                    return r;
                }
                // Stays at the candidate's height above the hold point.
                Vector3 aboveHold = new Vector3(hold.x, up.y, hold.z);
                if (Fits(aboveHold, half) && Clear(up, aboveHold, half) && Clear(aboveHold, hold, half))
                {
                    r.Add(up);
                    r.Add(aboveHold);
                    return r;
                }
            }
            // When no candidate works, one point 35 cm toward the holder and 20 cm up is returned
            // without checks.
            r.Add(center + toward * 0.35f + Vector3.up * 0.2f);
            return r;
        }

        internal static Vector3? StandSide(PhysGrabObject o)
        {
            Bounds b = BoundsOf(o);
            Vector3 half = Half(b);
            Vector3 center = b.center + Vector3.up * 0.03f;
            float reach = Mathf.Max(0.5f, b.extents.y + 0.35f);
            // Null when there is room straight up.
            if (Clear(center, center + Vector3.up * reach, half))
            {
                return null;
            }
            float best = -1f;
            Vector3? side = null;
            // Eight directions, 45° apart. Each box cast reaches 1.2 m, and a direction with no
            // hit scores the full 1.2.
            for (int i = 0; i < 8; i++)
            {
                Vector3 d = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                float got = 1.2f;
                if (Physics.BoxCast(center, half, d, out RaycastHit hit, Quaternion.identity, got, Level, QueryTriggerInteraction.Ignore))
                {
                    got = hit.distance;
                }
                if (got > best)
                {
                    best = got;
                    side = d;
                }
            }
            // The roomiest direction is used only if it has more than 0.35 m free.
            return best > 0.35f ? side : null;
        }
    }
}
