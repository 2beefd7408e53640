/*
 * Checks a worn suit body through the shared Scene harness: each test builds a Scene, puts the
 * suit on with Wear, advances time with Frames, then compares the replacement model, its
 * materials, the name tag, the pose and held items against the game's own rig. Model, Near and
 * BendArms are shared helpers. They read a replacement bone by humanoid slot, compare positions by
 * distance, and bend the first-person arms so that wrist and grip checks are not met by the rest
 * pose. Count on the log proves that a preparation step ran exactly once per model. Each Scene is
 * disposed by its using statement when the test ends.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using KaineSuit;
using ModelReplacement.AvatarBodyUpdater;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace KaineSuit.Tests
{
    public class BodyTests
    {
        /// <summary>
        /// Goes through the first Animator found under replacementModel, so the bone comes from
        /// that humanoid mapping and not from a name search.
        /// </summary>
        static Transform Model(KaineBody body, HumanBodyBones bone) =>
            body.replacementModel.GetComponentInChildren<Animator>().GetBoneTransform(bone);

        /// <summary>
        /// Compares by Euclidean distance rather than per component, so the whole offset must stay
        /// under the tolerance, and on failure the message shows both vectors.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-4f) =>
            Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");

        /// <summary>The game's first-person arms with their elbows bent in front of the camera.</summary>
        static void BendArms(PlayerControllerB player)
        {
            // Opposite signs turn the left and right lower arms by mirrored 60 degree amounts
            // about world up.
            foreach ((string side, float turn) in new[] { ("L", 60f), ("R", -60f) })
            {
                Transform lower = Scene.Bone(player.thisPlayerModelArms, "arm." + side + "_lower");
                // Multiplying on the left applies the turn about the world up axis, on top of
                // whatever rotation the bone already has.
                lower.rotation = Quaternion.AngleAxis(turn, Vector3.up) * lower.rotation;
            }
        }

        [Fact]
        public void WearingTheSuitGivesAScaledCopyAndTakingItOffRemovesIt()
        {
            using Scene s = new Scene();
            KaineBody body = s.Wear();
            // The copy's scale is the product of the two plugin values, so a BodyScale of 1 would
            // leave it at OriginalScale.
            Near(Plugin.OriginalScale * Plugin.BodyScale, body.replacementModel.transform.localScale);
            // Body, shadow and view model: the source copy is gone.
            Assert.Equal(3, Object.FindObjectsOfType<OffsetBuilder>().Length);
            // Suit 0 is not this suit, so switching to it must take the body off, and three frames
            // are allowed for that to finish.
            s.Player.currentSuitID = 0;
            s.Frames(3);
            Assert.False(s.Player.GetComponent<KaineBody>());
            // A destroyed Unity object tests false, so this proves the model itself was destroyed
            // and not only the component removed.
            Assert.False(body.replacementModel);
            Assert.Empty(Object.FindObjectsOfType<OffsetBuilder>());
        }

        [Fact]
        public void MaterialsAreNativeClonesByRoleAndTextureOncePerModel()
        {
            using Scene s = new Scene();
            KaineBody body = s.Wear();
            // Finds a renderer by exact name anywhere under the model and returns its
            // sharedMaterial, so Assert.Same below can compare material identity.
            Material Of(string renderer) => body.replacementModel.GetComponentsInChildren<Renderer>().First(r => r.name == renderer).sharedMaterial;
            // The material names show the role chosen per renderer: cutout body, opaque face and a
            // cutout eye variant.
            Assert.Equal("Kaine_Game_Body_Cutout", Of("Body").name);
            Assert.Equal("Kaine_Game_Face_Opaque", Of("Face").name);
            Assert.Equal("Kaine_Game_Body_Cutout_Eye", Of("eye_L").name);
            // Hair and eyelash share one instance, so renderers with the same role and texture
            // reuse one material instead of each getting a clone.
            Assert.Same(Of("Hair"), Of("eyelash_L"));
            Assert.Equal((2450, "Kaine_Hair_Tex"), (Of("Hair").renderQueue, Of("Hair").GetTexture("_BaseColorMap").name));
            Assert.Equal(2000, Of("Face").renderQueue);
            // The face must have neither a normal map bound nor the tangent-space normal map
            // keyword enabled.
            Assert.Null(Of("Face").GetTexture("_NormalMap"));
            Assert.False(Of("Face").IsKeywordEnabled("_NORMALMAP_TANGENT_SPACE"));
            s.Frames(3);
            // Killing the player produces a fourth model, the dead body, whose materials must be
            // prepared as well.
            s.Player.KillPlayer();
            s.Frames(3);
            // Each model logs its ready line exactly once, so the extra frames before and after
            // the death never prepare a model a second time.
            foreach (string model in new[] { "Body", "Shadow", "ViewModel", "DeadBody" })
                Assert.Equal(1, s.Count("KAINE_MATERIALS_READY: Kaine(Clone)(" + model + ")"));

            // Two body materials keep their own textures.
            MeshRenderer two = new GameObject("two").AddComponent<MeshRenderer>();
            // Each material gets a texture named after itself, so a swapped or shared texture
            // would show in the names.
            two.sharedMaterials = new[] { "Skin", "Cloth" }.Select(t => new Material(t) { mainTexture = new Texture(t) }).ToArray();
            // Apply takes the model and the native lit material that the clones are made from.
            SuitMaterials.Apply(two.gameObject, GameRig.LitMaterial("native"));
            // Both clones keep their own source texture in _BaseColorMap, in the original order.
            Assert.Equal(new[] { "Skin", "Cloth" }, two.sharedMaterials.Select(m => m.GetTexture("_BaseColorMap").name));
        }

        [Fact]
        public void AMaterialWithoutTextureOrNoNativeMaterialThrows()
        {
            using Scene s = new Scene();
            GameObject model = new GameObject("model");
            // The only texture slot, _MainTex, is left empty.
            model.AddComponent<MeshRenderer>().sharedMaterial = new Material("bare", "_MainTex");
            // Apply refuses a material with no texture instead of cloning it untextured, and the
            // message names that material.
            Exception missing = Assert.Throws<Exception>(() => SuitMaterials.Apply(model, GameRig.LitMaterial("native")));
            Assert.Equal("Missing Kaine texture on bare", missing.Message);
            // Passing null as the native material must throw as well.
            Assert.Throws<Exception>(() => SuitMaterials.Apply(model, null));
        }

        [Fact]
        public void TheNameTagFollowsTheHeadByTheMeasuredClearanceAndGoesBack()
        {
            using Scene s = new Scene();
            KaineBody body = s.Wear();
            Transform tag = s.Player.usernameBillboard, head = Model(body, HumanBodyBones.Head);
            // The hair reaches 0.25 above the head before scaling; the tag sits 0.2 above that.
            Assert.Equal(0.25f * Plugin.BodyScale + 0.2f, tag.position.y - head.position.y, 3);
            // Moving the player and running one frame checks that the tag is placed again every
            // frame and not only when the suit goes on.
            s.Player.transform.position = new Vector3(1f, 0.5f, 2f);
            s.Frames(1);
            // With a BodyScale of 1 this would put the tag 0.45 above the head.
            Near(head.position + Vector3.up * (0.25f * Plugin.BodyScale + 0.2f), tag.position);
            s.Player.currentSuitID = 0;
            s.Frames(3);
            // After the suit comes off, the tag returns to the local position (0, 1.9, 0).
            Near(new Vector3(0f, 1.9f, 0f), tag.localPosition);
        }

        [Fact]
        public void NothingAboveTheHeadStillLeavesTheTagThreeTenthsAbove()
        {
            using Scene s = new Scene();
            // Clamps every skinned vertex of the prefab, inactive parts included, to a height of
            // at most 1.5. Because the prefab is edited before Wear, the worn copy has nothing
            // standing above that height.
            foreach (SkinnedMeshRenderer skin in Plugin.Prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                skin.sharedMesh.vertices = skin.sharedMesh.vertices.Select(v => new Vector3(v.x, Mathf.Min(v.y, 1.5f), v.z)).ToArray();
            KaineBody body = s.Wear();
            // Even with no measured height above the head, the tag still sits 0.3 above it.
            Assert.Equal(0.3f, s.Player.usernameBillboard.position.y - Model(body, HumanBodyBones.Head).position.y, 3);
        }

        /// <summary>
        /// Running at facing 0 and 90 degrees means a bend taken in world axes instead of the
        /// player's own axes would fail at one of the two.
        /// </summary>
        [Theory]
        [InlineData(0f)]
        [InlineData(90f)]
        public void TheThirdPersonPoseTwistsForearmsCurlsFingersAndStandsOnTheCapsule(float facing)
        {
            using Scene s = new Scene();
            // The player turns before the suit goes on, and bends are made about its own axes.
            Quaternion turn = s.Player.transform.rotation = Quaternion.AngleAxis(facing, Vector3.up);
            KaineBody body = s.Wear();
            Transform elbow = Model(body, HumanBodyBones.RightLowerArm), distal = Model(body, HumanBodyBones.RightIndexDistal);
            Transform proximal = Model(body, HumanBodyBones.RightIndexProximal);
            // middle and end are the elbow's children sub_10 and sub_11, which carry the forearm
            // twist.
            Transform middle = elbow.Find("sub_10"), end = elbow.Find("sub_11");
            // Rest rotations are taken before any bend. The elbow's children are stored locally
            // and the distal finger joint relative to the proximal one, so the finger check
            // ignores how the whole hand turns.
            Quaternion middleRest = middle.localRotation, endRest = end.localRotation, distalRest = Quaternion.Inverse(proximal.rotation) * distal.rotation;
            Transform hand = Scene.Bone(s.Player.thisPlayerModel, "hand.R"), joint = Scene.Bone(s.Player.thisPlayerModel, "finger2.R.001");
            // Curls the game's finger joint 40 degrees about the player's forward axis.
            joint.rotation = Quaternion.AngleAxis(40f, turn * Vector3.forward) * joint.rotation;
            // Twists the game's right hand 60 degrees about the player's right axis.
            hand.rotation = Quaternion.AngleAxis(60f, turn * Vector3.right) * hand.rotation;
            s.Frames(1);
            // The end child takes the full 60 degree twist relative to the elbow and the middle
            // child half of it, 30, spreading the twist along the forearm.
            Assert.Equal(60f, Quaternion.Angle(end.rotation, elbow.rotation * endRest), 0);
            Assert.Equal(30f, Quaternion.Angle(middle.rotation, elbow.rotation * middleRest), 0);
            // The suit's distal index joint curls by the same 40 degrees as the game's finger
            // joint.
            Assert.Equal(40f, Quaternion.Angle(Quaternion.Inverse(proximal.rotation) * distal.rotation, distalRest), 0);
            // The lowest sole vertex ends just above the capsule's bottom, at the player's feet.
            Mesh baked = new Mesh();
            SkinnedMeshRenderer skin = body.replacementModel.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => r.name == "Body");
            // BakeMesh gives the vertices in the current pose in the renderer's local space, and
            // TransformPoint below puts them in world space.
            skin.BakeMesh(baked);
            Assert.Equal(0.002f, baked.vertices.Min(v => skin.transform.TransformPoint(v).y), 4);
            // Sole placement is logged exactly once, so it is measured once and not again each
            // frame.
            Assert.Equal(1, s.Count("Kaine sole placement"));
        }

        [Fact]
        public void TheSoleLiftStaysBetweenNothingAndHalfAUnit()
        {
            using Scene s = new Scene();
            KaineBody body = s.Wear();
            CharacterController capsule = s.Player.GetComponent<CharacterController>();
            // Each pair is a capsule centre height and the expected model height: 5 is clamped
            // down to 0.5 and -3 up to 0.
            foreach ((float center, float lift) in new[] { (5f, 0.5f), (-3f, 0f) })
            {
                capsule.center = new Vector3(0f, center, 0f);
                s.Frames(1);
                // The model's world height after one frame equals the clamped lift, so the lift is
                // recomputed whenever the capsule changes.
                Assert.Equal(lift, body.replacementModel.transform.position.y, 4);
            }
        }

        [Fact]
        public void TheViewModelsWristsReachTheGamesWrists()
        {
            using Scene s = new Scene();
            KaineBody body = s.Wear();
            BendArms(s.Player);
            s.Frames(1);
            // The view model updater is cast to PortViewModelUpdater to reach its hand transforms
            // and GripOffset.
            PortViewModelUpdater arms = (PortViewModelUpdater)body.viewModelAvatar;
            // With the elbows bent, each side's game hand and custom hand must meet within 1e-3.
            Near(arms.HandTransformLeft.position, arms.CustomHandTransformLeft.position, 1e-3f);
            Near(arms.HandTransformRight.position, arms.CustomHandTransformRight.position, 1e-3f);
        }

        [Fact]
        public void ArmReachBendsTowardTheHintAndStopsShortOutOfReach()
        {
            using Scene s = new Scene();
            // A three-bone chain: upper at the origin, elbow 0.3 along x and wrist 0.25 further, a
            // total reach of 0.55.
            Transform upper = new GameObject("upper").transform, elbow = new GameObject("elbow").transform, wrist = new GameObject("wrist").transform;
            elbow.SetParent(upper);
            wrist.SetParent(elbow);
            elbow.position = new Vector3(0.3f, 0f, 0f);
            wrist.position = new Vector3(0.55f, 0f, 0f);
            // The target at 0.4 is inside reach, so the wrist lands on it. The hint (0.2, 0.5, 0)
            // lies above the chain, so the elbow rises to positive y.
            ArmReach.Solve(upper, elbow, wrist, new Vector3(0.4f, 0f, 0f), new Vector3(0.2f, 0.5f, 0f));
            Near(new Vector3(0.4f, 0f, 0f), wrist.position, 1e-3f);
            Assert.True(elbow.position.y > 0.1f);
            // A target 2 away along z is beyond the 0.55 reach, so the arm straightens toward it
            // with a zero hint.
            ArmReach.Solve(upper, elbow, wrist, new Vector3(0f, 0f, 2f), Vector3.zero);
            // The wrist stops at 0.5499, just short of full extension, and does not stretch past
            // the chain's length.
            Near(new Vector3(0f, 0f, 0.5499f), wrist.position, 1e-3f);
        }

        [Fact]
        public void AHeldItemSitsAtTheSuitsPalmInFirstPersonOnly()
        {
            using Scene s = new Scene();
            KaineBody body = s.Wear();
            BendArms(s.Player);
            // The game's fingers sit apart from the suit's, so its palms differ by hand.
            foreach ((string side, float z) in new[] { ("R", 0.04f), ("L", -0.08f) })
                foreach (string finger in new[] { "finger2.", "finger5." })
                    Scene.Bone(s.Player.thisPlayerModelArms, finger + side).position += new Vector3(0f, 0f, z);
            // The four finger moves give the two palms different offsets, so the one-handed and
            // two-handed grips below must differ.
            PortViewModelUpdater arms = (PortViewModelUpdater)body.viewModelAvatar;
            // Gives the item a position offset, has the player grab it, sets whether that player
            // is the local one, runs a frame, and returns how far the item sits from holder plus
            // offset. Zero means no grip correction was applied.
            Vector3 Held(GrabbableObject item, bool local = true)
            {
                // Only the item named TwoHanded gets the two-handed animation flag.
                item.itemProperties = new Item { positionOffset = new Vector3(0f, 0.05f, 0.02f), twoHandedAnimation = item.name == "TwoHanded" };
                s.Player.GrabItem(item);
                // A null local player means the holder is seen from outside, in third person.
                s.Round.localPlayerController = local ? s.Player : null;
                s.Frames(1);
                Transform holder = item.parentObject;
                return item.transform.position - (holder.position + holder.rotation * item.itemProperties.positionOffset);
            }
            Vector3 oneHand = Held(new GameObject("Flashlight").AddComponent<GrabbableObject>());
            // The one-handed item is moved by more than 0.01, so the correction is real, and the
            // move equals GripOffset(false).
            Assert.True(oneHand.magnitude > 0.01f);
            Near(arms.GripOffset(false), oneHand);
            Near(arms.GripOffset(true), Held(new GameObject("TwoHanded").AddComponent<GrabbableObject>()));
            // A jetpack, an item not held by the local player, and a pocketed item all stay
            // exactly where the holder puts them.
            Near(Vector3.zero, Held(new GameObject("Jetpack").AddComponent<JetpackItem>()));
            Near(Vector3.zero, Held(new GameObject("Shovel").AddComponent<GrabbableObject>(), false));
            GrabbableObject pocketed = new GameObject("Pocketed").AddComponent<GrabbableObject>();
            pocketed.isPocketed = true;
            Near(Vector3.zero, Held(pocketed));
            // This item's playerHeldBy is another player, yet it is set as this player's current
            // object and placed on this player's holder.
            GrabbableObject other = new GameObject("Other").AddComponent<GrabbableObject>();
            other.playerHeldBy = PlayerControllerB.Spawn("Other", Vector3.one);
            s.Player.currentlyHeldObjectServer = other;
            other.itemProperties = new Item();
            other.parentObject = s.Player.localItemHolder;
            s.Frames(1);
            // Because its holder is someone else, the item is not moved and stays at the parent
            // position.
            Near(other.parentObject.position, other.transform.position);
        }
    }
}
