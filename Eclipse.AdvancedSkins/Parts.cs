/*
 * Supplies the parts an advanced skin adds on top of posing: a leap stretch on the root bone and
 * item anchors that follow skin bones. SkinItemAttachmentProfile checks its rules against a bank
 * once and resolves each rule's bone name to a bank index. NativeSkinItemAttachments then finds
 * the named anchor children and places them on the renderer's matching bones at each update.
 * Restore undoes what Update changed, so a part can be dropped when its skin comes off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Eclipse.AdvancedSkins
{
    /// <summary>Made once the skin's bones are on the renderer; updated after each pose.</summary>
    public interface IAdvancedSkinPart
    {
        /// <summary>
        /// Receives the name of the clip posed this frame.
        /// </summary>
        void Update(string clip);
        void Restore();
    }

    public sealed class CrocoLeapCosmetics : IAdvancedSkinPart
    {
        private readonly Transform root;
        public CrocoLeapCosmetics(SkinnedMeshRenderer renderer)
        {
            if (!renderer || !renderer.rootBone) throw new ArgumentException("Leap cosmetics need the skin's root bone");
            root = renderer.rootBone;
        }
        // The root is stretched while the air clip plays.
        public void Update(string clip) { root.localScale = clip == "air" ? new Vector3(0.9f, 1.2f, 0.9f) : Vector3.one; }
        /// <summary>
        /// The check skips a root bone that has already been destroyed.
        /// </summary>
        public void Restore() { if (root) root.localScale = Vector3.one; }
    }

    [Serializable]
    public sealed class SkinItemAttachmentRule
    {
        /// <summary>
        /// bone names a bank bone; position and rotation are offsets in that bone's own space.
        /// </summary>
        public string childName, bone;
        public V3 position, rotation;
    }

    public sealed class SkinItemAttachmentProfile
    {
        internal readonly SkinItemAttachmentRule[] Rules;
        /// <summary>
        /// Parallel to Rules. These bank indices also index renderer.bones, because Wear builds the
        /// skin bones in bank order.
        /// </summary>
        internal readonly int[] Bones;
        public SkinItemAttachmentProfile(SkinItemAttachmentRule[] rules, MotionBank bank)
        {
            if (bank == null) throw new ArgumentNullException("bank");
            if (rules == null || rules.Length == 0) throw new InvalidDataException("Attachment profile has no rules");
            var names = new HashSet<string>(StringComparer.Ordinal);
            Rules = rules.ToArray();
            Bones = new int[Rules.Length];
            for (int i = 0; i < Rules.Length; ++i)
            {
                var rule = Rules[i];
                // Child names must be non-blank and unique within the profile.
                if (rule == null || string.IsNullOrWhiteSpace(rule.childName) || !names.Add(rule.childName)) throw new InvalidDataException("Attachment child name empty or repeated at rule " + i);
                // FindIndex gives -1 for an unknown bone name, and that case throws.
                if ((Bones[i] = Array.FindIndex(bank.Bones, b => b.Name == rule.bone)) < 0) throw new InvalidDataException("Attachment bone missing from the bank: " + rule.bone);
            }
        }
    }

    /// <summary>
    /// Moves native item anchors, found by name under the anchor, to their skin bones.
    /// </summary>
    public sealed class NativeSkinItemAttachments : IAdvancedSkinPart
    {
        private sealed class Entry { public Transform Child, Bone; public SkinItemAttachmentRule Rule; public Vector3 Position; public Quaternion Rotation; }
        private readonly List<Entry> entries = new List<Entry>();

        public NativeSkinItemAttachments(SkinnedMeshRenderer renderer, Transform anchor, SkinItemAttachmentProfile profile)
        {
            if (!renderer || !anchor || profile == null) throw new ArgumentException("Item attachments need a renderer, an anchor and a profile");
            for (int i = 0; i < profile.Rules.Length; ++i)
            {
                var child = Find(anchor, profile.Rules[i].childName);
                // Rules whose child is not found are skipped. Each found child's local pose is
                // saved for Restore.
                if (child) entries.Add(new Entry { Child = child, Bone = renderer.bones[profile.Bones[i]], Rule = profile.Rules[i], Position = child.localPosition, Rotation = child.localRotation });
            }
        }

        public void Update(string clip)
        {
            foreach (var entry in entries)
            {
                // The offset is rotated by the bone's world rotation, so the anchor keeps its
                // place relative to the bone as the bone turns.
                entry.Child.position = entry.Bone.position + entry.Bone.rotation * entry.Rule.position.ToVector();
                entry.Child.rotation = entry.Bone.rotation * entry.Rule.rotation.ToRotation();
            }
        }

        public void Restore()
        {
            // Children destroyed since construction are skipped.
            foreach (var entry in entries) if (entry.Child) { entry.Child.localPosition = entry.Position; entry.Child.localRotation = entry.Rotation; }
        }

        private static Transform Find(Transform parent, string name)
        {
            for (int i = 0; i < parent.childCount; ++i)
            {
                var child = parent.GetChild(i);
                // Depth-first: a child's whole subtree is searched before its next sibling, and
                // the first match wins. The parent itself is never compared.
                var found = child.name == name ? child : Find(child, name);
                if (found) return found;
            }
            return null;
        }
    }
}
