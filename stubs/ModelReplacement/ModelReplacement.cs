// Stand-in for the model replacement API (ModelReplacement.*): the suit registry, the body
// replacement that loads a model for a player, poses it on the game's rig, makes its shadow, view
// model and dead body and places held items, and the masked-enemy replacement with its registry patch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;
using ModelReplacement.AvatarBodyUpdater;
using ModelReplacement.Monobehaviors.Enemies;
using ModelReplacement.Patches;
using ModelReplacement.Scripts.Enemies;
using ModelReplacement.Scripts.Player;
using UnityEngine;

namespace ModelReplacement
{
    public enum ViewState { None, ThirdPerson, FirstPerson }

    public sealed class ViewStateManager
    {
        readonly BodyReplacementBase body;

        internal ViewStateManager(BodyReplacementBase body) { this.body = body; }

        /// <summary>First person for the local living player, third person for everyone else.</summary>
        public ViewState GetViewState()
        {
            PlayerControllerB player = body.controller;
            if (!player) return ViewState.None;
            return StartOfRound.Instance && StartOfRound.Instance.localPlayerController == player && !player.isPlayerDead
                ? ViewState.FirstPerson : ViewState.ThirdPerson;
        }
    }

    /// <summary>
    /// The API's plug-in: it keeps the registry of suit names and body types, and each frame gives
    /// every player the body its suit asks for and hands each masked enemy to the registry patch.
    /// </summary>
    [BepInPlugin("meow.ModelReplacementAPI", "ModelReplacementAPI", "2.4.0")]
    public class ModelReplacementAPI : BaseUnityPlugin
    {
        static readonly Dictionary<string, Type> suits = new Dictionary<string, Type>();

        void Awake() { suits.Clear(); }

        public static void RegisterSuitModelReplacement(string suitNameToReplace, Type bodyReplacementType)
        {
            suits[suitNameToReplace.ToLowerInvariant()] = bodyReplacementType;
        }

        public static bool GetPlayerModelReplacement(PlayerControllerB player, out BodyReplacementBase modelReplacement)
        {
            modelReplacement = player ? player.GetComponent<BodyReplacementBase>() : null;
            return modelReplacement;
        }

        void Update()
        {
            foreach (PlayerControllerB player in FindObjectsOfType<PlayerControllerB>()) Manage(player);
            foreach (MaskedPlayerEnemy masked in FindObjectsOfType<MaskedPlayerEnemy>())
                MaskedPlayerEnemyPatch.ManageRegistryBodyReplacements(masked);
        }

        /// <summary>Removes a body the suit no longer asks for, and adds the one it asks for.</summary>
        static void Manage(PlayerControllerB player)
        {
            List<UnlockableItem> list = StartOfRound.Instance ? StartOfRound.Instance.unlockablesList.unlockables : null;
            Type wanted = null;
            if (list != null && player.currentSuitID >= 0 && player.currentSuitID < list.Count)
                suits.TryGetValue(list[player.currentSuitID].unlockableName.ToLowerInvariant(), out wanted);
            BodyReplacementBase current = player.GetComponent<BodyReplacementBase>();
            if (current && current.GetType() != wanted)
            {
                // The old body goes at the end of the frame; the new one comes in the next.
                current.enabled = false;
                Destroy(current);
            }
            else if (!current && wanted != null)
                player.gameObject.AddComponent(wanted);
        }
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public PlayerControllerB controller;
        public GameObject replacementModel;
        public GameObject replacementModelShadow;
        public GameObject replacementViewModel;
        public GameObject replacementDeadBody;
        public AvatarUpdater avatar;
        public ViewModelUpdater viewModelAvatar;
        public ViewStateManager viewState;

        public GrabbableObject heldItem => controller ? controller.currentlyHeldObjectServer : null;

        protected abstract GameObject LoadAssetsAndReturnModel();
        protected virtual AvatarUpdater GetAvatarUpdater() => new AvatarUpdater();
        protected virtual ViewModelUpdater GetViewModelUpdater() => new ViewModelUpdater();
        protected virtual void AddModelScripts() { }

        /// <summary>Loads the model, scales it by its OffsetBuilder, and makes its shadow and view model.</summary>
        protected virtual void Awake()
        {
            controller = GetComponent<PlayerControllerB>();
            viewState = new ViewStateManager(this);
            GameObject source = LoadAssetsAndReturnModel();
            replacementModel = Instantiate(source);
            replacementModel.name = source.name + "(Body)";
            OffsetBuilder offsets = replacementModel.GetComponentInChildren<OffsetBuilder>();
            if (offsets)
                replacementModel.transform.localScale = Vector3.Scale(replacementModel.transform.localScale, offsets.rootScale);
            avatar = GetAvatarUpdater();
            avatar.AssignModelReplacement(gameObject, replacementModel);
            AddModelScripts();
            replacementModelShadow = Instantiate(replacementModel);
            replacementModelShadow.name = source.name + "(Shadow)";
            if (offsets && offsets.GenerateViewModel)
            {
                replacementViewModel = Instantiate(replacementModel);
                replacementViewModel.name = source.name + "(ViewModel)";
                viewModelAvatar = GetViewModelUpdater();
                viewModelAvatar.AssignViewModelReplacement(gameObject, replacementViewModel);
            }
        }

        /// <summary>Poses the body, then the view model, makes the dead body on death, then places the held item.</summary>
        public virtual void LateUpdate()
        {
            if (!replacementModel) return;
            avatar.Update();
            if (viewModelAvatar != null && replacementViewModel) viewModelAvatar.Update();
            if (controller.isPlayerDead && controller.deadBody && !replacementDeadBody)
            {
                replacementDeadBody = Instantiate(replacementModel);
                replacementDeadBody.name = replacementModel.name.Replace("(Body)", "(DeadBody)");
                replacementDeadBody.transform.SetPositionAndRotation(controller.deadBody.transform.position, controller.deadBody.transform.rotation);
            }
            UpdateItemTransform();
        }

        /// <summary>The base placement: the held item at its parent with the item's own offsets.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateItemTransform()
        {
            GrabbableObject item = heldItem;
            if (!item || !item.parentObject || !item.itemProperties) return;
            Transform parent = item.parentObject;
            item.transform.rotation = parent.rotation * Quaternion.Euler(item.itemProperties.rotationOffset);
            item.transform.position = parent.position + parent.rotation * item.itemProperties.positionOffset;
        }

        protected virtual void OnDestroy()
        {
            foreach (GameObject model in new[] { replacementModel, replacementModelShadow, replacementViewModel, replacementDeadBody })
                if (model) Destroy(model);
        }
    }
}

namespace ModelReplacement.AvatarBodyUpdater
{
    public class OffsetBuilder : MonoBehaviour
    {
        public Vector3 rootPositionOffset = Vector3.zero;
        public Vector3 rootScale = Vector3.one;
        public GameObject itemHolder;
        public bool GenerateViewModel;
    }

    public class RotationOffset : MonoBehaviour
    {
        public Quaternion offset = Quaternion.identity;
    }

    /// <summary>
    /// Poses a model on the game's rig: each mapped model bone takes the game bone's world rotation
    /// times its RotationOffset, and the model's root stands at the player.
    /// </summary>
    public class AvatarUpdater
    {
        /// <summary>The game rig's bone names and the human bones they drive, parents first.</summary>
        public static readonly Dictionary<string, HumanBodyBones> modelToAvatarBone = Build();

        protected GameObject player;
        protected GameObject replacement;
        protected Animator replacementAnimator;
        protected Vector3 rootPositionOffset;
        Transform[] playerBones = new Transform[0];
        readonly List<(Transform game, Transform model, Quaternion offset)> pairs = new List<(Transform, Transform, Quaternion)>();

        static Dictionary<string, HumanBodyBones> Build()
        {
            Dictionary<string, HumanBodyBones> map = new Dictionary<string, HumanBodyBones> { ["spine"] = HumanBodyBones.Hips };
            string[] fingers = { "Thumb", "Index", "Middle", "Ring", "Little" };
            foreach ((string s, string side) in new[] { ("L", "Left"), ("R", "Right") })
            {
                map["arm." + s + "_upper"] = Enum.Parse<HumanBodyBones>(side + "UpperArm");
                map["arm." + s + "_lower"] = Enum.Parse<HumanBodyBones>(side + "LowerArm");
                map["hand." + s] = Enum.Parse<HumanBodyBones>(side + "Hand");
                for (int i = 0; i < 5; i++)
                {
                    map["finger" + (i + 1) + "." + s] = Enum.Parse<HumanBodyBones>(side + fingers[i] + "Proximal");
                    map["finger" + (i + 1) + "." + s + ".001"] = Enum.Parse<HumanBodyBones>(side + fingers[i] + "Intermediate");
                }
                map["thigh." + s] = Enum.Parse<HumanBodyBones>(side + "UpperLeg");
                map["shin." + s] = Enum.Parse<HumanBodyBones>(side + "LowerLeg");
                map["foot." + s] = Enum.Parse<HumanBodyBones>(side + "Foot");
            }
            return map;
        }

        /// <summary>The game rig's bones: a player's body renderer bones, else the source's transforms.</summary>
        internal static Transform[] RigOf(GameObject source, bool arms)
        {
            PlayerControllerB controller = source.GetComponent<PlayerControllerB>();
            if (controller) return (arms ? controller.thisPlayerModelArms : controller.thisPlayerModel).bones;
            return source.GetComponentsInChildren<Transform>(true);
        }

        internal static List<(Transform, Transform, Quaternion)> Pair(Func<string, Transform> game, Animator model)
        {
            List<(Transform, Transform, Quaternion)> result = new List<(Transform, Transform, Quaternion)>();
            foreach (KeyValuePair<string, HumanBodyBones> map in modelToAvatarBone)
            {
                Transform from = game(map.Key), to = model.GetBoneTransform(map.Value);
                if (!from || !to) continue;
                RotationOffset offset = to.GetComponent<RotationOffset>();
                result.Add((from, to, offset ? offset.offset : Quaternion.identity));
            }
            return result;
        }

        public virtual void AssignModelReplacement(GameObject player, GameObject replacement)
        {
            this.player = player;
            this.replacement = replacement;
            replacementAnimator = replacement.GetComponentInChildren<Animator>();
            OffsetBuilder offsets = replacementAnimator.GetComponent<OffsetBuilder>();
            rootPositionOffset = offsets ? offsets.rootPositionOffset : Vector3.zero;
            playerBones = RigOf(player, false);
            pairs.Clear();
            pairs.AddRange(Pair(GetPlayerTransformFromBoneName, replacementAnimator));
        }

        public void Update() => UpdateModel();

        protected virtual void UpdateModel()
        {
            if (!player || !replacement) return;
            Transform root = player.transform;
            replacement.transform.SetPositionAndRotation(root.position + root.rotation * rootPositionOffset, root.rotation);
            foreach ((Transform game, Transform model, Quaternion offset) in pairs)
                if (game && model) model.rotation = game.rotation * offset;
        }

        public Transform GetPlayerTransformFromBoneName(string boneName) =>
            playerBones.FirstOrDefault(b => b && b.name == boneName);

        /// <summary>The model's bone for a game bone name; spine.002 and spine.003 are its chests.</summary>
        public Transform GetAvatarTransformFromBoneName(string boneName)
        {
            if (boneName == "spine.002") return replacementAnimator.GetBoneTransform(HumanBodyBones.Chest);
            if (boneName == "spine.003") return replacementAnimator.GetBoneTransform(HumanBodyBones.UpperChest);
            return modelToAvatarBone.TryGetValue(boneName, out HumanBodyBones bone) ? replacementAnimator.GetBoneTransform(bone) : null;
        }
    }
}

namespace ModelReplacement.Scripts.Player
{
    /// <summary>Poses the view model on the game's first-person arms, as AvatarUpdater does the body.</summary>
    public class ViewModelUpdater
    {
        protected GameObject player;
        protected GameObject replacementViewModel;
        Animator viewModelAnimator;
        Transform[] armBones = new Transform[0];
        Transform armsRoot;
        List<(Transform game, Transform model, Quaternion offset)> pairs = new List<(Transform, Transform, Quaternion)>();

        public Transform HandTransformLeft => GetArmTransformFromBoneName("hand.L");
        public Transform HandTransformRight => GetArmTransformFromBoneName("hand.R");
        public Transform CustomHandTransformLeft => viewModelAnimator ? viewModelAnimator.GetBoneTransform(HumanBodyBones.LeftHand) : null;
        public Transform CustomHandTransformRight => viewModelAnimator ? viewModelAnimator.GetBoneTransform(HumanBodyBones.RightHand) : null;

        public virtual void AssignViewModelReplacement(GameObject player, GameObject viewModel)
        {
            this.player = player;
            replacementViewModel = viewModel;
            if (!viewModel) return;
            viewModelAnimator = viewModel.GetComponentInChildren<Animator>();
            armBones = AvatarUpdater.RigOf(player, true);
            PlayerControllerB controller = player.GetComponent<PlayerControllerB>();
            armsRoot = controller ? controller.thisPlayerModelArms.transform.parent : player.transform;
            pairs = AvatarUpdater.Pair(GetArmTransformFromBoneName, viewModelAnimator);
        }

        public void Update() => UpdateViewModel();

        protected virtual void UpdateViewModel()
        {
            if (!replacementViewModel || !armsRoot) return;
            replacementViewModel.transform.SetPositionAndRotation(armsRoot.position, armsRoot.rotation);
            foreach ((Transform game, Transform model, Quaternion offset) in pairs)
                if (game && model) model.rotation = game.rotation * offset;
        }

        public Transform GetArmTransformFromBoneName(string boneName) =>
            armBones.FirstOrDefault(b => b && b.name == boneName);

        public Transform GetViewModelTransformFromBoneName(string boneName) =>
            viewModelAnimator && AvatarUpdater.modelToAvatarBone.TryGetValue(boneName, out HumanBodyBones bone)
                ? viewModelAnimator.GetBoneTransform(bone) : null;
    }
}

namespace ModelReplacement.Scripts.Enemies
{
    /// <summary>An AvatarUpdater whose source is a masked enemy's own rig.</summary>
    public class MaskedAvatarUpdater : AvatarUpdater { }
}

namespace ModelReplacement.Monobehaviors.Enemies
{
    /// <summary>The API's own look for a masked enemy: a copy of the mimicked player's body on the enemy's rig.</summary>
    public class MaskedReplacementBase : MonoBehaviour
    {
        public GameObject replacementModel;
        MaskedAvatarUpdater avatar;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetReplacement(PlayerControllerB player)
        {
            if (!ModelReplacementAPI.GetPlayerModelReplacement(player, out BodyReplacementBase body) || !body.replacementModel) return;
            replacementModel = Instantiate(body.replacementModel);
            replacementModel.name = body.replacementModel.name.Replace("(Body)", "(MaskedReplacement)");
            avatar = new MaskedAvatarUpdater();
            avatar.AssignModelReplacement(gameObject, replacementModel);
        }

        void LateUpdate()
        {
            if (avatar != null) avatar.Update();
        }

        void OnDestroy()
        {
            if (replacementModel) Destroy(replacementModel);
        }
    }
}

namespace ModelReplacement.Patches
{
    public static class MaskedPlayerEnemyPatch
    {
        /// <summary>Gives a masked enemy that mimics a player with a registered body the API's masked replacement.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ManageRegistryBodyReplacements(EnemyAI __instance)
        {
            MaskedPlayerEnemy masked = __instance as MaskedPlayerEnemy;
            if (!masked || !masked.mimickingPlayer || masked.GetComponent<MaskedReplacementBase>()) return;
            if (!ModelReplacementAPI.GetPlayerModelReplacement(masked.mimickingPlayer, out _)) return;
            masked.gameObject.AddComponent<MaskedReplacementBase>().SetReplacement(masked.mimickingPlayer);
        }
    }
}

namespace ModelReplacement.Monobehaviors
{
    /// <summary>Stand-in: the API's namespace of components, imported by the plug-in.</summary>
    static class MonobehaviorsNamespace { }
}

namespace ModelReplacement.Scripts
{
    /// <summary>Stand-in: the API's namespace of scripts, imported by the plug-in.</summary>
    static class ScriptsNamespace { }
}
