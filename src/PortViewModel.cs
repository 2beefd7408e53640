using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using ModelReplacement.Scripts.Player;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace KaineSuit;

/// <summary>
/// First-person view model updater that bends the suit's arms onto the game's
/// arm pose and drives forearm twist, thumbs and fingers from the source rig.
/// </summary>
public sealed class PortViewModelUpdater : ViewModelUpdater
{
    private Transform leftElbow, rightElbow, leftWrist, rightWrist;
    private Transform customLeftElbow, customRightElbow;
    private Transform leftIndex, leftLittle, rightIndex, rightLittle;
    private Transform customLeftIndex, customLeftLittle, customRightIndex, customRightLittle;
    private ForearmDeformation leftRoll, rightRoll;
    private ThumbMotion leftThumb, rightThumb;
    private PlayerFingerPose[] fingerPoses;
    private ArmReach leftReach, rightReach;

    public override void AssignViewModelReplacement(GameObject player, GameObject model)
    {
        base.AssignViewModelReplacement(player, model);

        if (!model)
        {
            return;
        }

        fingerPoses = PlayerFingerPose.Create(model.GetComponentInChildren<Animator>(), GetArmTransformFromBoneName);

        leftElbow = GetArmTransformFromBoneName("arm.L_lower");
        rightElbow = GetArmTransformFromBoneName("arm.R_lower");
        leftWrist = HandTransformLeft;
        rightWrist = HandTransformRight;

        customLeftElbow = GetViewModelTransformFromBoneName("arm.L_lower");
        customRightElbow = GetViewModelTransformFromBoneName("arm.R_lower");

        leftReach = new(GetViewModelTransformFromBoneName("arm.L_upper"), customLeftElbow,
            CustomHandTransformLeft, leftElbow, leftWrist);
        rightReach = new(GetViewModelTransformFromBoneName("arm.R_upper"), customRightElbow,
            CustomHandTransformRight, rightElbow, rightWrist);

        leftIndex = GetArmTransformFromBoneName("finger2.L");
        leftLittle = GetArmTransformFromBoneName("finger5.L");
        rightIndex = GetArmTransformFromBoneName("finger2.R");
        rightLittle = GetArmTransformFromBoneName("finger5.R");

        customLeftIndex = GetViewModelTransformFromBoneName("finger2.L");
        customLeftLittle = GetViewModelTransformFromBoneName("finger5.L");
        customRightIndex = GetViewModelTransformFromBoneName("finger2.R");
        customRightLittle = GetViewModelTransformFromBoneName("finger5.R");

        leftRoll = new(model.GetComponentInChildren<Animator>(), true);
        rightRoll = new(model.GetComponentInChildren<Animator>(), false);

        leftThumb = new(GetArmTransformFromBoneName("finger1.L"), GetArmTransformFromBoneName("finger1.L.001"),
            model.GetComponentInChildren<Animator>(), true);
        rightThumb = new(GetArmTransformFromBoneName("finger1.R"), GetArmTransformFromBoneName("finger1.R.001"),
            model.GetComponentInChildren<Animator>(), false);
    }

    protected override void UpdateViewModel()
    {
        base.UpdateViewModel();
        leftReach?.Update();
        rightReach?.Update();

        leftRoll?.Update();
        rightRoll?.Update();
        leftThumb?.Update();
        rightThumb?.Update();
        // fingerPoses stays null until a model has been assigned.
        if (fingerPoses != null)
        {
            foreach (PlayerFingerPose pose in fingerPoses)
            {
                pose.Update();
            }
        }
    }

    /// <summary>
    /// Offset from the stock palm to the suit's palm, averaged over both hands
    /// for two-handed items.
    /// </summary>
    internal Vector3 GripOffset(bool twoHanded)
    {
        // Difference between the suit's palm and the stock palm for the right hand. For one-handed
        // items this is the whole offset.
        Vector3 right = GripGeometry.Palm(CustomHandTransformRight,
                customRightIndex, customRightLittle)
            - GripGeometry.Palm(rightWrist, rightIndex, rightLittle);

        if (!twoHanded)
        {
            return right;
        }

        Vector3 left = GripGeometry.Palm(CustomHandTransformLeft,
                customLeftIndex, customLeftLittle)
            - GripGeometry.Palm(leftWrist, leftIndex, leftLittle);

        // Two-handed items use the mean. For example, right (0.02, 0, 0) and left (0, 0.04, 0)
        // give (0.01, 0.02, 0).
        return (right + left) * 0.5f;
    }
}

/// <summary>
/// Places held items at the suit's palm in first person instead of the base
/// item placement. Jetpacks keep the base placement.
/// </summary>
[HarmonyPatch(typeof(BodyReplacementBase), "UpdateItemTransform")]
internal static class PortItemGripPatch
{
    [HarmonyPrefix]
    private static bool Before(BodyReplacementBase __instance)
    {
        // Returning true runs the base UpdateItemTransform. Only a first-person KaineBody with
        // this updater and a view model gets the palm placement.
        if (__instance is not KaineBody body || !body || body.viewModelAvatar is not PortViewModelUpdater updater
            || !body.replacementViewModel
            || body.viewState.GetViewState() != ViewState.FirstPerson)
        {
            return true;
        }

        GrabbableObject item = body.heldItem;

        // The item must be parented, held by this body's controller, unpocketed and have
        // properties. Jetpacks fall through to the base placement.
        if (!item || !item.parentObject || item.playerHeldBy != body.controller || item.isPocketed
            || !item.itemProperties || item is JetpackItem)
        {
            return true;
        }

        body.ApplyGrip(item, updater.GripOffset(item.itemProperties.twoHandedAnimation));
        return false;
    }
}

internal static class GripGeometry
{
    internal static float CapsuleBottom(CharacterController capsule)
    {
        Transform t = capsule.transform;
        // A capsule shorter than twice its radius still reaches one radius below center. For a
        // center at world y 1, height 2, radius 0.5 and scale 1, the bottom is at 0. Only the y
        // scale magnitude counts.
        return t.TransformPoint(capsule.center).y
            - Mathf.Max(capsule.height * 0.5f, capsule.radius) * Mathf.Abs(t.lossyScale.y);
    }

    internal static Vector3 Palm(Transform wrist, Transform index, Transform little)
    {
        if (!index || !little)
        {
            return wrist.position;
        }

        // The palm is halfway between the wrist and the midpoint of the index and little bases. It
        // falls back to the wrist when either finger bone is missing.
        return Vector3.Lerp(wrist.position, (index.position + little.position) * 0.5f, 0.5f);
    }
}

/// <summary>
/// Transfers the source thumb's bend onto the suit's humanoid thumb as a
/// hinge rotation about the thumb's own bend axis.
/// </summary>
internal sealed class ThumbMotion
{
    private readonly Transform sourceRoot, sourceTip, root, middle, tip;
    private readonly Quaternion sourceRest, sourceToTarget, middleRest, tipRest;
    private readonly Vector3 bendAxis;

    internal static Quaternion SourceRootReference(bool left)
    {
        Quaternion target = left
            ? new Quaternion(-0.21466082f, 0.6048781f, 0.749175f, 0.16364832f)
            : new Quaternion(0.21466017f, 0.60487825f, 0.7491752f, -0.16364768f);
        Quaternion source = left
            ? new Quaternion(0.104095966f, 0.6751861f, 0.25973865f, 0.68251306f)
            : new Quaternion(-0.05024603f, 0.6675385f, 0.25531194f, -0.6976277f);
        return target * Quaternion.Inverse(source);
    }

    internal static Quaternion SourceTipReference(bool left) =>
        left ? new Quaternion(-0.32532394f, 0.6001865f, 0.7231043f, 0.10517379f)
             : new Quaternion(0.3253256f, 0.6001833f, 0.7231062f, -0.10517466f);

    internal ThumbMotion(Transform root, Transform end, Animator model, bool left)
    {
        sourceRoot = root;
        sourceTip = end;
        this.root = model.GetBoneTransform(left ? HumanBodyBones.LeftThumbProximal : HumanBodyBones.RightThumbProximal);
        middle = model.GetBoneTransform(left ? HumanBodyBones.LeftThumbIntermediate : HumanBodyBones.RightThumbIntermediate);
        tip = model.GetBoneTransform(left ? HumanBodyBones.LeftThumbDistal : HumanBodyBones.RightThumbDistal);

        if (!this.root || !middle || !tip)
        {
            return;
        }

        middleRest = middle.localRotation;
        tipRest = tip.localRotation;
        Quaternion sourceRootReference = SourceRootReference(left);
        // Tip reference relative to root reference; Update removes it so that pose reads as zero.
        sourceRest = Quaternion.Inverse(sourceRootReference) * SourceTipReference(left);
        // Ties the suit thumb root's world rotation at construction to the source root reference.
        // It is fixed for the life of this object.
        sourceToTarget = Quaternion.Inverse(this.root.rotation) * sourceRootReference;

        Vector3 axis = Vector3.Cross(middle.position - this.root.position,
            tip.position - middle.position);
        bendAxis = this.root.InverseTransformDirection(axis.normalized);

        // orient the bend axis so a positive fold turns the tip toward the index finger
        Transform index = model.GetBoneTransform(left ? HumanBodyBones.LeftIndexProximal : HumanBodyBones.RightIndexProximal);
        // If folding about the axis would carry the tip away from the index finger, the axis is
        // flipped. Without an index bone the sign is left as computed.
        if (index && Vector3.Dot(Vector3.Cross(this.root.TransformDirection(bendAxis), tip.position - this.root.position),
                index.position - tip.position) < 0f)
        {
            bendAxis = -bendAxis;
        }
    }

    internal void Update()
    {
        if (!sourceRoot || !sourceTip || !root || !middle || !tip)
        {
            return;
        }

        // Expresses the source tip relative to the source root and divides out the rest
        // relationship, so a source thumb at its reference pose yields identity and no flex.
        Quaternion delta = Quaternion.Inverse(sourceRoot.rotation) * sourceTip.rotation
            * Quaternion.Inverse(sourceRest);
        // Conjugating by sourceToTarget moves the source-space rotation into the suit thumb root's
        // frame, where bendAxis is defined.
        delta = sourceToTarget * delta * Quaternion.Inverse(sourceToTarget);

        float flex = Flex(delta, bendAxis);
        // Each frame restarts from the rest pose, so the hinge never accumulates across frames.
        middle.localRotation = middleRest;
        tip.localRotation = tipRest;
        Quaternion tipWorldRest = tip.rotation;

        Vector3 axis = root.TransformDirection(bendAxis);
        middle.rotation = Quaternion.AngleAxis(flex * 0.65f, axis) * middle.rotation;
        // tipWorldRest was read before the middle turned, so the tip's total world turn is flex,
        // not 1.65 times flex. Relative to the middle it keeps the remaining 35 percent.
        tip.rotation = Quaternion.AngleAxis(flex, axis) * tipWorldRest;
    }

    internal static float Flex(Quaternion delta, Vector3 axis)
    {
        axis.Normalize();
        float projection = Vector3.Dot(new Vector3(delta.x, delta.y, delta.z), axis);
        return Mathf.Clamp(Mathf.DeltaAngle(0f,
            2f * Mathf.Atan2(projection, delta.w) * Mathf.Rad2Deg), -10f, 80f);
    }
}

/// <summary>
/// Bends the suit's two-bone arm so its wrist reaches the source wrist with
/// the elbow pulled toward the source elbow, keeping the wrist's rotation.
/// </summary>
internal sealed class ArmReach
{
    private readonly Transform upper;
    private readonly Transform elbow;
    private readonly Transform wrist;
    private readonly Transform sourceElbow;
    private readonly Transform sourceWrist;
    private readonly Vector3 elbowRest, wristRest;

    internal ArmReach(Transform upper, Transform elbow, Transform wrist,
        Transform sourceElbow, Transform sourceWrist)
    {
        this.upper = upper;
        this.elbow = elbow;
        this.wrist = wrist;
        this.sourceElbow = sourceElbow;
        this.sourceWrist = sourceWrist;

        if (elbow)
        {
            elbowRest = elbow.localPosition;
        }

        if (wrist)
        {
            wristRest = wrist.localPosition;
        }
    }

    internal void Update()
    {
        if (!upper || !elbow || !wrist || !sourceElbow || !sourceWrist)
        {
            return;
        }

        // Solve rotates the upper arm and elbow, which would carry the wrist's rotation along. It
        // is saved here and restored after.
        Quaternion wristRotation = wrist.rotation;
        // Resetting local positions each frame keeps the bone lengths at rest, so Solve measures
        // the same lengths every time.
        elbow.localPosition = elbowRest;
        wrist.localPosition = wristRest;

        Solve(upper, elbow, wrist, sourceWrist.position, sourceElbow.position);
        wrist.rotation = wristRotation;
    }

    /// <summary>
    /// Two-bone IK, shoulder to wrist: the shoulder aims the elbow at its
    /// solved position on the side of the hint; the elbow then turns the
    /// wrist onto the clamped target.
    /// </summary>
    internal static void Solve(Transform upper, Transform elbow, Transform wrist,
        Vector3 target, Vector3 hint)
    {
        Vector3 shoulder = upper.position;

        float upperLength = Vector3.Distance(shoulder, elbow.position);
        float lowerLength = Vector3.Distance(elbow.position, wrist.position);

        // Zero-length bones would divide by zero below.
        if (upperLength < 1e-4f || lowerLength < 1e-4f)
        {
            return;
        }

        Vector3 toTarget = target - shoulder;

        if (toTarget.sqrMagnitude < 1e-7f)
        {
            return;
        }

        Vector3 direction = toTarget.normalized;
        // The clamp keeps a valid triangle. With 0.3 and 0.25 the reach stays within 0.0501 to
        // 0.5499, so a farther target leaves the arm straight and short of it.
        float reach = Mathf.Clamp(toTarget.magnitude,
            Mathf.Abs(upperLength - lowerLength) + 1e-4f, upperLength + lowerLength - 1e-4f);

        // The elbow bends toward the hint's offset from the chord. If that offset is near zero,
        // the current elbow is used. If that is also near zero, any perpendicular is used.
        Vector3 bend = Vector3.ProjectOnPlane(hint - shoulder, direction);

        if (bend.sqrMagnitude < 1e-6f)
        {
            bend = Vector3.ProjectOnPlane(elbow.position - shoulder, direction);
        }

        if (bend.sqrMagnitude < 1e-6f)
        {
            // Crossing with up fails when the chord is near vertical, so right is used instead.
            bend = Vector3.Cross(direction, Mathf.Abs(direction.y) < 0.9f ? Vector3.up : Vector3.right);
        }

        // Law of cosines places the elbow on the bend side of the chord
        float along = (upperLength * upperLength - lowerLength * lowerLength + reach * reach) / (2f * reach);
        float lateral = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
        Vector3 elbowTarget = shoulder + direction * along + bend.normalized * lateral;

        // The upper bone turns first, which moves the elbow and wrist. The elbow turn then uses
        // those new positions.
        upper.rotation = Quaternion.FromToRotation(
            elbow.position - shoulder, elbowTarget - shoulder) * upper.rotation;

        // Aims at the clamped point on the chord, not the raw target, so an out-of-reach wrist
        // stops on the line to the target.
        elbow.rotation = Quaternion.FromToRotation(
            wrist.position - elbow.position, shoulder + direction * reach - elbow.position) * elbow.rotation;
    }
}

/// <summary>
/// Spreads the hand's twist about the forearm over the forearm's two roll
/// bones: half on the middle one, all of it on the end one.
/// </summary>
internal sealed class ForearmDeformation
{
    private readonly Transform elbow, hand, middle, end;
    private readonly Quaternion handRest, middleRest, endRest;

    internal ForearmDeformation(Animator model, bool left)
    {
        elbow = model.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
        hand = model.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);

        if (!elbow || !hand)
        {
            return;
        }

        foreach (Transform child in elbow.GetComponentsInChildren<Transform>(true))
        {
            // GetComponentsInChildren also returns the elbow itself and deeper descendants,
            // including inactive ones. Only direct children are matched.
            if (child.parent != elbow)
            {
                continue;
            }

            // The names differ by side: the left arm uses sub_20 and sub_21, the right uses sub_10
            // and sub_11.
            if (child.name == (left ? "sub_20" : "sub_10"))
                middle = child;
            if (child.name == (left ? "sub_21" : "sub_11"))
                end = child;
        }

        // Hand rotation relative to the elbow at construction. Update measures the turn away from
        // this.
        handRest = Quaternion.Inverse(elbow.rotation) * hand.rotation;

        if (middle)
        {
            middleRest = middle.localRotation;
        }

        if (end)
        {
            endRest = end.localRotation;
        }
    }

    internal void Update()
    {
        if (!elbow || !hand)
        {
            return;
        }

        Vector3 axis = (hand.position - elbow.position).normalized;
        // World rotation from the rest hand, which follows the elbow, to the current hand. Only
        // its part about the forearm axis is kept.
        Quaternion delta = Twist(
            hand.rotation * Quaternion.Inverse(elbow.rotation * handRest), axis);

        if (middle)
        {
            middle.rotation = Quaternion.Slerp(Quaternion.identity, delta, 0.5f) * elbow.rotation * middleRest;
        }

        if (end)
        {
            end.rotation = delta * elbow.rotation * endRest;
        }
    }

    /// <summary>
    /// The rotation's component about axis: the projection of its vector
    /// part onto the axis, kept with its w, renormalized with a non-negative w.
    /// Falls back to identity when that component vanishes.
    /// </summary>
    internal static Quaternion Twist(Quaternion delta, Vector3 axis)
    {
        axis.Normalize();
        Vector3 vec = Vector3.Project(new Vector3(delta.x, delta.y, delta.z), axis);
        Quaternion twist = new(vec.x, vec.y, vec.z, delta.w);
        float magnitude = Mathf.Sqrt(twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w);

        // The component vanishes for a half turn about a perpendicular axis, where w and the
        // projection are both zero.
        if (magnitude < 1e-5f)
        {
            return Quaternion.identity;
        }

        twist = new Quaternion(twist.x / magnitude, twist.y / magnitude,
            twist.z / magnitude, twist.w / magnitude);

        // A negative w is flipped to the equal rotation with non-negative w. This keeps the angle
        // at most 180 degrees, so the half taken for the middle bone is the shorter half.
        return twist.w < 0f ? new Quaternion(-twist.x, -twist.y, -twist.z, -twist.w) : twist;
    }
}

internal static class HoldPlacement
{
    internal static Vector3 Position(Transform holder, Vector3 itemOffset, Vector3 palmOffset)
        => holder.position + holder.rotation * itemOffset + palmOffset;

    /// <summary>
    /// Picks the animator that drives a body: the declared one, else one with
    /// a controller above the body's bones, else the nearest one found around
    /// the body, the container or the root.
    /// </summary>
    internal static Animator MaskedAnimator(GameObject root, Transform container,
        Renderer body, Animator declared)
    {
        if (declared)
        {
            return declared;
        }

        if (body is SkinnedMeshRenderer skin)
        {
            foreach (Transform bone in skin.bones)
            {
                if (!bone) continue;
                Animator ancestor = bone.GetComponentInParent<Animator>();
                // Only an ancestor with a controller counts here. The later fallbacks accept any
                // animator.
                if (ancestor && ancestor.runtimeAnimatorController) return ancestor;
            }
        }

        if (body)
        {
            Animator onBody = body.GetComponentInParent<Animator>();
            if (onBody) return onBody;
        }

        if (container)
        {
            Animator inContainer = container.GetComponentInChildren<Animator>(true);
            if (inContainer) return inContainer;
        }

        return root ? root.GetComponentInChildren<Animator>(true) : null;
    }
}

/// <summary>
/// Aims the target's thigh and shin along the source leg's segments while
/// keeping the foot's world rotation.
/// </summary>
internal sealed class LegAlignment
{
    private readonly Transform upper, lower, foot, sourceUpper, sourceLower, sourceFoot;

    internal LegAlignment(Animator target, bool left,
        Transform sourceUpper, Transform sourceLower, Transform sourceFoot)
    {
        upper = target.GetBoneTransform(left ? HumanBodyBones.LeftUpperLeg : HumanBodyBones.RightUpperLeg);
        lower = target.GetBoneTransform(left ? HumanBodyBones.LeftLowerLeg : HumanBodyBones.RightLowerLeg);
        foot = target.GetBoneTransform(left ? HumanBodyBones.LeftFoot : HumanBodyBones.RightFoot);

        this.sourceUpper = sourceUpper;
        this.sourceLower = sourceLower;
        this.sourceFoot = sourceFoot;
    }

    internal void Update()
    {
        if (!upper || !lower || !foot || !sourceUpper || !sourceLower || !sourceFoot)
        {
            return;
        }

        // Aiming the thigh moves the shin and foot. The shin aim then uses the updated shin
        // position, and the foot rotation is restored last.
        Quaternion footRotation = foot.rotation;
        Aim(upper, lower, sourceLower.position - sourceUpper.position);
        Aim(lower, foot, sourceFoot.position - sourceLower.position);
        foot.rotation = footRotation;
    }

    /// <summary>
    /// Rotates joint so the segment to end runs along direction, keeping the
    /// joint position fixed.
    /// </summary>
    internal static void Aim(Transform joint, Transform end, Vector3 direction)
    {
        Vector3 current = end.position - joint.position;

        // FromToRotation has no defined result for zero-length vectors, so those are skipped.
        if (current.sqrMagnitude > 1e-7f && direction.sqrMagnitude > 1e-7f)
        {
            joint.rotation = Quaternion.FromToRotation(current, direction) * joint.rotation;
        }
    }
}

/// <summary>
/// Reduces a finger's middle-bone rotation to a hinge about an axis across
/// the finger and the palm normal, and spreads it over the middle and tip.
/// </summary>
internal sealed class FingerCurl
{
    private readonly Transform proximal, middle, tip;
    private readonly Quaternion middleRest, tipRest;
    private readonly Vector3 localAxis;

    internal FingerCurl(Transform middle, Transform tip)
        : this(middle, tip, Vector3.zero) { }

    internal FingerCurl(Transform middle, Transform tip, Vector3 palmNormal)
    {
        this.middle = middle;
        this.tip = tip;
        proximal = middle ? middle.parent : null;

        if (middle)
        {
            middleRest = middle.localRotation;
        }

        if (tip)
        {
            tipRest = tip.localRotation;
        }

        if (proximal && middle && tip)
        {
            // A zero palm normal makes this zero, and normalizing a zero vector stays zero.
            Vector3 axis = Vector3.Cross(tip.position - middle.position, palmNormal);
            localAxis = proximal.InverseTransformDirection(axis.normalized);
        }
    }

    internal void Update()
    {
        if (!proximal || !middle || !tip)
        {
            return;
        }

        Quaternion middleWorld = middle.rotation;
        Quaternion middleTarget = proximal.rotation * middleRest;
        Quaternion delta = middleWorld * Quaternion.Inverse(middleTarget);

        // localAxis is either unit length or zero. Zero comes from a zero palm normal. In that
        // case the middle moves 60 percent from rest toward its animated rotation, and the tip
        // keeps its rest local rotation on top of the full animated middle.
        if (localAxis.sqrMagnitude < 0.5f)
        {
            middle.localRotation = middleRest;
            tip.localRotation = tipRest;
            Quaternion tipWorld = middleWorld * tipRest;
            middle.rotation = Quaternion.Slerp(middle.rotation, middleWorld, 0.6f);
            tip.rotation = tipWorld;
            return;
        }

        Bend(delta);
    }

    /// <summary>
    /// Bends the finger from its rest pose by the hinge part of a world rotation about the finger's
    /// axis, so FingerCurl and PlayerFingerPose spread a bend the same way.
    /// </summary>
    internal void Bend(Quaternion delta)
    {
        if (!proximal || !middle || !tip)
        {
            return;
        }

        Quaternion middleTarget = proximal.rotation * middleRest;
        Vector3 axis = proximal.TransformDirection(localAxis);
        // A zero axis projects nothing, so the angle is 0 and the finger rests.
        float angle = Hinge(delta, axis);
        middle.localRotation = middleRest;
        tip.localRotation = tipRest;
        Quaternion tipWorldRest = tip.rotation;
        // The middle takes 60 percent of the hinge from its rest target. The tip takes the full
        // angle on its world rest, read before the middle turned.
        middle.rotation = Quaternion.AngleAxis(angle * 0.6f, axis) * middleTarget;
        tip.rotation = Quaternion.AngleAxis(angle, axis) * tipWorldRest;
    }

    internal static float Hinge(Quaternion delta, Vector3 axis)
    {
        axis.Normalize();
        float p = Vector3.Dot(new Vector3(delta.x, delta.y, delta.z), axis);
        return Mathf.Clamp(
            Mathf.DeltaAngle(0f, 2f * Mathf.Atan2(p, delta.w) * Mathf.Rad2Deg), -8f, 110f);
    }

    /// <summary>
    /// Curls for the index, middle, ring and little fingers of both hands,
    /// with the palm normal taken from the hand, index and little bones.
    /// </summary>
    internal static FingerCurl[] Create(Animator model)
    {
        List<FingerCurl> curl = new();

        foreach (string side in new[] { "Left", "Right" })
        {
            Transform hand = model.GetBoneTransform(side == "Left" ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
            Transform indexMeta = model.GetBoneTransform(side == "Left" ? HumanBodyBones.LeftIndexProximal : HumanBodyBones.RightIndexProximal);
            Transform littleMeta = model.GetBoneTransform(side == "Left" ? HumanBodyBones.LeftLittleProximal : HumanBodyBones.RightLittleProximal);

            Vector3 normal = hand && indexMeta && littleMeta
                ? Vector3.Cross(indexMeta.position - hand.position,
                    littleMeta.position - hand.position).normalized
                * (side == "Left" ? -1f : 1f)
                : Vector3.zero;

            foreach (string name in new[] { "Index", "Middle", "Ring", "Little" })
            {
                // Builds names such as LeftIndexIntermediate. The array order is left index to
                // little, then right.
                HumanBodyBones mid = (HumanBodyBones)Enum.Parse(typeof(HumanBodyBones), side + name + "Intermediate");
                HumanBodyBones end = (HumanBodyBones)Enum.Parse(typeof(HumanBodyBones), side + name + "Distal");
                curl.Add(new FingerCurl(
                    model.GetBoneTransform(mid), model.GetBoneTransform(end),
                    normal));
            }
        }

        return curl.ToArray();
    }
}

/// <summary>
/// Copies one game finger's bend onto the suit's finger through FingerCurl's hinge, so the suit's
/// fingers follow the player's grip instead of keeping their own pose.
/// </summary>
internal sealed class PlayerFingerPose
{
    private readonly Transform sourceBase, sourceJoint;
    private readonly FingerCurl curl;
    private readonly Quaternion sourceRest;

    private PlayerFingerPose(Transform sourceBase, Transform sourceJoint, FingerCurl curl)
    {
        this.sourceBase = sourceBase;
        this.sourceJoint = sourceJoint;
        this.curl = curl;

        // The game joint relative to its base at rest; Update divides it out so rest reads as zero.
        if (sourceBase && sourceJoint)
        {
            sourceRest = Quaternion.Inverse(sourceBase.rotation) * sourceJoint.rotation;
        }
    }

    /// <summary>
    /// Poses for FingerCurl's fingers, index to little of the left hand then the right, each from
    /// the game's finger2 to finger5 bones. Missing bones give idle poses instead of throwing.
    /// </summary>
    internal static PlayerFingerPose[] Create(Animator model, Func<string, Transform> gameBone)
    {
        // A missing model has no bones, so it gets no poses.
        if (!model)
        {
            return Array.Empty<PlayerFingerPose>();
        }

        FingerCurl[] curls = FingerCurl.Create(model);
        PlayerFingerPose[] poses = new PlayerFingerPose[curls.Length];

        for (int i = 0; i < curls.Length; i++)
        {
            // finger2 is the index and finger5 the little finger; finger1 is the thumb.
            string game = "finger" + (i % 4 + 2) + (i < 4 ? ".L" : ".R");
            poses[i] = new(gameBone(game), gameBone(game + ".001"), curls[i]);
        }

        return poses;
    }

    /// <summary>
    /// Bends the suit finger by the game finger's turn from its rest, taken as a world rotation so
    /// it meets the suit finger's axis as the two stand now, whichever way the player faces.
    /// </summary>
    internal void Update()
    {
        if (!sourceBase || !sourceJoint)
        {
            return;
        }

        curl.Bend(sourceJoint.rotation * Quaternion.Inverse(sourceBase.rotation * sourceRest));
    }
}

internal static class MaskedSkinning
{
    internal static void Initialize(Animator animator)
    {
        animator.runtimeAnimatorController = null;
        animator.enabled = true;
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        // Rebind after clearing the controller binds the animator to the current hierarchy with no
        // animation driving it.
        animator.Rebind();
    }

    internal static void KeepSourceAnimating(Animator source) {
        source.enabled = true;
        source.cullingMode = AnimatorCullingMode.AlwaysAnimate;
    }

    internal static void UseExternalPose(Animator animator)
    {
        // A disabled animator writes nothing, so poses set from outside are not overwritten.
        animator.enabled = false;
    }

    internal static void DescribeSource(string label, GameObject enemy, Animator declared, Animator selected)
    {
        Debug.LogWarning($"{label}_SOURCE_DRIVER: selected={Path(selected.transform)} id={selected.GetInstanceID()} declared={(declared ? declared.GetInstanceID() : 0)} human={selected.isHuman}");
        foreach (Animator candidate in enemy.GetComponentsInChildren<Animator>(true))
        {
            Debug.LogWarning($"{label}_SOURCE_CANDIDATE: {Path(candidate.transform)} id={candidate.GetInstanceID()} active={candidate.gameObject.activeInHierarchy} enabled={candidate.enabled} human={candidate.isHuman} controller={(candidate.runtimeAnimatorController ? candidate.runtimeAnimatorController.name : "none")}");
        }
    }

    internal static string Path(Transform t)
    {
        string value = t.name;
        // Walks at most five ancestors, giving up to six names joined by slashes.
        for (int depth = 0; t.parent && depth < 5; depth++) { t = t.parent; value = t.name + "/" + value; }
        return value;
    }

    internal static void Prepare(SkinnedMeshRenderer skin)
    {
        // Keeps skinning and bounds updated while off screen, and recomputes matrices on every
        // render.
        skin.updateWhenOffscreen = true;
        skin.forceMatrixRecalculationPerRender = true;
        skin.enabled = true;
        skin.forceRenderingOff = false;
    }
}
