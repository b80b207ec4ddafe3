/*
 * Swaps a Croco model's renderer between its captured native rig and a registered advanced skin,
 * then poses the skin's own generated bones on every LateUpdate. CaptureNativeTemplate must run
 * first: it records the native bones, root bone, mesh and materials, and it refuses while a skin
 * is worn. Each LateUpdate calls Prepare, which looks up the controller's current SkinDef in
 * AdvancedSkinApplications and wears or takes off the matching definition. While a skin is worn,
 * the motion source picks a clip and the timing, or this component's own clock, gives a phase. The
 * clip is sampled, blended on Airborne changes and written to the bones, and then each part is
 * updated with the clip name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace Eclipse.AdvancedSkins
{
    /// <summary>
    /// Sits on a Croco model and makes it wear the advanced skin its ModelSkinController has
    /// applied: the skin's own bones, posed every frame from the motion bank.
    /// </summary>
    public sealed class AdvancedSkinModel : MonoBehaviour
    {
        private SkinnedMeshRenderer skinRenderer;
        private Animator animator;
        /// <summary>
        /// Kept with nativeRootBone so TakeOff can hand the native rig back to the renderer.
        /// </summary>
        private Transform[] nativeBones;
        private Transform nativeRootBone;
        /// <summary>
        /// Used only by Prepare, when no definition applies but the renderer still shows a
        /// registered skin mesh.
        /// </summary>
        private Mesh fallbackMesh;
        private Material[] fallbackMaterials;
        private AdvancedSkinDefinition worn;
        private Transform[] skinBones;
        private IMotionSource source;
        private IMotionTiming timing;
        private readonly List<IAdvancedSkinPart> parts = new List<IAdvancedSkinPart>();
        private string lastClip;
        private float elapsed, blendElapsed;
        private bool posed, airborne;
        /// <summary>
        /// positions and rotations hold the freshly sampled clip. posePositions and poseRotations
        /// hold the pose last written to the bones, which is where a blend starts. The blend arrays
        /// are non-null only while a blend runs.
        /// </summary>
        private V3[] positions, rotations, posePositions, poseRotations, blendPositions, blendRotations;

        /// <summary>
        /// False until CaptureNativeTemplate has run, so LateUpdate does nothing on a model that
        /// was never captured.
        /// </summary>
        public bool HasNativeSnapshot { get { return skinRenderer && nativeBones != null; } }

        public void CaptureNativeTemplate(SkinnedMeshRenderer renderer, Animator animator, Mesh mesh, Material[] materials)
        {
            if (!renderer || !animator || !mesh || materials == null || materials.Length == 0) throw new ArgumentException("The native template needs a renderer, an Animator, a mesh and materials");
            if (worn != null) throw new InvalidOperationException("The native template cannot be captured while a skin is worn");
            skinRenderer = renderer; this.animator = animator;
            // The bones are copied into a new array, so later assignments to renderer.bones leave
            // this snapshot as it was.
            nativeBones = renderer.bones.ToArray(); nativeRootBone = renderer.rootBone;
            fallbackMesh = mesh; fallbackMaterials = materials.ToArray();
        }

        /// <summary>
        /// Wears the definition of the controller's current skin, or takes a worn one off. With no
        /// definition, a registered skin mesh still on the renderer gives way to the native one.
        /// </summary>
        public void Prepare()
        {
            if (!HasNativeSnapshot) throw new InvalidOperationException("No native template captured");
            var controller = GetComponent<ModelSkinController>();
            // A missing controller or an out-of-range index gives a null skin and so a null
            // definition, which takes off any worn skin.
            var skin = controller && controller.skins != null && controller.currentSkinIndex >= 0 && controller.currentSkinIndex < controller.skins.Length ? controller.skins[controller.currentSkinIndex] : null;
            var definition = AdvancedSkinApplications.Find(skin);
            // Taking off comes before wearing, so switching between two definitions runs TakeOff
            // and then Wear within one call.
            if (worn != null && worn != definition) TakeOff();
            // When the definition equals the worn one, nothing changes. TakeOff leaves the skin
            // mesh on the renderer, and the else branch below puts the native mesh and a copy of
            // the captured materials back.
            if (definition != null && worn == null) Wear(definition);
            else if (definition == null && AdvancedSkinRegistry.Find(skinRenderer.sharedMesh) != null)
            {
                skinRenderer.sharedMesh = fallbackMesh;
                skinRenderer.sharedMaterials = fallbackMaterials.ToArray();
            }
        }

        private void Wear(AdvancedSkinDefinition definition)
        {
            // Bones are built in bank order. MotionBank.Read guarantees that every parent index is
            // earlier, so skinBones[Parent] already exists.
            var bones = definition.Motion.Bones;
            skinBones = new Transform[bones.Length];
            for (int i = 0; i < bones.Length; ++i)
            {
                var bone = new GameObject(bones[i].Name).transform;
                // Bone 0 hangs from this model's transform, so the whole skin rig is one hierarchy
                // below it.
                bone.parent = i == 0 ? transform : skinBones[bones[i].Parent];
                bone.localPosition = bones[i].Position.ToVector();
                bone.localRotation = bones[i].Rotation.ToRotation();
                skinBones[i] = bone;
            }
            // Only the mesh and the bones change; the renderer keeps its current materials while
            // the skin is worn.
            skinRenderer.sharedMesh = definition.Mesh;
            skinRenderer.bones = skinBones;
            skinRenderer.rootBone = skinBones[0];
            worn = definition;
            source = definition.CreateMotionSource(animator, definition.Motion);
            timing = definition.CreateMotionTiming != null ? definition.CreateMotionTiming(skinRenderer, definition.Motion) : null;
            // Parts are made after the skin bones are on the renderer, because they read rootBone
            // and the bones array.
            if (definition.CreateEffects != null) parts.Add(definition.CreateEffects(skinRenderer));
            if (definition.CreateAttachments != null) parts.Add(definition.CreateAttachments(skinRenderer, transform));
            positions = new V3[bones.Length]; rotations = new V3[bones.Length];
            posePositions = new V3[bones.Length]; poseRotations = new V3[bones.Length];
            // Clears the clip history and any blend, so a newly worn skin starts from its first
            // sampled pose.
            lastClip = null; posed = false; blendPositions = blendRotations = null;
        }

        private void TakeOff()
        {
            // Parts restore first, while the bone transforms they refer to still exist.
            foreach (var part in parts) part.Restore();
            parts.Clear();
            // Destroying the root bone's GameObject removes every skin bone below it.
            if (skinBones[0]) Destroy(skinBones[0].gameObject);
            skinRenderer.bones = nativeBones;
            skinRenderer.rootBone = nativeRootBone;
            worn = null; source = null; timing = null; skinBones = null;
        }

        private void LateUpdate()
        {
            if (!HasNativeSnapshot) return;
            Prepare();
            if (worn == null) return;
            string wanted = source.Clip;
            bool air = source.Airborne;
            // Any clip the bank lacks falls back to FallbackClip, which
            // AdvancedSkinRegistry.Register checked exists.
            var clipName = worn.Motion.Contains(wanted) ? wanted : worn.FallbackClip;
            var clip = worn.Motion.Find(clipName);
            float phase;
            // The root offset stays zero unless a timing supplies one.
            var offset = new V3();
            if (timing != null)
            {
                phase = timing.Advance(clipName, Time.deltaTime);
                offset = timing.RootOffset(clipName, phase);
            }
            else
            {
                // Untimed clips play at their own length, from 0 on each change.
                elapsed = clipName == lastClip ? elapsed + Time.deltaTime : 0f;
                // Example: with Seconds 2 and elapsed 3, the phase is 1.5 % 1, which is 0.5.
                phase = elapsed / clip.Seconds % 1f;
            }
            lastClip = clipName;
            clip.Sample(phase, positions, rotations);
            // The timing's offset moves only the root bone, and so carries the whole skin with it.
            positions[0] = positions[0] + offset;
            // A change of Airborne blends from the last pose.
            if (posed && air != airborne)
            {
                blendPositions = (V3[])posePositions.Clone(); blendRotations = (V3[])poseRotations.Clone();
                blendElapsed = 0f;
            }
            airborne = air;
            float weight = 1f;
            if (blendPositions != null)
            {
                blendElapsed += Time.deltaTime;
                // Example: with AirTransitionSeconds 0.25 and blendElapsed 0.1, the weight is 0.4.
                // A setting of zero or less gives weight 1, and the blend ends in the same frame.
                weight = worn.AirTransitionSeconds > 0 ? Math.Min(1f, blendElapsed / worn.AirTransitionSeconds) : 1f;
            }
            for (int i = 0; i < skinBones.Length; ++i)
            {
                // The blended result is stored as the pose, so a new Airborne change during a
                // blend starts from what was actually shown.
                posePositions[i] = blendPositions != null ? V3.Lerp(blendPositions[i], positions[i], weight) : positions[i];
                poseRotations[i] = blendPositions != null ? V3.LerpAngles(blendRotations[i], rotations[i], weight) : rotations[i];
                skinBones[i].localPosition = posePositions[i].ToVector();
                skinBones[i].localRotation = poseRotations[i].ToRotation();
            }
            if (weight >= 1f) blendPositions = blendRotations = null;
            posed = true;
            // Parts run after the bones are posed, so attachments follow this frame's pose.
            foreach (var part in parts) part.Update(clipName);
        }
    }
}
