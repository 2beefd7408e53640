/*
 * Replaces a masked enemy's body with the Kaine model when the enemy copies a player wearing the
 * Kaine suit. A postfix on the API's SetReplacement attaches KaineMaskedVisual. That component
 * waits two frames and makes sure the enemy's source animator has a controller through
 * MaskedControllerRecovery. It then builds and scales the model, hides the enemy's LOD renderers,
 * prior replacement and badges, and poses the model through KaineMaskedUpdater every LateUpdate
 * and before every camera render. Other patches keep the source animator running while bound, keep
 * the API's registry handling off enemies with the visual, and send suit changes and per-frame
 * refreshes to KaineMaskedTracker.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using ModelReplacement.AvatarBodyUpdater;
using ModelReplacement.Monobehaviors.Enemies;
using ModelReplacement.Scripts.Enemies;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace KaineSuit
{
    /// <summary>
    /// Harmony prefix on the game's routine that switches off an enemy's animator when it is not
    /// visible. Returning false skips that routine: when the enemy carries a bound Kaine visual,
    /// the visual keeps the source animator running instead. With no visual, or one not yet bound,
    /// true lets the game cull as usual.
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
        /// Resolves the target through reflection, first the type by its full name in the assembly
        /// that defines MaskedReplacementBase, then the method by name.
        /// </summary>
        static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(
                typeof(MaskedReplacementBase).Assembly.GetType("ModelReplacement.Patches.MaskedPlayerEnemyPatch"),
                "ManageRegistryBodyReplacements");
        }

        [HarmonyPrefix]
        static bool Before(ref EnemyAI __0)
        {
            // Skips the registry handling only when the first argument is a live enemy carrying a
            // KaineMaskedVisual. For a null or destroyed enemy, or one without the visual, the
            // original runs.
            return !__0 || !__0.GetComponent<KaineMaskedVisual>();
        }
    }

    [HarmonyPatch(typeof(MaskedReplacementBase), "SetReplacement")]
    static class KaineMaskedPlayerSourcePatch
    {
        [HarmonyPostfix]
        static void After(MaskedReplacementBase __instance, PlayerControllerB __0)
        {
            // Acts only when the player argument is live and its current replacement is a
            // KaineBody; any other suit leaves the masked enemy to the API's own replacement.
            BodyReplacementBase replacement;
            if (!__0 || !ModelReplacementAPI.GetPlayerModelReplacement(__0, out replacement) ||
                !(replacement is KaineBody)) return;
            MaskedPlayerEnemy masked = __instance.GetComponent<MaskedPlayerEnemy>();
            if (!masked) return;
            KaineMaskedVisual visual = masked.GetComponent<KaineMaskedVisual>();
            // An existing visual is reused rather than duplicated; Initialize returns at once when
            // that visual already has a model or has failed.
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
            // Out-of-range indexes never reach the tracker: with 5 unlockables, index 5 or -1
            // returns here. Nothing happens before StartOfRound exists.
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
            // Runs after every LateUpdate of each masked enemy, whether or not it has a Kaine
            // visual.
            KaineMaskedTracker.Get(__instance).Refresh();
        }
    }

    /// <summary>
    /// An execution order of 10000 puts this LateUpdate after scripts with lower order, so the
    /// model's position and pose are set after those scripts have moved the enemy in the same
    /// frame.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class KaineMaskedVisual : MonoBehaviour
    {
        /// <summary>
        /// The label prefixes this visual's recovery log lines.
        /// </summary>
        private readonly MaskedControllerRecovery recovery = new MaskedControllerRecovery("KAINE_MASKED");
        private MaskedBadgeMaterials badges;
        private MaskedPlayerEnemy enemy;
        private GameObject model;
        private KaineMaskedUpdater updater;
        private Renderer[] originals;
        /// <summary>
        /// Parallel to originals: index i holds renderer i's forceRenderingOff from before the
        /// bind, for OnDestroy to put back.
        /// </summary>
        private bool[] previousForceOff;
        /// <summary>
        /// The enemy's own replacement component and its model, kept with their enabled and active
        /// states from before the bind so OnDestroy can restore them.
        /// </summary>
        private MaskedReplacementBase prior;
        private GameObject priorModel;
        /// <summary>
        /// failed stops every later Initialize call once a bind attempt has thrown.
        /// </summary>
        private bool priorEnabled, priorModelActive, failed;
        /// <summary>
        /// Private fields of MaskedPlayerEnemy, read through reflection in SyncRecoveredState.
        /// </summary>
        private static readonly FieldInfo runningState = AccessTools.Field(typeof(MaskedPlayerEnemy), "running");
        private static readonly FieldInfo crouchingState = AccessTools.Field(typeof(MaskedPlayerEnemy), "crouching");
        private static readonly FieldInfo handsState = AccessTools.Field(typeof(MaskedPlayerEnemy), "handsOut");
        private static readonly FieldInfo killingState = AccessTools.Field(typeof(MaskedPlayerEnemy), "inKillAnimation");
        private SkinnedMeshRenderer[] skins;
        private Material[] converted;
        private Animator sourceAnimator, targetAnimator;
        private AnimatorCullingMode previousCulling;
        /// <summary>
        /// Stays -1 until the first Initialize call sets the earliest frame on which binding may
        /// proceed.
        /// </summary>
        private int bindAfterFrame = -1;

        /// <summary>
        /// Hook for the recovery helper. After a controller is restored and rebound, the animator's
        /// Bool parameters hold their defaults, so each one named here is copied from the enemy's
        /// matching private field, and Dead from isEnemyDead. Non-Bool and unlisted parameters are
        /// left as they are.
        /// </summary>
        private void SyncRecoveredState(Animator animator)
        {
            if (!enemy) return;
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter.type != AnimatorControllerParameterType.Bool) continue;
                FieldInfo field = null;
                switch (parameter.name)
                {
                    case "HandsOut": field = handsState; break;
                    case "Running": field = runningState; break;
                    case "Crouching": field = crouchingState; break;
                    case "killing": field = killingState; break;
                    case "Dead":
                        animator.SetBool(parameter.name, enemy.isEnemyDead);
                        break;
                }
                if (field != null) animator.SetBool(parameter.name, (bool)field.GetValue(enemy));
            }
        }

        /// <summary>
        /// True only while this component is active and enabled and both a model and an updater
        /// exist; otherwise the visibility patch falls back to the game's culling.
        /// </summary>
        internal bool HasBoundModel
        {
            get { return isActiveAndEnabled && model && updater != null; }
        }

        /// <summary>
        /// Each call checks again that the source still has a controller before MaskedSkinning
        /// keeps it animating; before a bind sets sourceAnimator it does nothing.
        /// </summary>
        internal void KeepSourceAnimating()
        {
            if (sourceAnimator)
            {
                recovery.Ensure(enemy.gameObject, sourceAnimator);
                MaskedSkinning.KeepSourceAnimating(sourceAnimator);
            }
        }

        /// <summary>
        /// Hands the enemy's object, animation container, LOD0 renderer and creature animator to
        /// HoldPlacement.MaskedAnimator and returns the animator it picks.
        /// </summary>
        internal static Animator FindSourceAnimator(MaskedPlayerEnemy target)
        {
            return HoldPlacement.MaskedAnimator(
                target.gameObject,
                target.animationContainer,
                target.rendererLOD0,
                target.creatureAnimator);
        }

        /// <summary>
        /// Called from the SetReplacement patch, then by LateUpdate each frame until a model is
        /// bound or binding fails. Controllers are remembered in order, the enemy's current source
        /// first and the prefab's animator after it as a fallback, which Ensure tries only when
        /// earlier ones are gone.
        /// </summary>
        internal void Initialize(MaskedPlayerEnemy target)
        {
            // Once a model exists or a bind has failed, further calls do nothing.
            if (model || failed) return;
            // Do not mutate the real body until its source animator has been
            // recovered.  Remember its controllers first and wait a few frames.
            if (!enemy)
            {
                enemy = target;
                recovery.OnRecovered = SyncRecoveredState;
                // E.g. a first call on frame 100 sets 102; calls on frames 100 and 101 return
                // below, and frame 102 goes on to bind.
                bindAfterFrame = Time.frameCount + 2;
                recovery.Remember(FindSourceAnimator(target));
                if (target.enemyType && target.enemyType.enemyPrefab)
                    recovery.Remember(target.enemyType.enemyPrefab
                        .GetComponentInChildren<Animator>(true));
            }
            if (Time.frameCount < bindAfterFrame || !target.creatureAnimator) return;
            Animator source = FindSourceAnimator(target);
            // With no source animator, or none whose controller can be restored, it returns
            // without a model and LateUpdate tries again next frame.
            if (!source || !recovery.Ensure(target.gameObject, source)) return;
            try
            {
                model = Instantiate(Plugin.Prefab);
                model.name = "Kaine (Masked)";
                model.SetActive(true);
                skins = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                // Each throw in this block lands in the catch, which marks the bind as failed.
                if (skins.Length == 0) throw new Exception("Kaine has no skinned meshes");
                Bounds bounds = skins[0].bounds;
                foreach (SkinnedMeshRenderer skin in skins) bounds.Encapsulate(skin.bounds);
                if (bounds.extents.y < .001f) throw new Exception("Kaine bounds invalid");
                // extents.y is half the height, so the model is scaled to a 1.465 half height,
                // then by BodyScale. E.g. extents 0.9 gives 1.465 / 0.9 × 0.8808894 ≈ 1.434 times
                // OriginalScale. The same BodyScale is passed as rootScale below.
                model.transform.localScale = Plugin.OriginalScale * (1.465f / bounds.extents.y) * Plugin.BodyScale;
                // The materials built from the enemy's body material are kept so OnDestroy can
                // destroy them.
                converted = SuitMaterials.Apply(model, enemy.rendererLOD0.sharedMaterial);
                model.transform.position = enemy.transform.position;
                model.transform.rotation = enemy.transform.rotation;
                Animator animator = model.GetComponentInChildren<Animator>();
                MaskedSkinning.Initialize(animator);
                OffsetBuilder offsets = animator.GetComponent<OffsetBuilder>();
                if (!offsets) throw new Exception("Kaine OffsetBuilder missing");
                offsets.rootScale = Vector3.one * Plugin.BodyScale;
                // When the prefab gives no item holder, one is made under the right hand bone;
                // worldPositionStays false puts it at the hand's own origin.
                if (!offsets.itemHolder)
                {
                    offsets.itemHolder = new GameObject("MaskedItemHolder");
                    offsets.itemHolder.transform.SetParent(
                        animator.GetBoneTransform(HumanBodyBones.RightHand), false);
                }
                // These three LOD renderers are hidden each LateUpdate; a missing one keeps false
                // in previousForceOff and is skipped everywhere.
                originals = new Renderer[] { enemy.rendererLOD0, enemy.rendererLOD1, enemy.rendererLOD2 };
                previousForceOff = new bool[originals.Length];
                for (int i = 0; i < originals.Length; ++i)
                {
                    if (originals[i]) previousForceOff[i] = originals[i].forceRenderingOff;
                }
                // The replacement already on the enemy is disabled. Its model, read from the
                // replacementModel field through reflection, is hidden, and both earlier states
                // are saved.
                prior = enemy.GetComponent<MaskedReplacementBase>();
                if (prior)
                {
                    priorEnabled = prior.enabled;
                    prior.enabled = false;
                    FieldInfo priorField = typeof(MaskedReplacementBase).GetField("replacementModel",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    priorModel = priorField != null ? priorField.GetValue(prior) as GameObject : null;
                    if (priorModel)
                    {
                        priorModelActive = priorModel.activeSelf;
                        priorModel.SetActive(false);
                    }
                }
                sourceAnimator = source;
                if (!sourceAnimator) throw new Exception("Masked source animator missing");
                // AlwaysAnimate keeps the source evaluating when off screen; the old mode is
                // restored in OnDestroy.
                previousCulling = sourceAnimator.cullingMode;
                sourceAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                updater = new KaineMaskedUpdater();
                updater.AssignModelReplacement(enemy.gameObject, model);
                targetAnimator = animator;
                MaskedSkinning.UseExternalPose(targetAnimator);
                // Every ancestor between a renderer and the model root is activated, because an
                // inactive parent would hide the renderer even while it is enabled; the renderer
                // also moves to layer 0 and is unhidden.
                foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
                {
                    for (Transform node = renderer.transform; node && node != model.transform; node = node.parent)
                        node.gameObject.SetActive(true);
                    renderer.gameObject.layer = 0;
                    renderer.enabled = true;
                    renderer.forceRenderingOff = false;
                    SkinnedMeshRenderer skin = renderer as SkinnedMeshRenderer;
                    if (skin) MaskedSkinning.Prepare(skin);
                }
                // Match the first visible frame before cameras can sample
                // the bind pose.
                updater.ApplyPose();
                // Badge hiding is optional: a throw here only logs and does not fail the bind.
                try { badges = new MaskedBadgeMaterials(enemy.gameObject); }
                catch (Exception x) { Debug.LogWarning("KAINE_MASKED_BADGE_SKIPPED: " + x.Message); }
                Debug.LogWarning("KAINE_MASKED_MODEL_READY: active-renderer model rooted at " + model.transform.position
                    + "; skins=" + model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length);
            }
            catch (Exception x)
            {
                // With failed set, Initialize never retries, and the tracker keeps the failure so it
                // adds no new visual after this one is gone. OnDestroy undoes whatever was already
                // changed, checking each piece for null.
                failed = true;
                KaineMaskedTracker.Get(enemy).bindFailed = true;
                Debug.LogException(x);
                Destroy(this);
            }
        }

        /// <summary>
        /// Until bound, the frame goes only to another Initialize attempt. Once bound, each frame
        /// makes the model follow the enemy, applies the pose and prepares every skin. It also
        /// hides the LOD renderers, the prior model and the badges again, because other code may
        /// switch them back on between frames.
        /// </summary>
        private void LateUpdate()
        {
            if (enemy && !model && !failed) { Initialize(enemy); return; }
            if (!enemy || !model || updater == null) return;
            KeepSourceAnimating();
            model.transform.position = enemy.transform.position;
            model.transform.rotation = enemy.transform.rotation;
            updater.ApplyPose();
            foreach (SkinnedMeshRenderer skin in skins) MaskedSkinning.Prepare(skin);
            foreach (Renderer renderer in originals) if (renderer) renderer.forceRenderingOff = true;
            if (priorModel) priorModel.SetActive(false);
            if (badges != null) badges.Hide();
        }

        /// <summary>
        /// Hooks the render pipeline's per-camera callbacks; OnDestroy removes both.
        /// </summary>
        private void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += BeforeRendering;
            RenderPipelineManager.endCameraRendering += AfterRendering;
        }

        /// <summary>
        /// Before each camera draws, the external-pose setting and the pose are applied again and
        /// the badges hidden again, so each camera draws the current pose even if it changed after
        /// LateUpdate.
        /// </summary>
        private void BeforeRendering(ScriptableRenderContext context, Camera camera)
        {
            if (!enemy || !model || updater == null) return;
            if (targetAnimator) MaskedSkinning.UseExternalPose(targetAnimator);
            updater.ApplyPose();
            if (badges != null) badges.Hide();
        }

        /// <summary>
        /// After each camera draws, the updater is told a render happened.
        /// </summary>
        private void AfterRendering(ScriptableRenderContext context, Camera camera)
        {
            if (updater != null) updater.ReportRender();
        }

        /// <summary>
        /// Undoes the bind in this order: badges, camera hooks, culling mode, converted materials,
        /// the model, the LOD renderers' saved flags, and last the prior replacement.
        /// </summary>
        private void OnDestroy()
        {
            if (badges != null) badges.Dispose();
            RenderPipelineManager.beginCameraRendering -= BeforeRendering;
            RenderPipelineManager.endCameraRendering -= AfterRendering;
            if (sourceAnimator) sourceAnimator.cullingMode = previousCulling;
            if (converted != null) foreach (Material material in converted) if (material) Destroy(material);
            if (model) Destroy(model);
            if (originals != null)
            {
                for (int i = 0; i < originals.Length; ++i)
                {
                    // Restore renderer exposure only.
                    if (originals[i]) originals[i].forceRenderingOff = previousForceOff[i];
                }
            }
            // The prior replacement gets back its saved enabled state, and its model its saved
            // active state.
            if (prior)
            {
                prior.enabled = priorEnabled;
                if (priorModel) priorModel.SetActive(priorModelActive);
            }
        }
    }

    /// <summary>
    /// Keeps the controllers seen on a masked enemy's animators and gives one back when the source
    /// animator loses its own, because without a controller the source stops moving.
    /// </summary>
    internal sealed class MaskedControllerRecovery
    {
        private readonly string label;
        /// <summary>
        /// Remembered controllers in the order first seen; Ensure tries them in that order.
        /// </summary>
        private readonly List<RuntimeAnimatorController> controllers = new List<RuntimeAnimatorController>();
        /// <summary>
        /// Called with the source right after a restore and Rebind; KaineMaskedVisual sets it to
        /// copy the enemy's state into the parameters.
        /// </summary>
        public Action<Animator> OnRecovered;

        internal MaskedControllerRecovery(string label)
        {
            this.label = label;
        }

        /// <summary>
        /// Keeps the animator's controller, if any. The first one kept is preferred and later ones
        /// are fallbacks; one already kept is not added again.
        /// </summary>
        internal void Remember(Animator animator)
        {
            // An animator that is null or has no controller adds nothing.
            if (!animator || !animator.runtimeAnimatorController) return;
            if (!controllers.Contains(animator.runtimeAnimatorController))
                controllers.Add(animator.runtimeAnimatorController);
        }

        /// <summary>
        /// Answers whether the source has a controller, giving it back the first remembered one
        /// when it lost its own, so binding can go on with a running animator.
        /// </summary>
        internal bool Ensure(GameObject owner, Animator source)
        {
            // A missing source gives false; one that still has a controller gives true and is left
            // unchanged.
            if (!source) return false;
            if (source.runtimeAnimatorController) return true;
            foreach (RuntimeAnimatorController controller in controllers)
            {
                // A destroyed controller is passed over for the next fallback.
                if (!controller) continue;
                source.runtimeAnimatorController = controller;
                // Rebind restarts the animator on the restored controller; the hook then sets its
                // parameters from the enemy.
                source.Rebind();
                OnRecovered?.Invoke(source);
                Debug.LogWarning(label + "_CONTROLLER_RECOVERED: " + owner.name + " controller=" + controller.name);
                return true;
            }
            // Reached when nothing was remembered or every remembered controller has been
            // destroyed.
            return false;
        }
    }

    /// <summary>
    /// Hides the enemy's badge renderers while the visual is shown and restores them afterwards,
    /// since the badges would otherwise float over the replacement model.
    /// </summary>
    internal sealed class MaskedBadgeMaterials
    {
        private readonly List<Renderer> renderers = new List<Renderer>();
        /// <summary>
        /// Parallel to renderers, index for index.
        /// </summary>
        private readonly List<bool> previousForceOff = new List<bool>();

        /// <summary>
        /// Finds every renderer under the enemy whose name holds "badge" in any case and keeps its
        /// forceRenderingOff for Dispose. Throws when there is none, which the caller logs as a
        /// skip.
        /// </summary>
        internal MaskedBadgeMaterials(GameObject enemy)
        {
            foreach (Renderer renderer in enemy.GetComponentsInChildren<Renderer>(true))
            {
                // E.g. names "BADGE" and "rank_Badge2" both match.
                if (!renderer.name.Contains("badge", StringComparison.OrdinalIgnoreCase)) continue;
                renderers.Add(renderer);
                previousForceOff.Add(renderer.forceRenderingOff);
            }
            if (renderers.Count == 0) throw new Exception("no badge renderers on " + enemy.name);
        }

        /// <summary>
        /// Forces each live badge off so it does not draw; called every frame because others may
        /// turn it back on.
        /// </summary>
        internal void Hide()
        {
            foreach (Renderer renderer in renderers)
                if (renderer) renderer.forceRenderingOff = true;
        }

        /// <summary>
        /// Puts each live badge's stored forceRenderingOff back, undoing Hide.
        /// </summary>
        internal void Dispose()
        {
            // Works by index because the two lists were filled together.
            for (int i = 0; i < renderers.Count; ++i)
                if (renderers[i]) renderers[i].forceRenderingOff = previousForceOff[i];
        }
    }
}
