using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using ModelReplacement.Monobehaviors.Enemies;
using UnityEngine;

namespace KaineSuit
{
    /// <summary>
    /// When a bound Kaine visual exists, the game's visibility culling is skipped and the source is
    /// kept animating instead.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAI), "DisableAnimatorWhenNotVisible")]
    static class KaineMaskedAnimationVisibility
    {
        [HarmonyPrefix]
        static bool Before(EnemyAI __instance)
        {
            KaineMaskedVisual visual = __instance.GetComponent<KaineMaskedVisual>();
            if (!visual || !visual.HasBoundModel) return true;
            visual.KeepSourceAnimating();
            return false;
        }
    }

    [HarmonyPatch]
    static class KaineMaskedRegistryGuard
    {
        /// <summary>
        /// The target is looked up by type and method name in the model replacement assembly.
        /// </summary>
        static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(
                typeof(MaskedReplacementBase).Assembly.GetType("ModelReplacement.Patches.MaskedPlayerEnemyPatch"),
                "ManageRegistryBodyReplacements");
        }

        /// <summary>
        /// Masked enemies carrying a Kaine visual are kept out of the API's own registry handling.
        /// </summary>
        [HarmonyPrefix]
        static bool Before(ref EnemyAI __0)
        {
            return !__0 || !__0.GetComponent<KaineMaskedVisual>();
        }
    }

    [HarmonyPatch(typeof(MaskedReplacementBase), "SetReplacement")]
    static class KaineMaskedPlayerSourcePatch
    {
        /// <summary>
        /// Acts only when the copied player wears the Kaine body. An existing visual is reused
        /// rather than added twice.
        /// </summary>
        [HarmonyPostfix]
        static void After(MaskedReplacementBase __instance, PlayerControllerB __0)
        {
            BodyReplacementBase replacement;
            if (!__0 || !ModelReplacementAPI.GetPlayerModelReplacement(__0, out replacement) ||
                !(replacement is KaineBody)) return;
            MaskedPlayerEnemy masked = __instance.GetComponent<MaskedPlayerEnemy>();
            if (!masked) return;
            KaineMaskedVisual visual = masked.GetComponent<KaineMaskedVisual>();
            if (!visual) visual = masked.gameObject.AddComponent<KaineMaskedVisual>();
            visual.Initialize(masked);
        }
    }

    [HarmonyPatch(typeof(MaskedPlayerEnemy), "SetSuit")]
    static class KaineMaskedSuitPatch
    {
        [HarmonyPostfix]
        static void After(MaskedPlayerEnemy __instance, int __0)
        {
            if (!StartOfRound.Instance) return;
            List<UnlockableItem> suits = StartOfRound.Instance.unlockablesList.unlockables;
            // Out-of-range suit indexes are ignored, so the tracker only receives indexes that
            // exist in the unlockables list.
            if (__0 < 0 || __0 >= suits.Count) return;
            KaineMaskedTracker.Get(__instance).SetSuit(__0);
        }
    }

    [HarmonyPatch(typeof(MaskedPlayerEnemy), "LateUpdate")]
    static class KaineMaskedLateAssignmentPatch
    {
        [HarmonyPostfix]
        static void After(MaskedPlayerEnemy __instance)
        {
            KaineMaskedTracker.Get(__instance).Refresh();
        }
    }
}
