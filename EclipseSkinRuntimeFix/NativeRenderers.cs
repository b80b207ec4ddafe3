/*
 * Collects a model's renderers for skin handling, using three sources of membership. These are
 * renderers referenced by skin parameters (given, or the first skin's), renderers in the model's
 * base renderer infos, and a fixed table of known native hierarchy paths. GetSkinRenderers gathers
 * all child renderers, builds the reference sets, and passes each renderer with name, membership
 * and path selectors to Select. Paths are built from the owner transform downward, and
 * IsKnownNativePath strips a "(Clone)" suffix from the root before looking them up.
 */
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EclipseSkinRuntimeFix
{
    internal static partial class NativeRenderers
    {
        /// <summary>
        /// Entries are paths that begin with the model root's name without "(Clone)". Lookups are
        /// ordinal, so case and spacing must match exactly, as in "mdlHuntress (1)".
        /// </summary>
        private static readonly HashSet<string> NativePaths = new HashSet<string>(StringComparer.Ordinal)
        {
            "mdlLoader/PilotFemaleMesh",
            "mdlLoader/LoaderMechMesh",
            "mdlLoader/PilotFemaleFoldedOverJumpsuit",
            "mdlFalseSon/FalseSon_Body",
            "mdlFalseSon/FalseSon_Cloth",
            "mdlFalseSon/L_FalseSon_Weapon",
            "mdlSeeker/meshSeekerBody",
            "mdlSeeker/meshSeekerCloth",
            "mdlSeeker/meshSeekerGlass",
            "mdlChef/meshChef",
            "mdlChef/meshChefPizzaCutter",
            "mdlChef/meshlChefCleaver",
            "mdlChef/meshChefOven",
            "mdlChef/meshChefIceBox",
            "mdlCroco/CrocoMesh",
            "mdlCroco/CrocoSpineMesh",
            "mdlHuntress/HuntressMesh",
            "mdlHuntress/BowMesh",
            "mdlHuntress/HuntressScarfMesh",
            "mdlHuntress (1)/HuntressMesh",
            "mdlHuntress (1)/BowMesh",
            "mdlHuntress (1)/HuntressScarfMesh",
            "mdlMerc/MercMesh",
            "mdlMerc/MercSwordMesh",
            "mdlTreebot/TreebotBotMesh",
            "mdlTreebot/TreebotRootMesh",
            "mdlTreebot/TreebotLeafletMesh",
            "mdlTreebot/TreebotFlowerMesh",
            "mdlVoidSurvivor/mdlVoidSurvivorBody",
            "mdlVoidSurvivor/mdlVoidSurvivorHead",
            "mdlVoidSurvivor/mdlVoidSurvivorMetal",
            "mdlVoidSurvivor/metalcollar.001",
            "mdlBandit2/BanditArmature/ROOT/base/MainWeapon/BanditShotgunMesh",
            "mdlBandit2/BanditArmature/SideWeapon/SideWeaponSpinner/BanditPistolMesh",
            "mdlBandit2/Bandit2AccessoriesMesh",
        };
        /// <summary>
        /// Forwards to the GameObject overload on the component's GameObject.
        /// </summary>
        public static T[] GetSkinRenderers<T>(this Component owner, bool inactive = false, SkinDefParams parameters = null) where T : Renderer
        {
            return GetSkinRenderers<T>(owner.gameObject, inactive, parameters);
        }

        public static T[] GetSkinRenderers<T>(this GameObject owner, bool inactive = false, SkinDefParams parameters = null) where T : Renderer
        {
            var renderers = owner.GetComponentsInChildren<T>(inactive);
            // The CharacterModel may sit on the owner or any ancestor, and the controller is then
            // looked for on the owner or the model.
            var model = owner.GetComponent<CharacterModel>() ?? owner.GetComponentInParent<CharacterModel>();
            var controller = owner.GetComponent<ModelSkinController>() ?? (model ? model.GetComponent<ModelSkinController>() : null);
            var skinRefs = new HashSet<Renderer>();
            var skin = parameters;
            // Without explicit parameters, the first skin's parameters are used. If there is no
            // controller, no skins, or a null first skin, skinRefs stays empty.
            if (!skin && controller && controller.skins != null && controller.skins.Length != 0 && controller.skins[0]) skin = controller.skins[0].skinDefParams;
            if (skin)
            {
                if (skin.rendererInfos != null) foreach (var x in skin.rendererInfos) if (x.renderer) skinRefs.Add(x.renderer);
                if (skin.meshReplacements != null) foreach (var x in skin.meshReplacements) if (x.renderer) skinRefs.Add(x.renderer);
            }
            var modelRefs = new HashSet<Renderer>();
            if (model && model.baseRendererInfos != null) foreach (var x in model.baseRendererInfos) if (x.renderer) modelRefs.Add(x.renderer);
            // The path and native check are computed from the owner transform, so they only line
            // up with the table when the owner is the model root.
            return Select(renderers,
                x => x.name,
                x => skinRefs.Contains(x),
                x => modelRefs.Contains(x),
                x => Path(x.transform, owner.transform),
                x => IsKnownNativePath(Path(x.transform, owner.transform)));
        }

        /// <summary>
        /// Example: "mdlCroco(Clone)/CrocoMesh" has root "mdlCroco(Clone)", which is trimmed to
        /// "mdlCroco" and rejoined as "mdlCroco/CrocoMesh", a table hit. A path with no slash
        /// returns false. Only the first segment is trimmed.
        /// </summary>
        internal static bool IsKnownNativePath(string path)
        {
            if (path == null) return false;
            int slash = path.IndexOf('/');
            if (slash < 0) return false;
            string root = path.Substring(0, slash);
            const string clone = "(Clone)";
            if (root.EndsWith(clone, StringComparison.Ordinal)) root = root.Substring(0, root.Length - clone.Length);
            return NativePaths.Contains(root + path.Substring(slash));
        }

        /// <summary>
        /// The loop includes the root's own name and stops there. If root is not an ancestor of t,
        /// the loop climbs to the top of the hierarchy instead.
        /// </summary>
        private static string Path(Transform t, Transform root)
        {
            var parts = new List<string>();
            for (Transform x = t; x; x = x.parent)
            {
                parts.Add(x.name);
                if (x == root) break;
            }
            parts.Reverse();
            return string.Join("/", parts);
        }
    }
}
