// The start: does the mod loader's part (loads the model replacement API, then the plug-in, as
// components whose Awake runs) and the game's part (a round with suits, the local player in the suit
// named on the command line, held items, a masked enemy that mimics the player, death), frame by frame.
using System;
using System.Linq;
using GameNetcodeStuff;
using KaineSuit;
using ModelReplacement;
using ModelReplacement.Monobehaviors.Enemies;
using UnityEngine;

/// <summary>
/// Plays both the mod loader and the game against the stubbed engine, printing lines that start
/// with "EXAMPLE:" so each step's result can be checked.
/// </summary>
static class Program
{
    /// <summary>
    /// Calls EngineLoop.Step once per frame, so a count of zero or less runs no frame at all.
    /// </summary>
    static void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineLoop.Step();
    }

    /// <summary>
    /// First throws InvalidOperationException when no bone of the renderer has exactly this name.
    /// </summary>
    static Transform Bone(SkinnedMeshRenderer rig, string name) => rig.bones.First(b => b.name == name);

    /// <summary>
    /// Prints one line per enemy; the API state reads "none" without a MaskedReplacementBase, and
    /// "shown" only while that component is enabled and its replacement model is active. All() over
    /// no MeshRenderers gives true.
    /// </summary>
    static void Report(string when, MaskedPlayerEnemy[] masked)
    {
        foreach (MaskedPlayerEnemy m in masked)
        {
            MaskedReplacementBase api = m.GetComponent<MaskedReplacementBase>();
            Console.WriteLine($"EXAMPLE: masked at {m.transform.position} {when}: visual={(bool)m.GetComponent<KaineMaskedVisual>()} lodOff={m.rendererLOD0.forceRenderingOff} badgesOff={m.GetComponentsInChildren<MeshRenderer>().All(r => r.forceRenderingOff)} animatorEnabled={m.creatureAnimator.enabled} apiReplacement={(api ? (api.enabled && api.replacementModel.activeSelf ? "shown" : "hidden") : "none")}");
        }
    }

    static void Main(string[] args)
    {
        // With no argument the suit is "Kaine".
        string suit = args.Length > 0 ? args[0] : "Kaine";
        GameObject loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<ModelReplacementAPI>();
        loader.AddComponent<Plugin>();

        new GameObject("Main Camera").AddComponent<Camera>();
        // Suit id 0 is always "Orange suit" and id 1 the chosen suit; choosing "Orange suit"
        // itself makes id 1 "Pajama suit", so the two ids never share a name (e.g. "Kaine" gives
        // ["Orange suit", "Kaine"]).
        StartOfRound round = StartOfRound.Begin("Orange suit", suit == "Orange suit" ? "Pajama suit" : suit);
        PlayerControllerB player = PlayerControllerB.Spawn("Player", Vector3.zero);
        round.localPlayerController = player;
        player.currentSuitID = 1;
        // The body is looked up only after three frames have run with suit id 1.
        Frames(3);
        ModelReplacementAPI.GetPlayerModelReplacement(player, out BodyReplacementBase body);
        Console.WriteLine($"EXAMPLE: suit '{suit}' gives body {(body ? body.GetType().Name : "none")}");
        // Only a KaineBody goes on; any other body, or none, ends the run after the one printed
        // line.
        if (body is not KaineBody)
            return;

        Transform head = body.replacementModel.GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.Head);
        // The height is the world y difference between the name tag and the replacement model's
        // humanoid head bone.
        Console.WriteLine($"EXAMPLE: name tag {player.usernameBillboard.position} is {player.usernameBillboard.position.y - head.position.y:F3} above the head");

        // The game's first-person arms hold their elbows bent in front of the camera.
        foreach ((string side, float turn) in new[] { ("L", 60f), ("R", -60f) })
        {
            Transform lower = Bone(player.thisPlayerModelArms, "arm." + side + "_lower");
            lower.rotation = Quaternion.AngleAxis(turn, Vector3.up) * lower.rotation;
        }
        Frames(1);
        // This cast throws InvalidCastException if the view model avatar is any other type.
        PortViewModelUpdater arms = (PortViewModelUpdater)body.viewModelAvatar;
        Console.WriteLine($"EXAMPLE: view model wrists are {Vector3.Distance(arms.CustomHandTransformLeft.position, arms.HandTransformLeft.position):F4} and {Vector3.Distance(arms.CustomHandTransformRight.position, arms.HandTransformRight.position):F4} from the game's");

        Item flashlightItem = new Item { itemName = "Flashlight", positionOffset = new Vector3(0f, 0.05f, 0f), rotationOffset = new Vector3(0f, 90f, 0f) };
        GrabbableObject flashlight = new GameObject("Flashlight").AddComponent<GrabbableObject>();
        flashlight.itemProperties = flashlightItem;
        player.GrabItem(flashlight);
        Frames(1);
        // The base placement is the holder plus its offset turned by the holder's rotation; with
        // an unturned holder that is 0.05 straight above it.
        Vector3 basePlace = player.localItemHolder.position + player.localItemHolder.rotation * flashlightItem.positionOffset;
        Console.WriteLine($"EXAMPLE: flashlight at {flashlight.transform.position}, {Vector3.Distance(flashlight.transform.position, basePlace):F4} from the base placement");
        JetpackItem jetpack = new GameObject("Jetpack").AddComponent<JetpackItem>();
        // The jetpack has no offsets, so its base placement is the holder's own position, as the
        // next print measures.
        jetpack.itemProperties = new Item { itemName = "Jetpack", twoHandedAnimation = true };
        player.GrabItem(jetpack);
        Frames(1);
        Console.WriteLine($"EXAMPLE: jetpack at {jetpack.transform.position}, {Vector3.Distance(jetpack.transform.position, player.localItemHolder.position):F4} from the base placement");

        // One masked enemy gets the player's suit from the game as it spawns; another is given the
        // API's copy of the player's body first.
        MaskedPlayerEnemy suited = MaskedPlayerEnemy.Spawn(player, new Vector3(3f, 0f, 2f));
        // This enemy gets its suit before any frame has run, while the second gets it only after
        // one frame.
        suited.SetSuit(player.currentSuitID);
        MaskedPlayerEnemy copied = MaskedPlayerEnemy.Spawn(player, new Vector3(-3f, 0f, 2f));
        Frames(1);
        copied.SetSuit(player.currentSuitID);
        MaskedPlayerEnemy[] masked = { suited, copied };
        Transform[] maskedArms = masked.Select(m => Bone(m.rendererLOD0, "arm.R_upper")).ToArray();
        // One rest rotation serves both arms, since both rigs are built from the same bone table.
        Quaternion armRest = maskedArms[0].localRotation;
        for (int frame = 0; frame < 160; frame++)
        {
            // The game's animation turns the arm while the animator runs.
            for (int i = 0; i < masked.Length; i++)
                if (masked[i].creatureAnimator.enabled)
                    maskedArms[i].localRotation = Quaternion.AngleAxis(25f * MathF.Sin(Time.time * 3f), Vector3.forward) * armRest;
            Frames(1);
        }
        Report("bound", masked);
        // Suit id 0, "Orange suit", is the plain suit for both enemies.
        foreach (MaskedPlayerEnemy m in masked) m.SetSuit(0);
        Frames(20);
        Report("in a plain suit", masked);

        player.KillPlayer();
        Frames(2);
        Console.WriteLine($"EXAMPLE: dead body model {(body.replacementDeadBody ? body.replacementDeadBody.name : "none")}");
        // Taking the suit off after death lets the last print show whether the body is removed and
        // whether the name tag is back at its spawn offset of (0, 1.9, 0).
        player.currentSuitID = 0;
        Frames(3);
        Console.WriteLine($"EXAMPLE: suit off: body {(player.GetComponent<BodyReplacementBase>() ? "kept" : "removed")}, name tag back at {player.usernameBillboard.localPosition}");
    }
}
