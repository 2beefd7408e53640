/*
 * Drives a replacement model from a masked enemy's animated skeleton. AssignModelReplacement
 * builds the bindings once: it matches each mapped model bone to a source bone, first through the
 * source animator's humanoid mapping and then by normalized name, adds two spine bones by hand,
 * sorts the links parents first, and throws if fewer than 12 links or no hips were found.
 * UpdateModel then copies the source rotations each frame, places the hips at the source hips plus
 * the root offset, and runs the forearm, leg, thumb and finger helpers after that base pose.
 * ApplyPose and ReportRender let other code run the pose update and the one-time render log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModelReplacement;
using ModelReplacement.AvatarBodyUpdater;
using ModelReplacement.Scripts.Enemies;
using UnityEngine;

namespace KaineSuit
{
    internal sealed class KaineMaskedUpdater : MaskedAvatarUpdater
    {
        /// <summary>
        /// Filled and sorted in AssignModelReplacement, then applied every UpdateModel.
        /// </summary>
        private readonly MaskedPoseLinks links = new MaskedPoseLinks();
        private LegAlignment leftLeg, rightLeg;
        private FingerCurl[] fingers;
        private ThumbMotion leftThumb, rightThumb;
        /// <summary>
        /// Taken from the model bone named "spine"; UpdateModel moves targetHips to follow
        /// sourceHips in position, not only rotation.
        /// </summary>
        private Transform sourceHips, targetHips;
        private ForearmDeformation leftRoll, rightRoll;
        /// <summary>
        /// The probe fields come from the "arm.R_upper" binding; they stay unset when that bone is
        /// not mapped.
        /// </summary>
        private MaskedPoseProbe renderProbe;
        private Transform probeTarget;
        private Quaternion probeOffset;
        private Transform probeSource;
        /// <summary>
        /// Local rotation of the source upper arm at bind time, the baseline for the one-time
        /// motion check.
        /// </summary>
        private Quaternion initialSource;
        /// <summary>
        /// Time at which the motion check is logged, two seconds after binding.
        /// </summary>
        private float checkAt;
        private bool checkedMotion;

        public override void AssignModelReplacement(GameObject source, GameObject model)
        {
            // Runs first, before the helpers below that read replacementAnimator and
            // modelToAvatarBone.
            base.AssignModelReplacement(source, model);
            leftRoll = new ForearmDeformation(replacementAnimator, true);
            rightRoll = new ForearmDeformation(replacementAnimator, false);
            Animator sourceAnimator = KaineMaskedVisual.FindSourceAnimator(
                source.GetComponent<MaskedPlayerEnemy>());
            MaskedSkinning.DescribeSource("KAINE_MASKED", source,
                source.GetComponent<MaskedPlayerEnemy>().creatureAnimator, sourceAnimator);
            // Source bones by normalized name, from the animator hierarchy first and the LOD0
            // skin's bones second.
            Dictionary<string, Transform> sourceBones = MaskedPoseLinks.SourceBones(
                sourceAnimator, source.GetComponent<MaskedPlayerEnemy>().rendererLOD0.bones);
            fingers = FingerCurl.Create(replacementAnimator);
            // A thumb is driven only when both of its source bones exist; otherwise the field
            // stays null and UpdateModel skips it.
            if (sourceBones.ContainsKey("finger1.l") && sourceBones.ContainsKey("finger1.l.001"))
                leftThumb = new ThumbMotion(sourceBones["finger1.l"], sourceBones["finger1.l.001"],
                    replacementAnimator, true);
            if (sourceBones.ContainsKey("finger1.r") && sourceBones.ContainsKey("finger1.r.001"))
                rightThumb = new ThumbMotion(sourceBones["finger1.r"], sourceBones["finger1.r.001"],
                    replacementAnimator, false);
            // A leg needs thigh, shin and foot on the source side, or it is left out.
            if (sourceBones.ContainsKey("thigh.l") && sourceBones.ContainsKey("shin.l")
                && sourceBones.ContainsKey("foot.l"))
                leftLeg = new LegAlignment(replacementAnimator, true,
                    sourceBones["thigh.l"], sourceBones["shin.l"], sourceBones["foot.l"]);
            if (sourceBones.ContainsKey("thigh.r") && sourceBones.ContainsKey("shin.r")
                && sourceBones.ContainsKey("foot.r"))
                rightLeg = new LegAlignment(replacementAnimator, false,
                    sourceBones["thigh.r"], sourceBones["shin.r"], sourceBones["foot.r"]);
            // The keys are copied to a new list so the two spine names can be added without
            // changing the dictionary.
            var mapped = new List<string>(modelToAvatarBone.Keys);
            mapped.Add("spine.002");
            mapped.Add("spine.003");
            foreach (string modelBone in mapped)
            {
                Transform target = GetAvatarTransformFromBoneName(modelBone);
                if (!target) continue;
                HumanBodyBones bone;
                // "spine.002" always binds to Chest; "spine.003" binds to UpperChest only when the
                // source is humanoid and has that bone, and falls back to Chest otherwise. Every
                // other name needs an entry in modelToAvatarBone or is skipped.
                if (modelBone == "spine.002") bone = HumanBodyBones.Chest;
                else if (modelBone == "spine.003")
                    bone = sourceAnimator.isHuman && sourceAnimator.GetBoneTransform(HumanBodyBones.UpperChest)
                        ? HumanBodyBones.UpperChest : HumanBodyBones.Chest;
                else if (!modelToAvatarBone.TryGetValue(modelBone, out bone)) continue;
                Transform sourceBone = sourceAnimator.isHuman
                    ? sourceAnimator.GetBoneTransform(bone) : null;
                // Without a humanoid bone, the name is looked up instead, e.g. "arm.R_upper"
                // becomes "arm.r.upper".
                if (!sourceBone) sourceBones.TryGetValue(Normalize(modelBone), out sourceBone);
                if (!sourceBone) continue;
                // A RotationOffset on the target supplies the rest-pose correction; without one
                // the source rotation is copied as is.
                RotationOffset offset = target.GetComponent<RotationOffset>();
                links.Add(sourceBone, target, offset ? offset.offset : Quaternion.identity);
                if (modelBone == "spine")
                {
                    sourceHips = sourceBone;
                    targetHips = target;
                }
                if (modelBone == "arm.R_upper")
                {
                    probeSource = sourceBone;
                    probeTarget = target;
                    probeOffset = offset ? offset.offset : Quaternion.identity;
                }
            }
            // Sorting must come before the first Apply, or a child could be set before its parent
            // moves it.
            links.Sort();
            // For example, 11 links, or any count without a "spine" match, throws with that count
            // in the message.
            if (links.Count < 12 || !sourceHips)
                throw new Exception("Masked animated skeleton mapping incomplete: " + links.Count);
            // The probe counts skins that are inactive too, so its total covers the whole model.
            if (probeSource && probeTarget)
                renderProbe = new MaskedPoseProbe("KAINE_MASKED", probeSource, probeTarget,
                    probeOffset, model.GetComponentsInChildren<SkinnedMeshRenderer>(true));
            if (probeSource) initialSource = probeSource.localRotation;
            checkAt = Time.time + 2;
            Debug.LogWarning("KAINE_MASKED_ANIMATION_BOUND: " + links.Count + " bones on "
                + sourceAnimator.name
                + " enabled=" + sourceAnimator.enabled
                + " active=" + sourceAnimator.gameObject.activeInHierarchy
                + " controller=" + (sourceAnimator.runtimeAnimatorController
                    ? sourceAnimator.runtimeAnimatorController.name : "none"));
        }

        /// <summary>
        /// Counts the node and all its ancestors, so a scene root has depth 1 and its child depth
        /// 2.
        /// </summary>
        private static int Depth(Transform node)
        {
            int value = 0;
            for (; node; node = node.parent) ++value;
            return value;
        }

        /// <summary>
        /// Makes names comparable across rigs: "thigh_L" and "thigh.l" both become "thigh.l".
        /// </summary>
        private static string Normalize(string name)
        {
            return name.Replace('_', '.').ToLowerInvariant();
        }

        /// <summary>
        /// Order matters: rotations are copied first, then the hips are placed, then the helpers
        /// run on that pose.
        /// </summary>
        protected override void UpdateModel()
        {
            // Logs once how far the source upper arm has turned since binding, or -1 without that
            // bone; a value near 0 means the source did not animate.
            if (!checkedMotion && Time.time >= checkAt)
            {
                checkedMotion = true;
                Debug.LogWarning("KAINE_MASKED_POSE_CHECK: bindings=" + links.Count
                    + " sourceUpperArmLocalDelta="
                    + (probeSource ? Quaternion.Angle(initialSource, probeSource.localRotation) : -1));
            }
            links.Apply();
            if (sourceHips && targetHips)
                targetHips.position = sourceHips.position + sourceHips.TransformVector(rootPositionOffset);
            if (leftRoll != null) leftRoll.Update();
            if (rightRoll != null) rightRoll.Update();
            if (leftLeg != null) leftLeg.Update();
            if (rightLeg != null) rightLeg.Update();
            if (leftThumb != null) leftThumb.Update();
            if (rightThumb != null) rightThumb.Update();
            if (fingers != null) foreach (FingerCurl finger in fingers) finger.Update();
        }

        /// <summary>
        /// Lets a caller run the pose update itself, outside the base class's own schedule.
        /// </summary>
        internal void ApplyPose()
        {
            UpdateModel();
        }

        internal void ReportRender()
        {
            if (renderProbe != null) renderProbe.Report();
        }

        /// <summary>
        /// Source-to-target bone bindings, applied parents first so each target keeps the world
        /// rotation it was given after its parent has moved.
        /// </summary>
        private sealed class MaskedPoseLinks
        {
            private List<(Transform Source, Transform Target, Quaternion Offset)> links =
                new List<(Transform Source, Transform Target, Quaternion Offset)>();

            internal int Count
            {
                get { return links.Count; }
            }

            /// <summary>
            /// Keys each source bone by its normalized name. The animator's hierarchy comes first
            /// and the skin's bones only fill names it lacks, so the first bone found wins.
            /// </summary>
            internal static Dictionary<string, Transform> SourceBones(Animator animator, Transform[] bones)
            {
                var result = new Dictionary<string, Transform>();
                // A null animator or bone array adds nothing, and destroyed entries in the array
                // are skipped.
                if (animator)
                    foreach (Transform bone in animator.GetComponentsInChildren<Transform>(true))
                        result.TryAdd(Normalize(bone.name), bone);
                if (bones != null)
                    foreach (Transform bone in bones)
                        if (bone) result.TryAdd(Normalize(bone.name), bone);
                return result;
            }

            internal void Add(Transform source, Transform target, Quaternion offset)
            {
                links.Add((source, target, offset));
            }

            /// <summary>
            /// Orders the links parents before children by target depth, so Apply never moves a
            /// bone that an earlier link has already set.
            /// </summary>
            internal void Sort()
            {
                // OrderBy is stable, so links at the same depth keep the order they were added in.
                links = links.OrderBy(link => Depth(link.Target)).ToList();
            }

            /// <summary>
            /// Sets each target's world rotation to its source's times the offset, in sorted
            /// order, so the model takes the source pose.
            /// </summary>
            internal void Apply()
            {
                foreach (var link in links)
                {
                    // A destroyed bone on either side leaves that link out.
                    if (!link.Source || !link.Target) continue;
                    // The offset is multiplied on the right, so it turns the bone in the source
                    // bone's local frame.
                    link.Target.rotation = link.Source.rotation * link.Offset;
                }
            }
        }

        /// <summary>
        /// Logs once, after a camera has rendered, how far the drawn bone is from the source pose
        /// and how many skins draw, to show whether the rendered model really follows the enemy.
        /// </summary>
        private sealed class MaskedPoseProbe
        {
            private readonly string label;
            private readonly Transform source, target;
            private readonly Quaternion offset;
            /// <summary>
            /// Holds all skins found, including inactive ones; its Length is the total in the log
            /// line.
            /// </summary>
            private readonly SkinnedMeshRenderer[] skins;
            private bool reported;

            internal MaskedPoseProbe(string label, Transform source, Transform target,
                Quaternion offset, SkinnedMeshRenderer[] skins)
            {
                this.label = label;
                this.source = source;
                this.target = target;
                this.offset = offset;
                this.skins = skins;
            }

            /// <summary>
            /// Writes the probe line the first time it runs with both bones alive; later calls do
            /// nothing, so it does not flood the log every frame.
            /// </summary>
            internal void Report()
            {
                if (reported || !source || !target) return;
                reported = true;
                int drawn = 0;
                // Only a skin that is live, enabled, not forced off and active in the scene draws.
                foreach (SkinnedMeshRenderer skin in skins)
                    if (skin && skin.enabled && !skin.forceRenderingOff && skin.gameObject.activeInHierarchy)
                        ++drawn;
                // poseDelta is in degrees; near 0 means the drawn bone matches the source pose
                // with its offset.
                Debug.LogWarning(label + "_RENDER_PROBE: poseDelta="
                    + Quaternion.Angle(target.rotation, source.rotation * offset)
                    + " drawnSkins=" + drawn + "/" + skins.Length);
            }
        }
    }
}
