// Stand-in for the game (GameNetcodeStuff and the game's global types): the round with its suits,
// players with their rig, capsule, name tag, first-person arms, held items and death, and masked
// enemies that mimic a player. Spawn methods (stand-in only) do what the game's own spawning does.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public string playerUsername = "Player";
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public Transform usernameBillboard;
        public Transform localItemHolder;
        public Transform serverItemHolder;
        public int currentSuitID;
        public bool isPlayerDead;
        public DeadBodyInfo deadBody;
        public GrabbableObject currentlyHeldObjectServer;

        /// <summary>Stand-in: a player at position with the game's rig, capsule, name tag and arms.</summary>
        public static PlayerControllerB Spawn(string username, Vector3 position)
        {
            GameObject root = new GameObject(username);
            root.transform.position = position;
            CharacterController capsule = root.AddComponent<CharacterController>();
            capsule.center = new Vector3(0f, 0.8f, 0f);
            capsule.height = 1.6f;
            capsule.radius = 0.35f;
            PlayerControllerB player = root.AddComponent<PlayerControllerB>();
            player.playerUsername = username;
            player.thisPlayerModel = GameRig.Build(root.transform, "ScavengerModel", "LOD1");
            player.thisPlayerModelArms = GameRig.Build(root.transform, "ScavengerModelArmsOnly", "ArmsLOD");
            player.usernameBillboard = new GameObject("PlayerUsernameCanvas").transform;
            player.usernameBillboard.SetParent(root.transform, false);
            player.usernameBillboard.localPosition = new Vector3(0f, 1.9f, 0f);
            player.serverItemHolder = GameRig.Holder(player.thisPlayerModel, "ServerItemHolder");
            player.localItemHolder = GameRig.Holder(player.thisPlayerModelArms, "LocalItemHolder");
            return player;
        }

        /// <summary>Stand-in for picking an item up: the item follows this player's holder.</summary>
        public void GrabItem(GrabbableObject item)
        {
            item.playerHeldBy = this;
            item.parentObject = StartOfRound.Instance && StartOfRound.Instance.localPlayerController == this
                ? localItemHolder : serverItemHolder;
            currentlyHeldObjectServer = item;
        }

        /// <summary>Stand-in for death: the held item drops and a dead body lies where the player stood.</summary>
        public void KillPlayer()
        {
            isPlayerDead = true;
            currentlyHeldObjectServer = null;
            deadBody = new GameObject(playerUsername + " body").AddComponent<DeadBodyInfo>();
            deadBody.transform.SetPositionAndRotation(transform.position, transform.rotation);
        }
    }

    /// <summary>The game's rig: its bone names, and rest rotations that keep a mapped model at rest.</summary>
    public static class GameRig
    {
        static readonly (string name, string parent, Vector3 position, Quaternion rotation)[] Bones =
        {
                ("spine", null, new Vector3(0f, 0.855f, 0f), new Quaternion(0.1263965f, 0f, 0f, 0.9919798f)),
                ("spine.002", "spine", new Vector3(0f, 1.062f, 0f), new Quaternion(0.0176025f, 0f, 0f, 0.9998451f)),
                ("spine.003", "spine.002", new Vector3(0f, 1.17f, 0f), new Quaternion(-0.03570998f, 0f, 0f, 0.9993624f)),
                ("arm.L_upper", "spine.003", new Vector3(-0.135f, 1.26f, 0f), new Quaternion(-0.7339973f, 0.6730218f, -0.04036513f, -0.08161271f)),
                ("arm.L_lower", "arm.L_upper", new Vector3(-0.378f, 1.26f, 0f), new Quaternion(-0.7362505f, 0.6706671f, -0.04031444f, -0.08072178f)),
                ("hand.L", "arm.L_lower", new Vector3(-0.603f, 1.26f, 0f), new Quaternion(-0.5140182f, 0.4766572f, 0.4704768f, 0.5359433f)),
                ("finger1.L", "hand.L", new Vector3(-0.621f, 1.251f, 0.027f), new Quaternion(0.1851783f, 0.1686022f, 0.676717f, 0.6923414f)),
                ("finger1.L.001", "finger1.L", new Vector3(-0.648f, 1.2465f, 0.045f), new Quaternion(-0.3253239f, 0.6001865f, 0.7231043f, 0.1051738f)),
                ("finger2.L", "hand.L", new Vector3(-0.675f, 1.26f, 0.027f), new Quaternion(0.0008296049f, -0.01116923f, 0.6973148f, 0.7166775f)),
                ("finger2.L.001", "finger2.L", new Vector3(-0.711f, 1.26f, 0.027f), new Quaternion(0.0321919f, -0.02564402f, 0.8749318f, 0.482494f)),
                ("finger3.L", "hand.L", new Vector3(-0.6795f, 1.26f, 0.009f), new Quaternion(-0.01787432f, -0.0243841f, 0.7182505f, 0.6951276f)),
                ("finger3.L.001", "finger3.L", new Vector3(-0.72f, 1.26f, 0.009f), new Quaternion(0.01055431f, -0.04593739f, 0.8380088f, 0.5436171f)),
                ("finger4.L", "hand.L", new Vector3(-0.675f, 1.26f, -0.009f), new Quaternion(-0.06489032f, -0.07896758f, 0.6732184f, 0.7323457f)),
                ("finger4.L.001", "finger4.L", new Vector3(-0.711f, 1.26f, -0.009f), new Quaternion(-0.02744598f, -0.05928778f, 0.8398368f, 0.5388935f)),
                ("finger5.L", "hand.L", new Vector3(-0.666f, 1.26f, -0.027f), new Quaternion(0.01396058f, -0.1224047f, 0.6672616f, 0.7345637f)),
                ("finger5.L.001", "finger5.L", new Vector3(-0.693f, 1.26f, -0.027f), new Quaternion(-0.1788062f, -0.1300664f, 0.8015091f, 0.5556023f)),
                ("thigh.L", "spine", new Vector3(-0.081f, 0.828f, 0f), new Quaternion(0.9991792f, -0.008936029f, 0.03230246f, 0.0227499f)),
                ("shin.L", "thigh.L", new Vector3(-0.081f, 0.45f, 0f), new Quaternion(0.9994544f, 0.0007038027f, 0.03020768f, -0.01333524f)),
                ("foot.L", "shin.L", new Vector3(-0.081f, 0.072f, 0f), new Quaternion(0.8938853f, 0.006967627f, 0.03816271f, 0.4466139f)),
                ("arm.R_upper", "spine.003", new Vector3(0.135f, 1.26f, 0f), new Quaternion(-0.5300529f, -0.5026071f, -0.5031369f, 0.4618257f)),
                ("arm.R_lower", "arm.R_upper", new Vector3(0.378f, 1.26f, 0f), new Quaternion(-0.7283315f, -0.6667457f, 0.1103373f, -0.1131749f)),
                ("hand.R", "arm.R_lower", new Vector3(0.603f, 1.26f, 0f), new Quaternion(-0.5199611f, -0.5103385f, -0.458182f, 0.5091801f)),
                ("finger1.R", "hand.R", new Vector3(0.621f, 1.251f, 0.027f), new Quaternion(0.187695f, -0.2202901f, -0.6545502f, 0.6984316f)),
                ("finger1.R.001", "finger1.R", new Vector3(0.648f, 1.2465f, 0.045f), new Quaternion(0.3253256f, 0.6001833f, 0.7231062f, -0.1051747f)),
                ("finger2.R", "hand.R", new Vector3(0.675f, 1.26f, 0.027f), new Quaternion(0.04185396f, -0.07805647f, -0.7148178f, 0.6936791f)),
                ("finger2.R.001", "finger2.R", new Vector3(0.711f, 1.26f, 0.027f), new Quaternion(-0.01202874f, -0.03035783f, -0.8355305f, 0.5484727f)),
                ("finger3.R", "hand.R", new Vector3(0.6795f, 1.26f, 0.009f), new Quaternion(-0.007465618f, -0.03550603f, -0.6911992f, 0.7217527f)),
                ("finger3.R.001", "finger3.R", new Vector3(0.72f, 1.26f, 0.009f), new Quaternion(-0.04636034f, -0.006975846f, -0.8248389f, 0.5634204f)),
                ("finger4.R", "hand.R", new Vector3(0.675f, 1.26f, -0.009f), new Quaternion(-0.04556019f, 0.002339805f, -0.6706179f, 0.7403986f)),
                ("finger4.R.001", "finger4.R", new Vector3(0.711f, 1.26f, -0.009f), new Quaternion(-0.1077496f, 0.03290172f, -0.8134385f, 0.5706355f)),
                ("finger5.R", "hand.R", new Vector3(0.666f, 1.26f, -0.027f), new Quaternion(-0.05416248f, 0.01620317f, -0.614041f, 0.7872467f)),
                ("finger5.R.001", "finger5.R", new Vector3(0.693f, 1.26f, -0.027f), new Quaternion(-0.1520874f, 0.06377975f, -0.8022689f, 0.57373f)),
                ("thigh.R", "spine", new Vector3(0.081f, 0.828f, 0f), new Quaternion(0.9992669f, 0.01112196f, -0.03177332f, 0.01823664f)),
                ("shin.R", "thigh.R", new Vector3(0.081f, 0.45f, 0f), new Quaternion(0.9993964f, 0.001498223f, -0.0297579f, -0.01785681f)),
                ("foot.R", "shin.R", new Vector3(0.081f, 0.072f, 0f), new Quaternion(0.8959385f, -0.005583818f, -0.037075f, 0.4425924f))
        };

        internal static readonly string[] LitProperties =
        {
            "_BaseColorMap", "_BaseColor", "_NormalMap", "_MaskMap", "_EmissiveColorMap", "_DetailMap",
            "_UVBase", "_UVMappingMask", "_Metallic", "_Smoothness", "_NormalScale", "_AORemapMin",
            "_AORemapMax", "_SurfaceType", "_AlphaRemapMin", "_AlphaRemapMax", "_AlphaCutoffEnable",
            "_AlphaCutoff", "_AlphaCutoffShadow", "_AlphaCutoffPrepass", "_AlphaCutoffPostpass",
            "_DoubleSidedEnable", "_DoubleSidedNormalMode", "_CullMode", "_CullModeForward",
            "_OpaqueCullMode", "_EmissiveColor"
        };

        /// <summary>The game's native lit material, with a normal map that a clone must drop.</summary>
        public static Material LitMaterial(string name)
        {
            Material material = new Material(name, LitProperties);
            material.SetTexture("_BaseColorMap", new Texture(name + "Tex"));
            material.SetTexture("_NormalMap", new Texture(name + "Normal"));
            material.EnableKeyword("_NORMALMAP_TANGENT_SPACE");
            return material;
        }

        /// <summary>A model object under parent holding the rig and a skinned renderer over its bones.</summary>
        public static SkinnedMeshRenderer Build(Transform parent, string modelName, string rendererName)
        {
            Transform model = new GameObject(modelName).transform;
            model.SetParent(parent, false);
            Transform metarig = new GameObject("metarig").transform;
            metarig.SetParent(model, false);
            Dictionary<string, Transform> built = new Dictionary<string, Transform>();
            foreach (var bone in Bones)
            {
                Transform t = new GameObject(bone.name).transform;
                t.SetParent(bone.parent == null ? metarig : built[bone.parent], false);
                t.position = model.TransformPoint(bone.position);
                t.rotation = model.rotation * bone.rotation;
                built[bone.name] = t;
            }
            SkinnedMeshRenderer skin = new GameObject(rendererName).AddComponent<SkinnedMeshRenderer>();
            skin.transform.SetParent(model, false);
            skin.bones = built.Values.ToArray();
            skin.sharedMaterial = LitMaterial("Scavenger");
            return skin;
        }

        internal static Transform Holder(SkinnedMeshRenderer rig, string name)
        {
            Transform holder = new GameObject(name).transform;
            holder.SetParent(rig.bones.First(b => b.name == "hand.R"), false);
            holder.localPosition = new Vector3(0f, 0.08f, 0f);
            return holder;
        }
    }

    /// <summary>
    /// This stub has no members, unlike the game's DeadBodyInfo, which holds the body's ragdoll
    /// parts and owner.
    /// </summary>
    public class DeadBodyInfo : MonoBehaviour { }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public UnlockablesList unlockablesList = new UnlockablesList();
    public PlayerControllerB localPlayerController;

    void Awake() { Instance = this; }

    /// <summary>Stand-in: a round offering one suit per name, each with its own lit material.</summary>
    public static StartOfRound Begin(params string[] suits)
    {
        StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        foreach (string suit in suits)
            round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = suit, suitMaterial = GameRig.LitMaterial(suit) });
        return round;
    }
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class UnlockableItem
{
    public string unlockableName;
    public Material suitMaterial;
}

public class Item : ScriptableObject
{
    public string itemName;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public bool twoHandedAnimation;
}

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public Transform parentObject;
    public PlayerControllerB playerHeldBy;
    public bool isPocketed;
}

public class JetpackItem : GrabbableObject { }

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
}

public class EnemyAI : MonoBehaviour
{
    public EnemyType enemyType;
    public Animator creatureAnimator;
    public bool isEnemyDead;

    /// <summary>
    /// This stub's Update only switches the animator, unlike the game's EnemyAI.Update, which also
    /// runs the enemy's movement and AI.
    /// </summary>
    public virtual void Update()
    {
        DisableAnimatorWhenNotVisible();
    }

    /// <summary>Stops the animator while none of the enemy's renderers draws, and starts it again after.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisableAnimatorWhenNotVisible()
    {
        if (creatureAnimator)
            creatureAnimator.enabled = GetComponentsInChildren<Renderer>().Any(r => r.isVisible);
    }
}

public class MaskedPlayerEnemy : EnemyAI
{
    public SkinnedMeshRenderer rendererLOD0;
    public SkinnedMeshRenderer rendererLOD1;
    public SkinnedMeshRenderer rendererLOD2;
    public Transform animationContainer;
    public PlayerControllerB mimickingPlayer;
    // The game's own state, which the plug-in reads by reflection.
#pragma warning disable CS0169
    private bool running;
    private bool crouching;
    private bool handsOut;
    private bool inKillAnimation;
#pragma warning restore CS0169

    /// <summary>Dresses the enemy in a suit's material.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSuit(int suitId)
    {
        Material material = StartOfRound.Instance.unlockablesList.unlockables[suitId].suitMaterial;
        foreach (SkinnedMeshRenderer lod in new[] { rendererLOD0, rendererLOD1, rendererLOD2 })
            if (lod) lod.sharedMaterial = material;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() { }

    /// <summary>Stand-in: a masked enemy with the player's rig, its LODs, badges and animator, mimicking a player.</summary>
    public static MaskedPlayerEnemy Spawn(PlayerControllerB mimic, Vector3 position)
    {
        GameObject root = new GameObject("MaskedPlayerEnemy(Clone)");
        root.transform.position = position;
        MaskedPlayerEnemy enemy = root.AddComponent<MaskedPlayerEnemy>();
        enemy.rendererLOD0 = GameRig.Build(root.transform, "ScavengerModel", "LOD1");
        enemy.animationContainer = enemy.rendererLOD0.transform.parent;
        enemy.creatureAnimator = enemy.animationContainer.gameObject.AddComponent<Animator>();
        enemy.creatureAnimator.runtimeAnimatorController = Controller();
        enemy.rendererLOD1 = Lod(enemy, "LOD2");
        enemy.rendererLOD2 = Lod(enemy, "LOD3");
        foreach (string badge in new[] { "LevelBadge", "BetaBadge" })
        {
            MeshRenderer r = new GameObject(badge).AddComponent<MeshRenderer>();
            r.transform.SetParent(enemy.rendererLOD0.bones.First(b => b.name == "spine.003"), false);
        }
        GameObject prefab = new GameObject("MaskedPlayerEnemy", true);
        prefab.AddComponent<Animator>().runtimeAnimatorController = enemy.creatureAnimator.runtimeAnimatorController;
        enemy.enemyType = new EnemyType { enemyName = "Masked", enemyPrefab = prefab };
        enemy.mimickingPlayer = mimic;
        return enemy;
    }

    static SkinnedMeshRenderer Lod(MaskedPlayerEnemy enemy, string name)
    {
        SkinnedMeshRenderer lod = new GameObject(name).AddComponent<SkinnedMeshRenderer>();
        lod.transform.SetParent(enemy.animationContainer, false);
        lod.bones = enemy.rendererLOD0.bones;
        lod.sharedMaterial = enemy.rendererLOD0.sharedMaterial;
        return lod;
    }

    static RuntimeAnimatorController Controller() => new RuntimeAnimatorController("MaskedPlayerEnemy",
        new[] { "HandsOut", "Running", "Crouching", "killing", "Dead" }.Select(n =>
            new AnimatorControllerParameter { name = n, type = AnimatorControllerParameterType.Bool }).ToArray());
}
