using UnityEngine;

namespace CtrlV;

/// <summary>
/// Lifts a walking enemy's body up a step that the nav agent walks over but the body would bump
/// into.
/// </summary>
internal static class StairAssist
{
    /// <summary>
    /// <paramref name="feet"/> is how far below the rigidbody centre his feet are;
    /// <paramref name="step"/> is the highest step he is lifted up.
    /// </summary>
    internal static void FixedTick(Enemy enemy, float feet, float step)
    {
        if (!enemy || !enemy.Rigidbody || !enemy.Rigidbody.rb || !enemy.NavMeshAgent)
        {
            return;
        }
        Rigidbody rb = enemy.Rigidbody.rb;
        Vector3 walk = Vector3.ProjectOnPlane(enemy.NavMeshAgent.AgentVelocity, Vector3.up);
        if (walk.sqrMagnitude < 0.04f)
        {
            return;
        }
        Vector3 dir = walk.normalized;
        Vector3 foot = rb.position + Vector3.down * feet;
        int mask = LayerMask.GetMask("Default");
        // Something just ahead of the feet, and nothing ahead above the step height: a step, not a
        // wall.
        if (!Physics.Raycast(foot + Vector3.up * 0.05f, dir, 0.5f, mask, QueryTriggerInteraction.Ignore)
            || Physics.Raycast(foot + Vector3.up * (step + 0.05f), dir, 0.5f, mask, QueryTriggerInteraction.Ignore))
        {
            return;
        }
        // The top of the step, found from above it.
        if (!Physics.Raycast(foot + dir * 0.45f + Vector3.up * (step + 0.05f), Vector3.down, out RaycastHit top, step + 0.05f, mask, QueryTriggerInteraction.Ignore))
        {
            return;
        }
        float rise = top.point.y - foot.y;
        if (rise <= 0.01f || rise > step)
        {
            return;
        }
        rb.position += Vector3.up * rise;
        if (rb.linearVelocity.y < 0f)
        {
            rb.linearVelocity = new Vector3(rb.linearVelocity.x, 0f, rb.linearVelocity.z);
        }
    }
}
