using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EclipseSkinRuntimeFix
{
    internal static partial class NativeRenderers
    {
        /// <summary>
        /// Keeps, in order, the renderers that the skin or the model names or that sit at a known
        /// native path. Of kept renderers sharing a name only the best ranked stay (skin, then
        /// model, then known path), and of several at one path only the first.
        /// </summary>
        private static T[] Select<T>(T[] renderers, Func<T, string> name, Func<T, bool> inSkin, Func<T, bool> inModel, Func<T, string> path, Func<T, bool> knownPath) where T : Renderer
        {
            Func<T, int> rank = x => inSkin(x) ? 0 : inModel(x) ? 1 : knownPath(x) ? 2 : 3;
            var kept = renderers.Where(x => rank(x) < 3).ToArray();
            var best = kept.GroupBy(name).ToDictionary(g => g.Key ?? "", g => g.Min(rank));
            var paths = new HashSet<string>(StringComparer.Ordinal);
            return kept.Where(x => rank(x) == best[name(x) ?? ""] && paths.Add(path(x))).ToArray();
        }
    }
}
