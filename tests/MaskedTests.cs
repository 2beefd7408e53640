/*
 * Tests the masked enemy's suit visual: how a suit ID selects it, how a tracker follows the
 * mimicked player's suit, how the visual binds its model to the enemy's animated skeleton, and how
 * removal or failure restores the enemy's renderers, animator and the model replacement API's own
 * masked model. Tests spawn enemies that mimic the scene player, advance frames, and count log
 * lines to show a step ran once or not at all. MaskedSuitSelection is tested on its own, without a
 * Scene.
 */
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using KaineSuit;
using ModelReplacement;
using ModelReplacement.AvatarBodyUpdater;
using ModelReplacement.Monobehaviors.Enemies;
using UnityEngine;
using Xunit;

namespace KaineSuit.Tests
{
    public class MaskedTests
    {
        /// <summary>
        /// A second body type registered under another suit, so an enemy copying it gets an API
        /// model that is not this suit's.
        /// </summary>
        sealed class OtherBody : BodyReplacementBase
        {
            protected override GameObject LoadAssetsAndReturnModel() => Plugin.Prefab;
        }

        static MaskedPlayerEnemy Spawn(Scene s) => MaskedPlayerEnemy.Spawn(s.Player, Vector3.zero);

        /// <summary>
        /// Finds the bound model by its root's name. SingleOrDefault gives null when none exists
        /// and throws if there are two, so a duplicate model also fails.
        /// </summary>
        static Animator Model() =>
            Object.FindObjectsOfType<Animator>().SingleOrDefault(a => a.transform.root.name == "Kaine (Masked)");

        [Fact]
        public void SetSuitAddsAndRemovesTheVisual()
        {
            using Scene s = new Scene();
            MaskedPlayerEnemy m = Spawn(s);
            // Choosing suit 1 adds the visual at once and logs the selection once.
            m.SetSuit(1);
            Assert.True(m.GetComponent<KaineMaskedVisual>());
            Assert.Equal(1, s.Count("KAINE_MASKED_SELECTED"));
            m.SetSuit(0);
            s.Frames(1);
            Assert.False(m.GetComponent<KaineMaskedVisual>());
        }

        [Fact]
        public void OnlySuitNamesHoldingKaineSelectTheVisual()
        {
            using Scene s = new Scene();
            // Adds five suits after the scene's existing ones, so their IDs follow those.
            foreach (string name in new[] { "Kaine Suit", "kaine_suit", "KAINE2", "Kai_Ne", "Kain" })
                s.Round.unlockablesList.unlockables.Add(
                    new UnlockableItem { unlockableName = name, suitMaterial = GameRig.LitMaterial(name) });
            // IDs 0 and 2 to 6 are tried on fresh enemies. The expected results show that case
            // does not matter, and that "Kai_Ne" matches while "Kain" and ID 0 do not.
            bool[] selected = new[] { 0, 2, 3, 4, 5, 6 }.Select(suit =>
            {
                MaskedPlayerEnemy m = Spawn(s);
                m.SetSuit(suit);
                return (bool)m.GetComponent<KaineMaskedVisual>();
            }).ToArray();
            Assert.Equal(new[] { false, true, true, true, true, false }, selected);
        }

        [Fact]
        public void TheMimickedPlayersSuitIsCheckedAtMostEveryQuarterSecond()
        {
            using Scene s = new Scene();
            // Not the API's registered name, so only the tracker can pick it up.
            s.Round.unlockablesList.unlockables.Add(
                new UnlockableItem { unlockableName = "Kaine Suit", suitMaterial = GameRig.LitMaterial("K") });
            MaskedPlayerEnemy m = Spawn(s);
            s.Frames(1);
            // The player changes suit after the enemy's first frame, so only the tracker can
            // notice it.
            s.Player.currentSuitID = 2;
            s.Frames(13);
            // Thirteen frames after the change are too few for the next check, but sixteen are
            // enough, which brackets the check interval.
            Assert.False(m.GetComponent<KaineMaskedVisual>());
            s.Frames(3);
            Assert.True(m.GetComponent<KaineMaskedVisual>());
        }

        [Fact]
        public void SuitSelectionFollowsTheGameThenThePlayer()
        {
            MaskedSuitSelection never = new MaskedSuitSelection();
            // With no SetSuit call, Resolve returns its second argument unchanged, -1 included.
            Assert.Equal(3, never.Resolve(7, 3));
            Assert.Equal(-1, never.Resolve(0, -1));

            MaskedSuitSelection early = new MaskedSuitSelection();
            // After SetSuit(1, 0, -1), Resolve keeps returning 1 while its second argument stays
            // 0, even on repeated calls.
            early.SetSuit(1, 0, -1);
            Assert.Equal(1, early.Resolve(7, 0));
            Assert.Equal(1, early.Resolve(7, 0));
            // Once the second argument changes to 2, and later 4, Resolve follows it and no longer
            // returns the set suit.
            Assert.Equal(2, early.Resolve(7, 2));
            Assert.Equal(4, early.Resolve(8, 4));
            // A new SetSuit whose last two arguments match the current ones wins again, giving 5.
            early.SetSuit(5, 7, 2);
            Assert.Equal(5, early.Resolve(7, 2));
        }

        [Fact]
        public void ACopyOfTheKaineBodyGetsTheVisualAndTheApiModelComesBack()
        {
            using Scene s = new Scene();
            s.Wear();
            MaskedPlayerEnemy m = Spawn(s);
            s.Frames(1);
            MaskedReplacementBase api = m.GetComponent<MaskedReplacementBase>();
            Assert.True(api);
            // The player wears the suit, so the enemy gets both the API's masked model and the
            // visual.
            Assert.True(m.GetComponent<KaineMaskedVisual>());
            // Added by the SetReplacement postfix, before the tracker ran.
            Assert.Equal(0, s.Count("KAINE_MASKED_SELECTED"));
            s.Frames(3);
            // After three frames the API component is disabled and its model hidden while the
            // visual shows.
            Assert.False(api.enabled || api.replacementModel.activeSelf);
            m.SetSuit(0);
            s.Frames(20);
            Assert.False(m.GetComponent<KaineMaskedVisual>());
            // Taking the suit away removes the visual and gives the API model back, enabled and
            // active.
            Assert.True(api.enabled && api.replacementModel.activeSelf);

            // A copy of another body gets no visual, also while the tracker waits.
            ModelReplacementAPI.RegisterSuitModelReplacement("Orange suit", typeof(OtherBody));
            s.Player.currentSuitID = 0;
            // An enemy spawned with no player to mimic gets one two frames later, with suit 0 now
            // registered to OtherBody.
            MaskedPlayerEnemy plain = MaskedPlayerEnemy.Spawn(null, Vector3.zero);
            s.Frames(2);
            plain.mimickingPlayer = s.Player;
            s.Frames(2);
            Assert.True(plain.GetComponent<MaskedReplacementBase>());
            Assert.False(plain.GetComponent<KaineMaskedVisual>());
        }

        [Fact]
        public void TheBoundModelFollowsTheEnemyAndRemovingItPutsEverythingBack()
        {
            using Scene s = new Scene();
            MaskedPlayerEnemy m = Spawn(s);
            // A non-default culling mode is set so the restore at the end can be checked.
            m.creatureAnimator.cullingMode = AnimatorCullingMode.CullCompletely;
            m.SetSuit(1);
            s.Frames(1);
            // The model does not exist one frame after the suit is chosen. Two frames later,
            // binding and model readiness have each been logged exactly once.
            Assert.Null(Model());
            s.Frames(2);
            Assert.Equal(1, s.Count("KAINE_MASKED_ANIMATION_BOUND"));
            Assert.Equal(1, s.Count("KAINE_MASKED_MODEL_READY"));
            Animator model = Model();
            Assert.NotNull(model);
            // All renderers of the enemy are captured now and must stay forced off while the model
            // shows.
            Renderer[] hidden = m.GetComponentsInChildren<Renderer>();
            Assert.All(hidden, r => Assert.True(r.forceRenderingOff));

            // With no camera the pose is applied once a frame, so a child linked before its parent shows.
            Object.FindObjectsOfType<Camera>().Single().enabled = false;
            // Rotates chest, upper arm and lower arm of the enemy's skeleton, each in its own
            // local frame.
            Transform chest = Scene.Bone(m.rendererLOD0, "spine.002");
            Transform upper = Scene.Bone(m.rendererLOD0, "arm.R_upper");
            Transform lower = Scene.Bone(m.rendererLOD0, "arm.R_lower");
            chest.localRotation = Quaternion.AngleAxis(20f, Vector3.right) * chest.localRotation;
            upper.localRotation = Quaternion.AngleAxis(40f, Vector3.forward) * upper.localRotation;
            lower.localRotation = Quaternion.AngleAxis(30f, Vector3.up) * lower.localRotation;
            s.Frames(1);
            Transform bone = model.GetBoneTransform(HumanBodyBones.RightLowerArm);
            Quaternion offset = bone.GetComponent<RotationOffset>().offset;
            // The suit's lower arm equals the enemy's lower arm rotation times that bone's
            // RotationOffset, within 0.1 degree.
            Assert.True(Quaternion.Angle(bone.rotation, lower.rotation * offset) < 0.1f);

            s.Frames(120);
            // Single requires exactly one pose check line in 120 frames. The number after "Delta="
            // is parsed with the invariant culture.
            string check = s.Log.Split('\n').Single(l => l.Contains("KAINE_MASKED_POSE_CHECK"));
            Assert.True(float.Parse(check.Split("Delta=")[1], CultureInfo.InvariantCulture) > 1f);

            m.SetSuit(0);
            s.Frames(1);
            Assert.False(m.GetComponent<KaineMaskedVisual>());
            Assert.Null(Model());
            // Removal restores everything: no visual, no model, renderers no longer forced off,
            // and the original culling mode back.
            Assert.All(hidden, r => Assert.False(r.forceRenderingOff));
            Assert.Equal(AnimatorCullingMode.CullCompletely, m.creatureAnimator.cullingMode);
        }

        [Fact]
        public void TooFewBoundBonesOrNoHipsFailAndPutEverythingBack()
        {
            using Scene s = new Scene();
            s.Wear();
            MaskedPlayerEnemy[] enemies = { Spawn(s), Spawn(s) };
            // Enemy 0 keeps only these five bone names. Every other bone gets a suffix so that it
            // no longer maps.
            string[] kept = { "spine", "spine.002", "spine.003", "arm.L_upper", "arm.R_upper" };
            foreach (Transform b in enemies[0].rendererLOD0.bones.Where(b => !kept.Contains(b.name)))
                b.name += "_x";
            // Enemy 1 loses its bone named spine, which is renamed hips.
            Scene.Bone(enemies[1].rendererLOD0, "spine").name = "hips";
            // Thirty frames give the tracker many chances to run.
            s.Frames(30);
            // Each enemy fails once; the tracker adds no new visual that would fail again.
            Assert.Equal(2, s.Count("Exception: Masked animated skeleton mapping incomplete"));
            Assert.Null(Model());
            foreach (MaskedPlayerEnemy m in enemies)
            {
                Assert.False(m.GetComponent<KaineMaskedVisual>());
                Assert.False(m.rendererLOD0.forceRenderingOff);
                MaskedReplacementBase api = m.GetComponent<MaskedReplacementBase>();
                // Each failed enemy is put back with no visual, its LOD0 renderer shown, and the
                // API model enabled and active.
                Assert.True(api.enabled && api.replacementModel.activeSelf);
            }
        }

        [Fact]
        public void ABoundEnemysSourceKeepsAnimatingAndGetsItsControllerBack()
        {
            using Scene s = new Scene();
            MaskedPlayerEnemy m = Spawn(s);
            m.SetSuit(1);
            MaskedPlayerEnemy plain = Spawn(s);
            s.Frames(3);
            // Disables the bound enemy's animator and sets it to full culling, as the game's own
            // culling might.
            m.creatureAnimator.enabled = false;
            m.creatureAnimator.cullingMode = AnimatorCullingMode.CullCompletely;
            // The game's Update, whose culling would stop the animator, with no LateUpdate after it.
            m.Update();
            // After Update alone, the bound enemy's animator is enabled again and set to always
            // animate, so the model keeps its source pose even while the enemy's renderers are
            // hidden.
            Assert.True(m.creatureAnimator.enabled);
            Assert.Equal(AnimatorCullingMode.AlwaysAnimate, m.creatureAnimator.cullingMode);

            // Sets the enemy's private running field by reflection, marks it dead, and clears its
            // animator controller.
            AccessTools.Field(typeof(MaskedPlayerEnemy), "running").SetValue(m, true);
            m.isEnemyDead = true;
            m.creatureAnimator.runtimeAnimatorController = null;
            // The unbound enemy's renderers are hidden by hand.
            foreach (Renderer r in plain.GetComponentsInChildren<Renderer>()) r.forceRenderingOff = true;
            s.Frames(1);
            Assert.NotNull(m.creatureAnimator.runtimeAnimatorController);
            // After one frame the bound enemy has a controller again, and its Running and Dead
            // parameters follow the enemy's state.
            Assert.True(m.creatureAnimator.GetBool("Running") && m.creatureAnimator.GetBool("Dead"));
            // The unbound enemy, with its renderers hidden, has its animator disabled, so the
            // restore applies only to bound enemies.
            Assert.False(plain.creatureAnimator.enabled);
        }

        [Fact]
        public void TheApiLeavesAnEnemyWithTheVisualAlone()
        {
            using Scene s = new Scene();
            s.Wear();
            MaskedPlayerEnemy kaine = Spawn(s);
            kaine.SetSuit(1);
            MaskedPlayerEnemy orange = Spawn(s);
            orange.SetSuit(0);
            s.Frames(5);
            Assert.False(kaine.GetComponent<MaskedReplacementBase>());
            // With the suit worn, only the enemy without the visual gets a MaskedReplacementBase
            // from the API.
            Assert.True(orange.GetComponent<MaskedReplacementBase>());
        }
    }
}
