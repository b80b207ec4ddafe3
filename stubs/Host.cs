// Plain stand-in for the game's start-up and frame loop: loads the plug-ins, runs the system
// initializers in dependency order, raises the load and main-menu events, and steps frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using R2API.Utils;
using RoR2;
using RoR2.UI.MainMenu;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Stubs
{
    /// <summary>
    /// Clears the world and catalogs, loads each given plug-in, then runs the SystemInitializer
    /// static methods of the game and plug-in assemblies depth-first. Declared and injected
    /// dependency types go first, a cycle throws, and enumerator results are drained with one
    /// frameCount tick per step. Frame calls Update, then LateUpdate, on enabled behaviours of
    /// active objects, and Stop destroys only the plug-in objects.
    /// </summary>
    public static class Host
    {
        private static readonly List<GameObject> Plugins = new List<GameObject>();

        // Starts afresh: what an earlier start made is destroyed and the catalogs are emptied.
        public static void Start(params Type[] plugins)
        {
            foreach (var gameObject in GameObject.All.ToArray()) Object.Destroy(gameObject);
            Plugins.Clear();
            BodyCatalog.Bodies.Clear();
            SurvivorCatalog.Survivors.Clear();
            SkinCatalog.allSkinDefs = new SkinDef[0];
            UnityEngine.AddressableAssets.Addressables.Assets.Clear();
            SystemInitializerInjector.Dependencies.Clear();
            foreach (var plugin in plugins) Plugins.Add(Chainloader.Load(plugin).gameObject);
            var assemblies = new[] { typeof(BodyCatalog).Assembly }.Concat(plugins.Select(p => p.Assembly)).Distinct();
            var methods = assemblies.SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.GetCustomAttribute<SystemInitializerAttribute>() != null).ToList();
            var done = new HashSet<MethodInfo>();
            foreach (var method in methods) Run(method, methods, done, new HashSet<MethodInfo>());
            RoR2Application.onLoad?.Invoke();
            MainMenu();
        }

        private static void Run(MethodInfo method, List<MethodInfo> methods, HashSet<MethodInfo> done, HashSet<MethodInfo> visiting)
        {
            if (done.Contains(method)) return;
            if (!visiting.Add(method)) throw new InvalidOperationException("Initializer cycle at " + method.DeclaringType);
            List<Type> injected;
            var dependencies = method.GetCustomAttribute<SystemInitializerAttribute>().dependencies
                .Concat(SystemInitializerInjector.Dependencies.TryGetValue(method.DeclaringType, out injected) ? injected : new List<Type>());
            foreach (var dependency in dependencies.ToArray())
                foreach (var other in methods.Where(m => m.DeclaringType == dependency)) Run(other, methods, done, visiting);
            // An enumerator is stepped one frame at a time.
            var work = method.Invoke(null, null) as IEnumerator;
            while (work != null && work.MoveNext()) Time.frameCount++;
            done.Add(method);
        }

        public static void Frame(float seconds)
        {
            Time.deltaTime = seconds;
            Time.frameCount++;
            foreach (var name in new[] { "Update", "LateUpdate" })
                foreach (var behaviour in MonoBehaviour.Live.ToArray())
                    if (behaviour && behaviour.enabled && behaviour.gameObject.activeSelf) Object.Call(behaviour, name);
        }

        public static void MainMenu() { MainMenuController.OnMainMenuInitialised?.Invoke(); }

        public static void Stop()
        {
            foreach (var plugin in Plugins) Object.Destroy(plugin);
            Plugins.Clear();
        }
    }
}
