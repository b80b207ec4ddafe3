/*
 * Finds the entry in a skin's parameter arrays that corresponds to a live renderer and returns it
 * with its renderer field set to that renderer. Matching is by reference first; if nothing
 * matches, two Croco meshes fall back to matching by hierarchy path. Renderer infos must match,
 * mesh replacements may be absent, and any ambiguous match throws.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EclipseSkinRuntimeFix
{
    internal static class NativeParameterBinding
    {
        /// <summary>
        /// Walks up from the renderer, collecting names until an ancestor named mdlCroco or
        /// mdlCroco(Clone) is reached. For example, CrocoMesh directly under mdlCroco(Clone) yields
        /// "mdlCroco/CrocoMesh". Any deeper path, other mesh, or missing mdlCroco ancestor yields
        /// null.
        /// </summary>
        private static string CrocoPath(Renderer renderer)
        {
            if (!renderer) return null;
            var parts = new List<string>();
            for (Transform t = renderer.transform; t; t = t.parent)
            {
                string n = t.name;
                if (n == "mdlCroco" || n == "mdlCroco(Clone)")
                {
                    parts.Add("mdlCroco"); parts.Reverse();
                    string p = string.Join("/", parts);
                    return p == "mdlCroco/CrocoMesh" || p == "mdlCroco/CrocoSpineMesh" ? p : null;
                }
                parts.Add(n);
            }
            return null;
        }
        /// <summary>
        /// Returns the single matching position, or -1 when none matches and the match is optional.
        /// A null array is treated as empty, so a required lookup on it throws as missing.
        /// </summary>
        private static int Index<T>(T[] values, Func<T, Renderer> renderer, Renderer target, bool required)
        {
            if (!target) throw new ArgumentException("Native renderer target missing");
            values = values ?? new T[0];
            var index = Enumerable.Range(0, values.Length).Where(i => renderer(values[i]) == target).ToArray();
            if (index.Length == 0)
            {
                string path = CrocoPath(target);
                // Because CrocoPath drops the "(Clone)" suffix, a stored renderer under mdlCroco
                // can match a target under mdlCroco(Clone).
                if (path != null) index = Enumerable.Range(0, values.Length).Where(i => CrocoPath(renderer(values[i])) == path).ToArray();
            }
            if (index.Length > 1) throw new InvalidOperationException("ACRID_NATIVE_PARAMETER_AMBIGUOUS target=" + target.name);
            if (index.Length == 0 && required) throw new InvalidOperationException("ACRID_NATIVE_PARAMETER_MISSING target=" + target.name);
            return index.Length == 1 ? index[0] : -1;
        }
        public static CharacterModel.RendererInfo RendererInfo(SkinDefParams parameters, Renderer target)
        {
            if (!parameters) throw new ArgumentNullException("parameters");
            int index = Index(parameters.rendererInfos, x => x.renderer, target, true);
            var value = parameters.rendererInfos[index];
            // Gives callers the target renderer instead of the one stored in the parameters.
            value.renderer = target;
            return value;
        }
        public static SkinDefParams.MeshReplacement MeshReplacement(SkinDefParams parameters, Renderer target)
        {
            if (!parameters) throw new ArgumentNullException("parameters");
            int index = Index(parameters.meshReplacements, x => x.renderer, target, false);
            // No entry means this renderer has no mesh replacement, so a default value is returned
            // instead of throwing.
            if (index < 0) return default(SkinDefParams.MeshReplacement);
            var value = parameters.meshReplacements[index];
            value.renderer = target;
            return value;
        }
    }
}
