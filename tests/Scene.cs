using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using KaineSuit;
using ModelReplacement;
using UnityEngine;
using Xunit;

// The engine stand-in's scene is shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KaineSuit.Tests
{
    /// <summary>A fresh scene with the API and the plug-in loaded as the start loads them, and a round.</summary>
    internal sealed class Scene : IDisposable
    {
        readonly StringWriter log = new StringWriter();
        readonly TextWriter console = Console.Out;
        internal readonly StartOfRound Round;
        internal readonly PlayerControllerB Player;

        internal Scene(bool local = true)
        {
            EngineLoop.Reset();
            new Harmony("jalrinia.kaine.reincarnation").UnpatchAll("jalrinia.kaine.reincarnation");
            Console.SetOut(log);
            GameObject loader = new GameObject("BepInEx_Manager");
            loader.AddComponent<ModelReplacementAPI>();
            loader.AddComponent<Plugin>();
            new GameObject("Main Camera").AddComponent<Camera>();
            Round = StartOfRound.Begin("Orange suit", "Kaine");
            Player = PlayerControllerB.Spawn("Player", Vector3.zero);
            if (local) Round.localPlayerController = Player;
        }

        internal string Log => log.ToString();
        internal int Count(string text) => Log.Split('\n').Count(l => l.Contains(text));

        internal void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineLoop.Step();
        }

        /// <summary>Puts the player in the Kaine suit and answers the body it gets.</summary>
        internal KaineBody Wear()
        {
            Player.currentSuitID = 1;
            Frames(2);
            return Player.GetComponent<KaineBody>();
        }

        internal static Transform Bone(SkinnedMeshRenderer rig, string name) => rig.bones.First(b => b.name == name);

        public void Dispose()
        {
            Console.SetOut(console);
            EngineLoop.Reset();
        }
    }
}
