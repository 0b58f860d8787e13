/*
 * Two Harmony prefixes. The first skips the enemy info text while the local grabber holds an enemy
 * that GrabDisguise reports as disguised. The second lets a whip's holder check pass when no
 * player is given and CvAI reports the whip held.
 */
using HarmonyLib;
using UnityEngine;

namespace CtrlV
{
    [HarmonyPatch(typeof(ItemInfoUI), "ItemInfoText")]
    internal static class GrabNamePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(bool enemy)
        {
            if (!enemy)
            {
                return true;
            }
            PhysGrabObject o = PhysGrabber.instance ? PhysGrabber.instance.grabbedPhysGrabObject : null;
            EnemyRigidbody grabbed = o ? o.GetComponentInParent<EnemyRigidbody>() : null;
            return !grabbed || !GrabDisguise.Disguised(grabbed.enemy);
        }
    }

    [HarmonyPatch(typeof(ItemMeleeWhip), "HolderValid")]
    internal static class WhipHolderPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ItemMeleeWhip __instance, PlayerAvatar _player, ref bool __result)
        {
            if (_player || !CvAI.WhipHeldByCtrlV(__instance))
            {
                return true;
            }
            // Returning false skips the original method, so the result stays true.
            __result = true;
            return false;
        }
    }
}
