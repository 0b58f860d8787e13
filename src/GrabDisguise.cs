/*
 * An enemy counts as disguised while it carries CvAI and isn't stunned.
 */
using UnityEngine;

namespace CtrlV
{
    internal static class GrabDisguise
    {
        internal static bool Disguised(Enemy e)
        {
            return e && e.GetComponent<CvAI>() && !e.IsStunned();
        }
    }
}
