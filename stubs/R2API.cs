// Plain stand-in for R2API: language tokens and system initializer dependencies, handed to the
// game stand-in.
using System;
using System.Collections.Generic;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) { RoR2.Language.Strings[key] = value; }
    }
}

namespace R2API.Utils
{
    public static class SystemInitializerInjector
    {
        internal static readonly Dictionary<Type, List<Type>> Dependencies = new Dictionary<Type, List<Type>>();
        public static void InjectDependency(Type initialized, Type dependency)
        {
            List<Type> list;
            if (!Dependencies.TryGetValue(initialized, out list)) Dependencies[initialized] = list = new List<Type>();
            list.Add(dependency);
        }
    }
}
