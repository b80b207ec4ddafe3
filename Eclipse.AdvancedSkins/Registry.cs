/*
 * Keeps two static tables. AdvancedSkinRegistry maps each skin mesh to its definition and checks
 * the definition on registration, while AdvancedSkinApplications maps a game SkinDef to the
 * definition of an already registered mesh. AdvancedSkinModel looks up the current SkinDef in the
 * second table and the renderer's mesh in the first. Mesh registrations are never removed; an
 * application lasts until the IDisposable returned for it is disposed.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace Eclipse.AdvancedSkins
{
    public sealed class AdvancedSkinDefinition
    {
        public Mesh Mesh;
        public MotionBank Motion;
        /// <summary>
        /// Played whenever the motion source asks for a clip that Motion lacks.
        /// </summary>
        public string FallbackClip;
        /// <summary>
        /// A value of zero or less switches Airborne changes with no blend.
        /// </summary>
        public float AirTransitionSeconds;
        /// <summary>
        /// Called on each Wear, so every wearing gets its own source.
        /// </summary>
        public Func<Animator, MotionBank, IMotionSource> CreateMotionSource;
        // The last three may be null.
        public Func<SkinnedMeshRenderer, MotionBank, IMotionTiming> CreateMotionTiming;
        public Func<SkinnedMeshRenderer, IAdvancedSkinPart> CreateEffects;
        public Func<SkinnedMeshRenderer, Transform, IAdvancedSkinPart> CreateAttachments;
    }

    /// <summary>One definition a mesh, kept for good.</summary>
    public static class AdvancedSkinRegistry
    {
        private static readonly Dictionary<Mesh, AdvancedSkinDefinition> Definitions = new Dictionary<Mesh, AdvancedSkinDefinition>();

        public static void Register(AdvancedSkinDefinition definition)
        {
            if (definition == null) throw new ArgumentNullException("definition");
            if (!definition.Mesh || definition.Motion == null || definition.CreateMotionSource == null) throw new ArgumentException("A definition needs a mesh, motion and a motion source");
            if (!definition.Motion.Contains(definition.FallbackClip)) throw new ArgumentException("Fallback clip missing from the motion: " + definition.FallbackClip);
            // A mesh can be registered only once.
            if (Definitions.ContainsKey(definition.Mesh)) throw new InvalidOperationException("Mesh already has a definition: " + definition.Mesh.name);
            Definitions.Add(definition.Mesh, definition);
        }

        public static AdvancedSkinDefinition Find(Mesh mesh)
        {
            AdvancedSkinDefinition definition;
            // Unity's overloaded null comparison applies, so a destroyed mesh finds nothing.
            return mesh != null && Definitions.TryGetValue(mesh, out definition) ? definition : null;
        }
    }

    public static class AdvancedSkinApplications
    {
        private static readonly Dictionary<SkinDef, AdvancedSkinDefinition> Applications = new Dictionary<SkinDef, AdvancedSkinDefinition>();

        public static IDisposable Register(SkinDef skin, Mesh mesh)
        {
            if (!skin) throw new ArgumentNullException("skin");
            var definition = AdvancedSkinRegistry.Find(mesh);
            if (definition == null) throw new InvalidOperationException("Mesh has no advanced skin definition");
            // One application per skin. The definition is looked up once, here, and stored with
            // the skin.
            if (Applications.ContainsKey(skin)) throw new InvalidOperationException("Skin already applied: " + skin.name);
            Applications.Add(skin, definition);
            return new Registration(skin);
        }

        public static AdvancedSkinDefinition Find(SkinDef skin)
        {
            AdvancedSkinDefinition definition;
            return skin != null && Applications.TryGetValue(skin, out definition) ? definition : null;
        }

        private sealed class Registration : IDisposable
        {
            private SkinDef skin;
            public Registration(SkinDef skin) { this.skin = skin; }
            /// <summary>
            /// Clearing the field makes a second Dispose do nothing.
            /// </summary>
            public void Dispose() { if (skin != null) Applications.Remove(skin); skin = null; }
        }
    }
}
