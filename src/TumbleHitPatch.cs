using HarmonyLib;
using UnityEngine;

namespace CtrlV;

// A tumbling player's hurt collider landing on a killer is handed to its AI
// instead of hurting it the stock way.
[HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
internal static class TumbleHitPatch
{
    /// <summary>
    /// Only the tumble's own hurtCollider hitting an enemy with a CvAI is intercepted. It skips the
    /// stock method and returns false. Every other case runs the original.
    /// </summary>
    [HarmonyPrefix]
    static bool Prefix(HurtCollider __instance, Enemy _enemy, ref bool __result)
    {
        if (!_enemy || !_enemy.EnemyParent)
            return true;
        var ai = _enemy.EnemyParent.GetComponentInChildren<CvAI>(true);
        if (!ai)
            return true;

        var tumble = __instance.GetComponentInParent<PlayerTumble>();
        if (!tumble || tumble.hurtCollider != __instance)
            return true;

        ai.OnTumbleHit(tumble, __instance, __instance.transform.position);
        __result = false;
        return false;
    }
}
