// Stand-in for the engine's animation types (UnityEngine): a humanoid Avatar as a bone map, the
// Animator with its controller, parameters, culling mode and Rebind. It plays no clips: whoever
// moves the bones is the animation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest,
        Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm,
        LeftHand, RightHand, LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate,
        LeftIndexDistal, LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal,
        LeftRingIntermediate, LeftRingDistal, LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate,
        RightIndexDistal, RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal,
        RightRingIntermediate, RightRingDistal, RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public static class HumanTrait
    {
        /// <summary>The 55 human bone names in HumanBodyBones order, the finger bones with spaces.</summary>
        public static string[] BoneName { get; } = Enumerable.Range(0, (int)HumanBodyBones.LastBone)
            .Select(i => Spaced(((HumanBodyBones)i).ToString())).ToArray();

        static string Spaced(string name)
        {
            foreach (string part in new[] { "Thumb", "Index", "Middle", "Ring", "Little" })
                if (name.Contains(part))
                    return name.Replace(part, " " + part + " ");
            return name;
        }
    }

    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public sealed class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public bool defaultBool;
    }

    public sealed class RuntimeAnimatorController : Object
    {
        /// <summary>Stand-in: a controller with these parameters.</summary>
        public RuntimeAnimatorController(string name, params AnimatorControllerParameter[] parameters)
        {
            this.name = name;
            this.parameters = parameters;
        }

        internal AnimatorControllerParameter[] parameters;
    }

    /// <summary>A humanoid avatar maps human bones to the names of the transforms that carry them.</summary>
    public sealed class Avatar : Object
    {
        internal readonly Dictionary<HumanBodyBones, string> human;

        /// <summary>Stand-in: a humanoid avatar from a bone map, or a generic one when it is null.</summary>
        public Avatar(string name, Dictionary<HumanBodyBones, string> human)
        {
            this.name = name;
            this.human = human;
        }

        public bool isHuman => human != null;
        public bool isValid => human == null || human.ContainsKey(HumanBodyBones.Hips);
    }

    public sealed class Animator : Behaviour
    {
        public Avatar avatar;
        public RuntimeAnimatorController runtimeAnimatorController;
        public AnimatorCullingMode cullingMode;
        Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public bool isHuman => avatar && avatar.isHuman;

        public AnimatorControllerParameter[] parameters =>
            runtimeAnimatorController ? runtimeAnimatorController.parameters : new AnimatorControllerParameter[0];

        /// <summary>The transform under this animator that the avatar names for the bone.</summary>
        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            if (!isHuman || !avatar.human.TryGetValue(bone, out string boneName)) return null;
            return transform.Walk(true).FirstOrDefault(t => t.name == boneName);
        }

        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) =>
            bools.TryGetValue(name, out bool v) ? v : parameters.Any(p => p.name == name && p.defaultBool);

        /// <summary>Binds again to the current hierarchy: the parameters go back to their defaults.</summary>
        public void Rebind() => bools = new Dictionary<string, bool>();
    }
}

namespace UnityEngine.Animations
{
    /// <summary>Stand-in: the engine's animation namespace, imported by the plug-in.</summary>
    static class AnimationsNamespace { }
}
