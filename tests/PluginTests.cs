/*
 * Tests plugin loading: a normal load logs KAINE_READY, gives the prefab's Animator an
 * OffsetBuilder with a RotationOffset per bone, and lets the suit be worn. Without the asset
 * bundle file, loading logs the exception, skips the ready line and Wear returns null.
 */
using System.IO;
using KaineSuit;
using ModelReplacement.AvatarBodyUpdater;
using UnityEngine;
using Xunit;

namespace KaineSuit.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadingRegistersTheSuitAndGivesEachBoneItsOffset()
        {
            using Scene s = new Scene();
            Assert.Contains("KAINE_READY", s.Log);
            Animator source = Plugin.Prefab.GetComponentInChildren<Animator>();
            Assert.NotNull(source.GetComponent<OffsetBuilder>());
            // The placeholder's head stands at its reference rotation, so its offset is the given one.
            Quaternion offset = source.GetBoneTransform(HumanBodyBones.Head).GetComponent<RotationOffset>().offset;
            // The head's stored offset must match this fixed rotation within 0.01 degree.
            Assert.True(Quaternion.Angle(offset, new Quaternion(-0.0053172777f, 2.3251351E-07f, 5.1505566E-08f, 0.9999861f)) < 0.01f);
            Assert.NotNull(s.Wear());
        }

        [Fact]
        public void AMissingBundleThrowsAndRegistersNoSuit()
        {
            // The bundle is the file kaineassets next to the plugin's assembly. It is moved aside
            // for this test and moved back in finally, so later tests still find it.
            string bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "kaineassets");
            File.Move(bundle, bundle + ".away");
            try
            {
                using Scene s = new Scene();
                Assert.Contains("Exception: Kaine asset bundle missing", s.Log);
                Assert.DoesNotContain("KAINE_READY", s.Log);
                Assert.Null(s.Wear());
            }
            finally
            {
                File.Move(bundle + ".away", bundle);
            }
        }
    }
}
