/*
 * Loads the Kaine prefab from an asset bundle beside the plugin and checks that it has a valid
 * humanoid avatar. It then prepares the prefab asset in place with an OffsetBuilder and per-bone
 * RotationOffset components, so every instance made later carries them. Only after that does it
 * apply the assembly's Harmony patches and register KaineBody for the suit. KaineBody gives each
 * player a prefab copy, repairs the materials of each model it owns once, and holds the username
 * billboard above the model's highest vertex. GroundedAvatarUpdater runs arm, thumb, finger and
 * leg corrections after the base pose, then lifts the model so its lowest foot vertex rests on the
 * character controller's bottom.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Rendering;
using ModelReplacement;
using ModelReplacement.Monobehaviors;
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement.Scripts.Player;
using ModelReplacement.Scripts;
using System.IO;
using System.Reflection;
using ModelReplacement.Monobehaviors.Enemies;

/// <summary>
/// Kaine suit mod for Lethal Company.
///
/// This plugin loads an asset bundle at startup and registers a suit called "Kaine"
/// with the model replacement API. When a player wears this suit, the player body is
/// swapped for a new character and its materials are repaired.
/// </summary>
namespace KaineSuit
{
    [BepInPlugin("jalrinia.kaine.reincarnation", "Kaine Suit", "0.1.16")]
    [BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shared scale factor: used here as the OffsetBuilder root scale, and by the masked visual
        /// both as a size multiplier and as its own root scale.
        /// </summary>
        internal const float BodyScale = 0.8808894f;
        /// <summary>
        /// Set once in Awake and read by KaineBody and the masked visual; copies made with
        /// Instantiate carry every component Awake adds to it.
        /// </summary>
        internal static GameObject Prefab;
        /// <summary>
        /// The prefab's scale as loaded. KaineBody resets its copy to it, and the masked visual
        /// scales from it.
        /// </summary>
        internal static Vector3 OriginalScale;
        AssetBundle bundle;

        /// <summary>
        /// Every failed check throws before patching or suit registration, so a bad bundle leaves
        /// nothing half registered.
        /// </summary>
        void Awake()
        {
            // The bundle named kaineassets is read from the folder holding this plugin's assembly.
            bundle = AssetBundle.LoadFromFile(
                Path.Combine(Path.GetDirectoryName(Info.Location), "kaineassets"));
            if (!bundle) throw new Exception("Kaine asset bundle missing");

            Prefab = bundle.LoadAsset<GameObject>("Assets/Kaine/Kaine.prefab");
            if (!Prefab) throw new Exception("Kaine prefab missing");
            OriginalScale = Prefab.transform.localScale;
            // GetBoneTransform by HumanBodyBones is used below, so anything but a valid humanoid
            // avatar is refused.
            Animator source = Prefab.GetComponentInChildren<Animator>();
            if (!source || !source.isHuman || !source.avatar.isValid)
                throw new Exception("Kaine humanoid avatar invalid");
            // Added to the prefab asset in memory; the masked visual looks up this OffsetBuilder
            // on its instance's animator object and throws without it.
            ModelReplacement.AvatarBodyUpdater.OffsetBuilder offsets =
                source.gameObject.AddComponent<ModelReplacement.AvatarBodyUpdater.OffsetBuilder>();
            offsets.rootScale = Vector3.one * BodyScale;
            offsets.rootPositionOffset = Vector3.zero;
            offsets.GenerateViewModel = true;

            // Each call attaches one RotationOffset built from a pair of fixed rotations. Names
            // use HumanTrait.BoneName spelling, such as "Left Thumb Proximal", and Apply skips any
            // name not in that list.
            Apply(source, "LeftLowerArm",
                new Quaternion(-0.7046245f, 0.70844114f, 0.033515144f, -0.022199526f),
                new Quaternion(-0.0105037745f, -0.09538018f, 0.045421287f, 0.9943487f));
            Apply(source, "Head",
                new Quaternion(0.017403882f, 1.1210217E-07f, 5.5776555E-08f, 0.99984884f),
                new Quaternion(-0.0053172777f, 2.3251351E-07f, 5.1505566E-08f, 0.9999861f));
            Apply(source, "Left Thumb Proximal",
                new Quaternion(-0.21466082f, 0.6048781f, 0.749175f, 0.16364832f),
                new Quaternion(0.104095966f, 0.6751861f, 0.25973865f, 0.68251306f));
            Apply(source, "Hips",
                new Quaternion(-0.7071069f, 5.744918E-15f, -1.0986727E-14f, 0.70710677f),
                new Quaternion(-0.79081154f, 1.4592635E-07f, 1.885441E-07f, 0.6120598f));
            Apply(source, "LeftUpperArm",
                new Quaternion(0.7289471f, -0.68451166f, 0.0013474178f, 0.00886638f),
                new Quaternion(-0.026259882f, 0.07833261f, -0.011584526f, -0.99651414f));
            Apply(source, "Right Middle Intermediate",
                new Quaternion(0.46973386f, 0.43143642f, 0.6687906f, -0.3820114f),
                new Quaternion(-0.10425274f, 0.5968648f, 0.07843716f, -0.7916644f));
            Apply(source, "RightToes",
                new Quaternion(5.889287E-07f, 0.674072f, 0.73866564f, 6.397197E-08f),
                new Quaternion(0.001572002f, 0.024189109f, -0.028645046f, 0.999296f));
            Apply(source, "Right Thumb Proximal",
                new Quaternion(0.21466017f, 0.60487825f, 0.7491752f, -0.16364768f),
                new Quaternion(-0.05024603f, 0.6675385f, 0.25531194f, -0.6976277f));
            Apply(source, "Left Index Proximal",
                new Quaternion(-0.48711988f, 0.47100183f, 0.6308608f, 0.37800378f),
                new Quaternion(-0.013938686f, 0.6819777f, 0.19358613f, 0.70515054f));
            Apply(source, "UpperChest",
                new Quaternion(-0.13728917f, 1.07006876E-07f, 7.2030645E-08f, 0.99053127f),
                new Quaternion(-0.10182974f, 2.2341894E-07f, 8.5647365E-08f, 0.9948019f));
            Apply(source, "Right Little Intermediate",
                new Quaternion(0.53814834f, 0.47355324f, 0.610485f, -0.336827f),
                new Quaternion(-0.16132891f, 0.6320671f, 0.1863722f, -0.7346634f));
            Apply(source, "LeftShoulder",
                new Quaternion(-0.46142855f, 0.5315864f, 0.46571925f, 0.5362888f),
                new Quaternion(0.05987964f, 0.005299839f, -0.0009534326f, 0.9981913f));
            Apply(source, "RightUpperLeg",
                new Quaternion(0.9978794f, 0.05348973f, 0.0004051795f, 0.037087627f),
                new Quaternion(-0.020566516f, 0.032673806f, -0.041166347f, 0.9984061f));
            Apply(source, "Chest",
                new Quaternion(-0.09277f, 1.1544902E-07f, 5.5689824E-08f, 0.9956877f),
                new Quaternion(-0.11028221f, 2.3512912E-07f, 6.446378E-08f, 0.9939004f));
            Apply(source, "RightLowerLeg",
                new Quaternion(0.9987851f, 0.015411388f, -0.00027104645f, -0.046805833f),
                new Quaternion(0.028484266f, 0.029245792f, -0.015293689f, 0.99904937f));
            Apply(source, "Right Middle Proximal",
                new Quaternion(0.4859401f, 0.47129986f, 0.62978125f, -0.38093945f),
                new Quaternion(0.04448355f, 0.6578162f, 0.17750603f, -0.73061043f));
            Apply(source, "LeftLowerLeg",
                new Quaternion(0.9987852f, -0.015411392f, 0.00027105297f, -0.046805844f),
                new Quaternion(0.032995537f, -0.02966162f, 0.017516213f, 0.9988618f));
            Apply(source, "Spine",
                new Quaternion(0.0050373916f, 1.0927937E-07f, 9.043406E-09f, 0.9999875f),
                new Quaternion(-0.090695515f, 2.283612E-07f, 9.354435E-09f, 0.9958787f));
            Apply(source, "LeftHand",
                new Quaternion(0.7641798f, -0.64218247f, -0.05502292f, 0.024576299f),
                new Quaternion(0.1462848f, -0.68713367f, -0.0068933833f, -0.7116184f));
            Apply(source, "RightUpperArm",
                new Quaternion(0.728947f, 0.68451184f, -0.0013476958f, 0.008866387f),
                new Quaternion(-0.003734426f, 0.6880562f, 0.00029217143f, -0.72564846f));
            Apply(source, "Right Ring Proximal",
                new Quaternion(0.48196203f, 0.468968f, 0.6268595f, -0.39348376f),
                new Quaternion(0.022951754f, 0.6427967f, 0.22274269f, -0.7325793f));
            Apply(source, "Left Ring Proximal",
                new Quaternion(-0.48196164f, 0.4689686f, 0.62685907f, 0.39348432f),
                new Quaternion(0.037790608f, 0.6583081f, 0.2626676f, 0.70442104f));
            Apply(source, "RightLowerArm",
                new Quaternion(0.70462453f, 0.70844114f, 0.033515204f, 0.022199588f),
                new Quaternion(0.036936495f, -0.1675329f, 0.039932106f, -0.9843653f));
            Apply(source, "Left Middle Intermediate",
                new Quaternion(-0.46973544f, 0.43143392f, 0.6687935f, 0.38200715f),
                new Quaternion(0.13288003f, 0.6527844f, 0.060467158f, 0.74334383f));
            Apply(source, "RightFoot",
                new Quaternion(0.89587235f, 4.2992934E-07f, 7.5390126E-08f, 0.44431153f),
                new Quaternion(-0.0015695206f, 0.03569569f, 0.011470113f, 0.99929583f));
            Apply(source, "Right Index Intermediate",
                new Quaternion(0.51879776f, 0.46810317f, 0.6291544f, -0.34043184f),
                new Quaternion(-0.09156327f, 0.6723106f, 0.050513975f, -0.7328465f));
            Apply(source, "LeftFoot",
                new Quaternion(0.8958725f, -4.0969712E-07f, -6.58795E-08f, 0.44431162f),
                new Quaternion(0.0029454872f, -0.037284967f, -0.010713695f, 0.99924314f));
            Apply(source, "Left Little Proximal",
                new Quaternion(-0.42731124f, 0.43113172f, 0.66927296f, 0.4284914f),
                new Quaternion(0.049730502f, 0.6636151f, 0.25199392f, 0.7025965f));
            Apply(source, "RightShoulder",
                new Quaternion(-0.46142697f, -0.53158784f, -0.46571773f, 0.53629017f),
                new Quaternion(0.061919242f, -0.0053016753f, 0.0009424845f, 0.9980669f));
            Apply(source, "Left Index Intermediate",
                new Quaternion(-0.5187976f, 0.46810392f, 0.6291542f, 0.34043142f),
                new Quaternion(0.16441715f, 0.7087535f, 0.0039437767f, 0.68601793f));
            Apply(source, "LeftToes",
                new Quaternion(-5.731474E-07f, 0.6740723f, 0.7386655f, -5.111725E-08f),
                new Quaternion(-0.0029435526f, -0.02593908f, 0.028846247f, 0.9992432f));
            Apply(source, "Right Index Proximal",
                new Quaternion(0.48711902f, 0.47100252f, 0.63086075f, -0.37800395f),
                new Quaternion(0.066287056f, 0.6718245f, 0.1096749f, -0.72954106f));
            Apply(source, "Left Middle Proximal",
                new Quaternion(-0.48594126f, 0.471299f, 0.6297812f, 0.38093925f),
                new Quaternion(0.02288521f, 0.6746723f, 0.18444186f, 0.71433556f));
            Apply(source, "Right Ring Intermediate",
                new Quaternion(0.509517f, 0.47900414f, 0.62906045f, -0.33945718f),
                new Quaternion(-0.15616556f, 0.63118553f, 0.15121324f, -0.74454886f));
            Apply(source, "Right Little Proximal",
                new Quaternion(0.4273102f, 0.43113294f, 0.66927266f, -0.4284917f),
                new Quaternion(0.03761272f, 0.5724875f, 0.29404625f, -0.7644481f));
            Apply(source, "Left Ring Intermediate",
                new Quaternion(-0.5095167f, 0.4790051f, 0.6290594f, 0.33945817f),
                new Quaternion(0.17432314f, 0.6889039f, 0.097261354f, 0.6968238f));
            Apply(source, "LeftUpperLeg",
                new Quaternion(0.99787945f, -0.05348973f, -0.0004051795f, 0.037087627f),
                new Quaternion(-0.016086996f, -0.033524282f, 0.04332151f, 0.9983691f));
            Apply(source, "RightHand",
                new Quaternion(0.76418f, 0.64218235f, 0.05502296f, 0.024576146f),
                new Quaternion(0.13572784f, 0.6610523f, -0.016803715f, -0.7377711f));
            Apply(source, "Left Little Intermediate",
                new Quaternion(-0.53814787f, 0.47355482f, 0.6104829f, 0.33682948f),
                new Quaternion(0.22019285f, 0.6290908f, 0.2238834f, 0.7110817f));

            // Patching comes after the prefab is ready, so patched code that reads Prefab or
            // OriginalScale finds them set.
            new Harmony("jalrinia.kaine.reincarnation").PatchAll(typeof(Plugin).Assembly);
            // Players wearing the suit named Kaine get a KaineBody from the API.
            ModelReplacementAPI.RegisterSuitModelReplacement("Kaine", typeof(KaineBody));
            Logger.LogInfo("KAINE_READY: original rig; generated first-person arms; measured vanilla mesh height; suit name Kaine.");
        }

        /// <summary>
        /// Uses the bone's index in HumanTrait.BoneName as the HumanBodyBones value. The offset is
        /// referenceOffset times the inverse of referenceRotation times the bone's current world
        /// rotation. When the bone already sits at referenceRotation the last two terms cancel and
        /// the offset is just referenceOffset; any difference from the reference is carried into
        /// the offset.
        /// </summary>
        static void Apply(Animator anim, string human, Quaternion referenceRotation,
            Quaternion referenceOffset)
        {
            int id = Array.IndexOf(HumanTrait.BoneName, human);
            if (id < 0) return;
            Transform bone = anim.GetBoneTransform((HumanBodyBones)id);
            // A bone the avatar does not map comes back null and gets no offset.
            if (bone)
                bone.gameObject.AddComponent<ModelReplacement.AvatarBodyUpdater.RotationOffset>().offset =
                    referenceOffset * Quaternion.Inverse(referenceRotation) * bone.rotation;
        }
    }

    /// <summary>
    /// The API creates one per player wearing the suit; it supplies the model, the two custom
    /// updaters, material repair and name placement.
    /// </summary>
    public class KaineBody : BodyReplacementBase
    {
        /// <summary>
        /// Instance IDs of models already repaired, so per-frame calls repair each model once.
        /// </summary>
        readonly HashSet<int> fixedModels = new HashSet<int>();
        /// <summary>
        /// Materials created by repairs, destroyed in OnDestroy.
        /// </summary>
        readonly List<Material> ownedMaterials = new List<Material>();
        Transform nameHead;
        Transform billboard;
        Vector3 originalNamePosition;
        /// <summary>
        /// Height of the billboard above the head bone, measured once in PrepareName.
        /// </summary>
        float nameClearance;
        bool nameReady;
        /// <summary>
        /// The prefab copy handed to the API; it is destroyed at the end of AddModelScripts.
        /// </summary>
        GameObject sourceCopy;

        /// <summary>
        /// Places a held item at the hand. Its position comes from HoldPlacement.Position with the
        /// item's position offset and the extra delta, and its rotation is the hand's rotation
        /// times the item's rotation offset in Euler degrees.
        /// </summary>
        internal void ApplyGrip(GrabbableObject item, Vector3 delta)
        {
            Transform hand = item.parentObject;
            Item properties = item.itemProperties;
            item.transform.SetPositionAndRotation(
                HoldPlacement.Position(hand, properties.positionOffset, delta),
                hand.rotation * Quaternion.Euler(properties.rotationOffset));
        }

        protected override ModelReplacement.Scripts.Player.ViewModelUpdater GetViewModelUpdater()
        { return new PortViewModelUpdater(); }

        protected override ModelReplacement.AvatarBodyUpdater.AvatarUpdater GetAvatarUpdater()
        { return new GroundedAvatarUpdater(); }

        protected override GameObject LoadAssetsAndReturnModel()
        {
            // The copy is reset to the prefab's loaded scale before the API receives it.
            sourceCopy = Instantiate(Plugin.Prefab);
            sourceCopy.transform.localScale = Plugin.OriginalScale;
            return sourceCopy;
        }

        protected override void AddModelScripts()
        {
            // The base runs first so replacementModel exists before its materials are repaired and
            // the name height is measured.
            base.AddModelScripts();
            RepairMaterials(replacementModel);
            PrepareName();
            if (sourceCopy) { Destroy(sourceCopy); sourceCopy = null; }
        }

        /// <summary>
        /// Skips a null or already-repaired model, and waits while the controller or its player
        /// body renderer is absent. The player's shared body material is the base
        /// SuitMaterials.Apply builds from. Because LateUpdate retries, a model that appears later,
        /// such as the dead body, is repaired on its first frame.
        /// </summary>
        void RepairMaterials(GameObject model)
        {
            if (!model || fixedModels.Contains(model.GetInstanceID()) || !controller ||
                !controller.thisPlayerModel) return;
            ownedMaterials.AddRange(SuitMaterials.Apply(model,
                controller.thisPlayerModel.sharedMaterial));
            fixedModels.Add(model.GetInstanceID());
            Debug.Log("KAINE_MATERIALS_READY: " + model.name + " renderers=" +
                model.GetComponentsInChildren<Renderer>(true).Length);
        }

        /// <summary>
        /// After the base update, the four model slots are retried for repair. The billboard is
        /// placed straight above the head bone by nameClearance, e.g. 0.4 above the bone's world
        /// position.
        /// </summary>
        public override void LateUpdate()
        {
            base.LateUpdate();
            RepairMaterials(replacementModel);
            RepairMaterials(replacementViewModel);
            RepairMaterials(replacementDeadBody);
            RepairMaterials(replacementModelShadow);
            if (nameReady && nameHead && billboard)
                billboard.position = nameHead.position + Vector3.up * nameClearance;
        }

        /// <summary>
        /// The billboard's local position is restored before base teardown, and the repair
        /// materials are destroyed after it.
        /// </summary>
        protected override void OnDestroy()
        {
            if (nameReady && billboard) billboard.localPosition = originalNamePosition;
            base.OnDestroy();
            foreach (Material material in ownedMaterials)
                if (material) Destroy(material);
        }

        /// <summary>
        /// Starts with the head bone's height as the top, then bakes every skinned mesh in its
        /// current pose and raises the top to the highest vertex in world space. The clearance is
        /// that height above the head plus 0.2, at least 0.3: head at 1.5 and top at 1.7 give 0.4,
        /// while a top no higher than the head gives 0.2, raised to 0.3.
        /// </summary>
        void PrepareName()
        {
            // With no model or no billboard, nameReady stays false and LateUpdate leaves the
            // billboard alone.
            if (!replacementModel || !controller.usernameBillboard) return;
            Animator anim = replacementModel.GetComponentInChildren<Animator>();
            nameHead = anim.GetBoneTransform(HumanBodyBones.Head);
            if (!nameHead) return;
            billboard = controller.usernameBillboard;
            originalNamePosition = billboard.localPosition;
            float top = nameHead.position.y;
            // One scratch mesh is reused for every bake and destroyed afterwards.
            Mesh baked = new Mesh();
            foreach (SkinnedMeshRenderer smr in replacementModel.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                smr.BakeMesh(baked);
                foreach (Vector3 vertex in baked.vertices)
                    top = Mathf.Max(top, smr.transform.TransformPoint(vertex).y);
            }
            Destroy(baked);
            nameClearance = Mathf.Max(0.3f, top - nameHead.position.y + 0.2f);
            nameReady = true;
        }
    }

    /// <summary>
    /// Adds arm, hand and leg corrections after the API's pose update and lifts the model so its
    /// feet stand on the character controller.
    /// </summary>
    public class GroundedAvatarUpdater : ModelReplacement.AvatarBodyUpdater.AvatarUpdater
    {
        /// <summary>
        /// Foot data for one skinned mesh: its bones and bind poses, a scratch pose matrix per
        /// bone, the foot-weighted vertices with their weights, and Used, the bone indexes those
        /// vertices reference, so only those matrices are recomputed.
        /// </summary>
        sealed class FootMesh
        {
            public Transform[] Bones;
            public Matrix4x4[] Bind;
            public Matrix4x4[] Pose;
            public Vector3[] Vertices;
            public BoneWeight[] Weights;
            public int[] Used;
        }

        readonly List<FootMesh> feet = new List<FootMesh>();
        /// <summary>
        /// The foot scan runs once, lazily, on the first UpdateModel.
        /// </summary>
        bool initialized;
        /// <summary>
        /// Limits the sole placement log to one line.
        /// </summary>
        bool reported;
        CharacterController capsule;
        float lastLift;
        LegAlignment leftLeg;
        LegAlignment rightLeg;
        ForearmDeformation leftRoll;
        ForearmDeformation rightRoll;
        ThumbMotion leftThumb;
        ThumbMotion rightThumb;
        PlayerFingerPose[] fingerPoses;

        /// <summary>
        /// The helpers are built after the base binds, since they need replacementAnimator; the
        /// player's bones are looked up by these names.
        /// </summary>
        public override void AssignModelReplacement(GameObject source, GameObject model)
        {
            base.AssignModelReplacement(source, model);
            if (!model) return;
            fingerPoses = PlayerFingerPose.Create(replacementAnimator, GetPlayerTransformFromBoneName);
            leftLeg = new LegAlignment(replacementAnimator, true,
                GetPlayerTransformFromBoneName("thigh.L"), GetPlayerTransformFromBoneName("shin.L"),
                GetPlayerTransformFromBoneName("foot.L"));
            rightLeg = new LegAlignment(replacementAnimator, false,
                GetPlayerTransformFromBoneName("thigh.R"), GetPlayerTransformFromBoneName("shin.R"),
                GetPlayerTransformFromBoneName("foot.R"));
            leftRoll = new ForearmDeformation(replacementAnimator, true);
            rightRoll = new ForearmDeformation(replacementAnimator, false);
            leftThumb = new ThumbMotion(
                GetPlayerTransformFromBoneName("finger1.L"),
                GetPlayerTransformFromBoneName("finger1.L.001"), replacementAnimator, true);
            rightThumb = new ThumbMotion(
                GetPlayerTransformFromBoneName("finger1.R"),
                GetPlayerTransformFromBoneName("finger1.R.001"), replacementAnimator, false);
        }

        /// <summary>
        /// Matches only four exact names after lowering case: "Left_Foot" counts, "LeftFoot" does
        /// not.
        /// </summary>
        static bool IsFoot(Transform bone)
        {
            if (!bone) return false;
            string name = bone.name.ToLowerInvariant();
            return name == "left_foot" || name == "right_foot"
                || name == "left_toe" || name == "right_toe";
        }

        /// <summary>
        /// Sums the weights that go to foot bones: 0.6 on left_foot and 0.4 on a shin bone give
        /// 0.6.
        /// </summary>
        static float FootWeight(BoneWeight w, Transform[] b)
        {
            float total = 0.0f;
            if (w.weight0 > 0.0f && IsFoot(b[w.boneIndex0])) total += w.weight0;
            if (w.weight1 > 0.0f && IsFoot(b[w.boneIndex1])) total += w.weight1;
            if (w.weight2 > 0.0f && IsFoot(b[w.boneIndex2])) total += w.weight2;
            if (w.weight3 > 0.0f && IsFoot(b[w.boneIndex3])) total += w.weight3;
            return total;
        }

        /// <summary>
        /// initialized is set first, so the scan runs once even if it finds nothing. Meshes that
        /// are unreadable, or whose weight count differs from the vertex count as with no skin
        /// weights, are skipped.
        /// </summary>
        void InitializeFeet()
        {
            initialized = true;
            capsule = player.GetComponent<CharacterController>();
            foreach (SkinnedMeshRenderer smr in replacement.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                Mesh mesh = smr.sharedMesh;
                if (!mesh || !mesh.isReadable) continue;
                Transform[] bones = smr.bones;
                BoneWeight[] weights = mesh.boneWeights;
                Vector3[] vertices = mesh.vertices;
                if (weights.Length != vertices.Length) continue;
                List<Vector3> selected = new List<Vector3>();
                List<BoneWeight> selectedWeights = new List<BoneWeight>();
                HashSet<int> used = new HashSet<int>();
                for (int i = 0; i < vertices.Length; i++)
                {
                    BoneWeight w = weights[i];
                    // A vertex counts as foot when at least half its weight is on foot bones;
                    // exactly 0.5 is kept.
                    if (FootWeight(w, bones) < 0.5f) continue;
                    selected.Add(vertices[i]);
                    selectedWeights.Add(w);
                    if (w.weight0 > 0.0f) used.Add(w.boneIndex0);
                    if (w.weight1 > 0.0f) used.Add(w.boneIndex1);
                    if (w.weight2 > 0.0f) used.Add(w.boneIndex2);
                    if (w.weight3 > 0.0f) used.Add(w.boneIndex3);
                }
                if (selected.Count == 0) continue;
                int[] indexes = new int[used.Count];
                used.CopyTo(indexes);
                feet.Add(new FootMesh {
                    Bones = bones,
                    Bind = mesh.bindposes,
                    Pose = new Matrix4x4[bones.Length],
                    Vertices = selected.ToArray(),
                    Weights = selectedWeights.ToArray(),
                    Used = indexes
                });
            }
        }

        /// <summary>
        /// The corrections run in this order after the base pose and before the sole is measured,
        /// so the lift follows the final leg pose. The feet are then skinned on the CPU for the
        /// selected vertices only. Each used bone's pose is its world matrix times its bind pose, a
        /// vertex's height is the weighted sum of its transformed heights, and the lowest over all
        /// meshes is soleY.
        /// </summary>
        protected override void UpdateModel()
        {
            base.UpdateModel();
            if (!replacement) return;
            if (leftRoll != null) leftRoll.Update();
            if (rightRoll != null) rightRoll.Update();
            if (leftThumb != null) leftThumb.Update();
            if (rightThumb != null) rightThumb.Update();
            if (fingerPoses != null)
                foreach (PlayerFingerPose fingers in fingerPoses) fingers.Update();
            if (leftLeg != null) leftLeg.Update();
            if (rightLeg != null) rightLeg.Update();
            if (!initialized) InitializeFeet();
            // With no CharacterController on the player or no foot vertices, the model is not
            // lifted.
            if (!capsule || feet.Count == 0) return;
            float soleY = float.PositiveInfinity;
            foreach (FootMesh mesh in feet)
            {
                foreach (int index in mesh.Used)
                    mesh.Pose[index] = mesh.Bones[index].localToWorldMatrix * mesh.Bind[index];
                for (int i = 0; i < mesh.Vertices.Length; i++)
                {
                    BoneWeight w = mesh.Weights[i];
                    Vector3 v = mesh.Vertices[i];
                    float y = 0.0f;
                    if (w.weight0 > 0.0f) y += mesh.Pose[w.boneIndex0].MultiplyPoint3x4(v).y * w.weight0;
                    if (w.weight1 > 0.0f) y += mesh.Pose[w.boneIndex1].MultiplyPoint3x4(v).y * w.weight1;
                    if (w.weight2 > 0.0f) y += mesh.Pose[w.boneIndex2].MultiplyPoint3x4(v).y * w.weight2;
                    if (w.weight3 > 0.0f) y += mesh.Pose[w.boneIndex3].MultiplyPoint3x4(v).y * w.weight3;
                    soleY = Mathf.Min(soleY, y);
                }
            }
            // The lift brings the sole to 0.002 above the capsule bottom, limited to 0 to 0.5.
            // With a bottom of 1.0 and soleY 0.95 the lift is 0.052; soleY 1.1 gives 0, so the
            // model is never pushed down; soleY 0.3 gives 0.702, clamped to 0.5.
            float controllerBottom = GripGeometry.CapsuleBottom(capsule) + 0.002f;
            lastLift = Mathf.Clamp(controllerBottom - soleY, 0.0f, 0.5f);
            if (!reported)
            {
                Debug.LogWarning("Kaine sole placement: meshes=" + feet.Count + ", soleY=" +
                    soleY + ", controllerBottom=" + controllerBottom + ", lift=" + lastLift);
                reported = true;
            }
            replacement.transform.position += Vector3.up * lastLift;
        }
    }
}
