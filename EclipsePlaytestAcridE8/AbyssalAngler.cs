/*
 * Loads a custom Croco skin from files beside the plugin, checks each file against a SHA-256 hash
 * from a JSON manifest, and adds the skin to both the body model's and the survivor display
 * model's ModelSkinController. Awake records the instance and plugin folder and makes
 * SkinCatalog's initializer wait for this type; InitializeSkin then steps the Register coroutine
 * after the body and survivor catalogs load, under a 45-second deadline. Every Unity object made
 * during registration passes through Own, and every Addressables handle goes into retainedAssets,
 * so ReleaseUncommitted can destroy or release them if registration stops before committing. Once
 * registered, SyncDisplaySkins copies the body skins onto the display controller when the game
 * finishes loading and when the main menu initialises.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using Eclipse.AdvancedSkins;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace EclipsePlaytestAcridE8 {
    [BepInPlugin(Guid, "Acrid - Abyssal Angler (Playtest)", Version)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class AbyssalAngler : BaseUnityPlugin {
        public const string Guid = "eclipseplaytest.acrid.e8";
        public const string Version = "0.1.3";
        /// <summary>
        /// Must equal the manifest's skinId, the motion bank's SkinId and the attachments file's
        /// skinId; it also becomes the runtime SkinDef name, which Register uses to detect an
        /// already-added skin.
        /// </summary>
        public const string SkinId = "EclipsePlaytestAcridE8AbyssalAngler";
        /// <summary>
        /// Set before each phase of Register, so a failure log or catalog log shows how far
        /// registration got.
        /// </summary>
        string registrationStage = "not-started";
        /// <summary>
        /// The base skin's SkinDefParams; Register sets it before ValidateTemplate or
        /// PrepareTemplate runs, and both read it to find the native renderers.
        /// </summary>
        SkinDefParams nativeParameters;
        /// <summary>
        /// Shape of animal-assets.json as read by JsonUtility; Register accepts only schema 1, a
        /// matching skinId, a non-blank revision and exactly 94 bone names, one per native bone
        /// slot in renderer order.
        /// </summary>
        [Serializable] public sealed class AssetManifest {
            public int schema;
            public string skinId;
            public string revision;
            public AssetFile mesh;
            public AssetFile motion;
            public AssetFile albedo;
            public AssetFile emission;
            public AssetFile normal;
            public AssetFile attachments;
            public AssetFile icon;
            public string[] nativeBoneNames;
        }
        /// <summary>
        /// A file name relative to the plugin folder plus its expected SHA-256 as 64 lowercase hex
        /// characters.
        /// </summary>
        [Serializable] public sealed class AssetFile {
            public string file;
            public string sha256;
        }

        [Serializable] public sealed class AttachmentsFile {
            public int schema;
            public string skinId;
            public SkinItemAttachmentRule[] rules;
        }

        /// <summary>
        /// Static because InitializeSkin is a static SystemInitializer and reaches the plugin only
        /// through this field.
        /// </summary>
        static AbyssalAngler instance;
        string folder;
        float deadline;
        /// <summary>
        /// Either this or registryCommitted being true makes ReleaseUncommitted keep everything,
        /// because the registry and published skins then hold the objects.
        /// </summary>
        bool registered;
        bool registryCommitted;
        GameObject modelPrefab;
        GameObject displayModelPrefab;
        Mesh nativeMesh;
        Material nativeMaterial;
        AssetManifest manifest;
        IDisposable registration;
        readonly List<UnityEngine.Object> pendingObjects = new List<UnityEngine.Object>();
        readonly List<AsyncOperationHandle> retainedAssets = new List<AsyncOperationHandle>();

        /// <summary>
        /// InjectDependency makes SkinCatalog's initializer wait for this type's SystemInitializer,
        /// so the new skin is in the controllers before the catalog is built.
        /// </summary>
        void Awake() {
            instance = this;
            folder = Path.GetDirectoryName(Info.Location);
            SystemInitializerInjector.InjectDependency(typeof(SkinCatalog), typeof(AbyssalAngler));
            RoR2Application.onLoad += SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised += SyncDisplaySkins;
        }

        /// <summary>
        /// Steps the routine by hand instead of yielding it directly, because C# forbids yield
        /// inside a try that has a catch; each MoveNext is wrapped alone, so an exception is logged
        /// with the current stage and ends the loop without failing other startup work. The finally
        /// runs on normal end, on failure and on early disposal.
        /// </summary>
        [SystemInitializer(typeof(BodyCatalog), typeof(SurvivorCatalog))]
        static IEnumerator InitializeSkin() {
            if (!instance) yield break;
            instance.deadline = Time.realtimeSinceStartup + 45f;
            instance.Logger.LogInfo("ACRID_E8_REGISTRATION_BEGIN version=" + Version + " location=" + instance.Info.Location);

            var routine = instance.Register();
            try {
                while (true) {
                    bool more;
                    try { more = routine.MoveNext(); }
                    catch (Exception exception) {
                        instance.Logger.LogError("ACRID_E8_REGISTRATION_FAILED stage=" + instance.registrationStage
                            + " version=" + Version + " location=" + instance.Info.Location + " " + exception);
                        break;
                    }
                    if (!more) break;
                    // Passes the null yields from Addressables waits back out, so the game
                    // advances a frame between polls.
                    yield return routine.Current;
                }
            } finally {
                (routine as IDisposable)?.Dispose();
                // The instance may be gone by now, since OnDestroy clears the static field.
                if (instance) instance.ReleaseUncommitted();
            }
        }

        /// <summary>
        /// Records the object so a failed registration destroys it; returns the same object for
        /// inline use.
        /// </summary>
        T Own<T>(T value) where T : UnityEngine.Object {
            pendingObjects.Add(value);
            return value;
        }

        /// <summary>
        /// Disposes the application registration, releases every Addressables handle, then destroys
        /// each owned object still alive; both lists are cleared so a second call does nothing.
        /// </summary>
        void ReleaseUncommitted() {
            if (registered || registryCommitted) return;
            registration?.Dispose();
            registration = null;
            foreach (var handle in retainedAssets)
                if (handle.IsValid()) Addressables.Release(handle);
            retainedAssets.Clear();
            foreach (var value in pendingObjects)
                if (value) Destroy(value);
            pendingObjects.Clear();
        }

        /// <summary>
        /// Throws unless the model has exactly one CrocoMesh renderer (Single throws on zero or
        /// several), an Animator, and bones whose names match the manifest slot by slot; e.g. a
        /// wrong name in slot 5 throws "Native bone slot mismatch 5".
        /// </summary>
        void ValidateTemplate(GameObject model) {
            var renderer = EclipseSkinRuntimeFix.NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(model, true, nativeParameters).Single(r => r.name == "CrocoMesh");
            if (!model.GetComponent<Animator>() || renderer.bones.Length != manifest.nativeBoneNames.Length)
                throw new InvalidOperationException("Original Croco template is required");
            for (int index = 0; index < renderer.bones.Length; index++) if (!renderer.bones[index] || renderer.bones[index].name != manifest.nativeBoneNames[index])
                throw new InvalidOperationException("Native bone slot mismatch " + index);
        }

        void CheckDeadline() {
            // realtimeSinceStartup ignores time scale and pauses; the exception surfaces in
            // InitializeSkin's catch.
            if (Time.realtimeSinceStartup > deadline) throw new TimeoutException("Animal asset loading timed out; other startup work continues.");
        }

        /// <summary>
        /// Rejects entries that name a directory or contain "..", and hashes not 64 characters
        /// long; files over 64 MiB (67,108,864 bytes) are refused before reading. The digest is
        /// compared as lowercase hex without dashes, so an uppercase hash in the manifest never
        /// matches.
        /// </summary>
        byte[] ReadAsset(AssetFile entry) {
            if (entry == null || string.IsNullOrWhiteSpace(entry.file) || Path.GetFileName(entry.file) != entry.file || entry.file.Contains("..") || entry.sha256 == null || entry.sha256.Length != 64)
                throw new InvalidDataException("Invalid animal asset manifest entry");
            string path = Path.Combine(folder, entry.file);
            if (new FileInfo(path).Length > 64 * 1024 * 1024) throw new InvalidDataException("Animal asset too large");
            byte[] buffer = File.ReadAllBytes(path);
            using (var sha = SHA256.Create())
                if (BitConverter.ToString(sha.ComputeHash(buffer)).Replace("-", "").ToLowerInvariant() != entry.sha256)
                    throw new InvalidDataException("Animal asset hash mismatch: " + entry.file);
            return buffer;
        }

        /// <summary>
        /// If the model already holds a native snapshot it only re-prepares, which lets
        /// SyncDisplaySkins call this repeatedly; otherwise it checks the skeleton and captures
        /// renderer, animator, nativeMesh and nativeMaterial as the template, so both fields must
        /// be set first.
        /// </summary>
        void PrepareTemplate(GameObject model) {
            var preparedModel = model.GetComponent<AdvancedSkinModel>();
            if (preparedModel && preparedModel.HasNativeSnapshot) { preparedModel.Prepare(); return; }
            var renderer = EclipseSkinRuntimeFix.NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(model, true, nativeParameters).Single(r => r.name == "CrocoMesh");
            var animator = model.GetComponent<Animator>();
            if (!animator || renderer.bones.Length != manifest.nativeBoneNames.Length)
                throw new InvalidOperationException("Animal requires the original Croco skeleton");
            for (int index = 0; index < renderer.bones.Length; index++)
                if (!renderer.bones[index] || renderer.bones[index].name != manifest.nativeBoneNames[index])
                    throw new InvalidOperationException("Native bone slot mismatch " + index);
            var skinModel = model.GetComponent<AdvancedSkinModel>();
            if (!skinModel) skinModel = model.AddComponent<AdvancedSkinModel>();
            skinModel.CaptureNativeTemplate(renderer, animator, nativeMesh, new[] { nativeMaterial });
            skinModel.Prepare();
        }

        static GaitCalibration AnimalGait(MotionBank bank) {
            return null;
        }

        /// <summary>
        /// Runs the phases in order, each labelled by registrationStage; any throw ends
        /// registration. All files are read and decoded before the game's Croco body is touched,
        /// and the routine yields only while waiting on Addressables loads.
        /// </summary>
        IEnumerator Register() {
            var attachmentProfile = default(SkinItemAttachmentProfile);

            registrationStage = "asset-manifest";
            manifest = JsonUtility.FromJson<AssetManifest>(File.ReadAllText(Path.Combine(folder, "animal-assets.json")));
            if (manifest == null || manifest.schema != 1 || manifest.skinId != SkinId || string.IsNullOrWhiteSpace(manifest.revision) || manifest.nativeBoneNames == null || manifest.nativeBoneNames.Length != 94)
                throw new InvalidDataException("Invalid animal asset identity");
            registrationStage = "asset-decode";
            MotionBank motion;
            using (var input = new MemoryStream(ReadAsset(manifest.motion), false)) motion = MotionBank.Read(input);
            if (motion.SkinId != SkinId) throw new InvalidDataException("Motion identity mismatch");
            // "idle" is the clip later named as FallbackClip.
            motion.Find("idle");
            CrocoStateMotionSource.ValidateBank(motion);
            AnimalGait(motion);
            var attachments = JsonUtility.FromJson<AttachmentsFile>(Encoding.UTF8.GetString(ReadAsset(manifest.attachments)));
            if (attachments == null || attachments.schema != 1 || attachments.skinId != SkinId) throw new InvalidDataException("Attachment profile identity mismatch");
            attachmentProfile = new SkinItemAttachmentProfile(attachments.rules, motion);

            Mesh mesh;
            using (var meshInput = new MemoryStream(ReadAsset(manifest.mesh), false)) mesh = Own(SkinMesh.Read(meshInput, motion));
            // The 2x2 size is replaced by LoadImage with the image's own size; the last
            // constructor argument marks albedo and emission as sRGB and the normal map as linear.
            var albedo = Own(new Texture2D(2, 2, TextureFormat.RGBA32, true, false) { name = "AbyssalAnglerAlbedo", filterMode = FilterMode.Trilinear, anisoLevel = 4 });
            if (!albedo.LoadImage(ReadAsset(manifest.albedo), false)) throw new InvalidDataException("Invalid animal albedo");
            // The normal map needs tangents that match the decoded mesh.
            mesh.RecalculateTangents();
            var normal = Own(new Texture2D(2, 2, TextureFormat.RGBA32, true, true) { name = "AbyssalAnglerNormal", filterMode = FilterMode.Trilinear, anisoLevel = 4 });
            if (!normal.LoadImage(ReadAsset(manifest.normal), false)) throw new InvalidDataException("Invalid animal normal map");
            var emission = Own(new Texture2D(2, 2, TextureFormat.RGBA32, true, false) { name = "AbyssalAnglerLureEmission", filterMode = FilterMode.Trilinear, anisoLevel = 4 });
            if (!emission.LoadImage(ReadAsset(manifest.emission), false)) throw new InvalidDataException("Invalid lure emission map");
            // No mipmaps: the icon is shown at a fixed UI size.
            var icon = Own(new Texture2D(2, 2, TextureFormat.RGBA32, false, false));
            if (!icon.LoadImage(ReadAsset(manifest.icon), false)) throw new InvalidDataException("Invalid animal icon");

            registrationStage = "native-body";
            var body = BodyCatalog.FindBodyPrefab("CrocoBody");
            if (!body || !body.GetComponent<ModelLocator>()) throw new InvalidOperationException("Croco body unavailable");
            modelPrefab = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            var nativeController = modelPrefab.GetComponent<ModelSkinController>();
            if (!nativeController || nativeController.skins == null || nativeController.skins.Length == 0) throw new InvalidOperationException("Native Croco skins unavailable");
            // A skin with this name is already present, so the routine ends quietly; registered
            // stays false, so the textures and mesh made above are destroyed in the finally.
            if (nativeController.skins.Any(s => s && s.name == SkinId)) yield break;

            registrationStage = "native-parameters";
            // The first skin is the default; it supplies the native parameters and is the new
            // skin's base skin.
            var baseSkin = nativeController.skins[0];
            var parameters = baseSkin.skinDefParams;
            if (!parameters && baseSkin.skinDefParamsAddress != null && baseSkin.skinDefParamsAddress.RuntimeKeyIsValid()) {
                // The handle is recorded before waiting, so a timeout still releases it.
                var loadHandle = Addressables.LoadAssetAsync<SkinDefParams>(baseSkin.skinDefParamsAddress.RuntimeKey);
                retainedAssets.Add(loadHandle);
                while (!loadHandle.IsDone) { CheckDeadline(); yield return null; }
                parameters = loadHandle.Result;
            }
            if (!parameters) throw new InvalidOperationException("Native skin parameters unavailable");
            nativeParameters = parameters;
            registrationStage = "native-renderer-binding";
            var nativeRenderers = EclipseSkinRuntimeFix.NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(modelPrefab, true, parameters);
            var renderer = nativeRenderers.Single(r => r.name == "CrocoMesh");
            var meshReplacement = EclipseSkinRuntimeFix.NativeParameterBinding.MeshReplacement(parameters, renderer);
            nativeMesh = meshReplacement.mesh;
            if (!nativeMesh && meshReplacement.meshAddress != null && meshReplacement.meshAddress.RuntimeKeyIsValid()) {
                var loadHandle = Addressables.LoadAssetAsync<Mesh>(meshReplacement.meshAddress.RuntimeKey);
                retainedAssets.Add(loadHandle);
                while (!loadHandle.IsDone) { CheckDeadline(); yield return null; }
                nativeMesh = loadHandle.Result;
            }
            // Falls back from the replacement mesh to its address, then to the renderer's shared
            // mesh.
            if (!nativeMesh) nativeMesh = renderer.sharedMesh;
            // 94 bind poses match the 94 bone names the manifest must list.
            if (!nativeMesh || nativeMesh.bindposes.Length != 94) throw new InvalidOperationException("Native fallback mesh invalid");
            var rendererInfo = EclipseSkinRuntimeFix.NativeParameterBinding.RendererInfo(parameters, renderer);
            nativeMaterial = rendererInfo.defaultMaterial;
            if (!nativeMaterial && rendererInfo.defaultMaterialAddress != null && rendererInfo.defaultMaterialAddress.RuntimeKeyIsValid()) {
                var loadHandle = Addressables.LoadAssetAsync<Material>(rendererInfo.defaultMaterialAddress.RuntimeKey);
                retainedAssets.Add(loadHandle);
                while (!loadHandle.IsDone) { CheckDeadline(); yield return null; }
                nativeMaterial = loadHandle.Result;
            }
            if (!nativeMaterial || !nativeMaterial.shader) throw new InvalidOperationException("Native fallback material invalid");

            registrationStage = "display-template";
            var survivor = SurvivorCatalog.FindSurvivorDefFromBody(body);
            if (!survivor || !survivor.displayPrefab) throw new InvalidOperationException("Croco display unavailable");
            // The true argument also searches inactive children.
            var displayModel = survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true);
            if (!displayModel) throw new InvalidOperationException("Croco display model unavailable");
            displayModelPrefab = displayModel.gameObject;
            // Both models are checked before either is prepared, so a bad display model throws
            // before the body model gets an AdvancedSkinModel.
            ValidateTemplate(modelPrefab); ValidateTemplate(displayModelPrefab);
            var spineRenderer = nativeRenderers.Single(r => r.name == "CrocoSpineMesh");
            PrepareTemplate(modelPrefab); PrepareTemplate(displayModelPrefab);
            var displayController = displayModel.GetComponent<ModelSkinController>() ?? displayModel.gameObject.AddComponent<ModelSkinController>();

            // A copy keeps the native shader; each disabled keyword has its float toggle zeroed
            // too, so keyword and property agree.
            var skinMaterial = Own(new Material(nativeMaterial) { name = "matEclipseAcridE8AbyssalAngler" });
            skinMaterial.SetTexture("_MainTex", albedo);
            skinMaterial.SetColor("_Color", Color.white);
            skinMaterial.SetTexture("_NormalTex", normal);
            skinMaterial.SetFloat("_NormalStrength", 0.28f);
            skinMaterial.SetFloat("_Smoothness", 0.34f);
            skinMaterial.SetFloat("_SpecularStrength", 0.15f);
            skinMaterial.SetFloat("_SpecularExponent", 8f);
            skinMaterial.SetFloat("_EmPower", 0.65f);
            skinMaterial.SetTexture("_EmTex", emission);
            skinMaterial.DisableKeyword("FLOWMAP"); skinMaterial.SetFloat("_FlowmapOn", 0f); skinMaterial.SetFloat("_FlowEmissionStrength", 0f);
            skinMaterial.DisableKeyword("FORCE_SPEC"); skinMaterial.SetFloat("_ForceSpecOn", 0f);
            skinMaterial.DisableKeyword("LIMBREMOVAL"); skinMaterial.SetFloat("_LimbRemovalOn", 0f);

            registrationStage = "skin-definition";
            var definition = new AdvancedSkinDefinition {
                Mesh = mesh,
                Motion = motion,
                FallbackClip = "idle",
                AirTransitionSeconds = 0.16f,
                CreateAttachments = (r, anchor) => new NativeSkinItemAttachments(r, anchor, attachmentProfile),
                CreateEffects = r => new CrocoLeapCosmetics(r),
                CreateMotionSource = (a, m) => new CrocoModelMotionSource(a, m, true)
            };

            // A mesh with no vertices or triangles replaces the spine mesh, so that renderer draws
            // nothing under this skin.
            var emptySpines = Own(new Mesh { name = "EclipseAcridE8EmptySpines" });
            emptySpines.vertices = Array.Empty<Vector3>(); emptySpines.triangles = Array.Empty<int>();
            rendererInfo.defaultMaterial = skinMaterial; rendererInfo.defaultMaterialAddress = new AssetReferenceT<Material>(string.Empty);
            var skinParameters = Own(ScriptableObject.CreateInstance<SkinDefParams>());
            skinParameters.rendererInfos = new[] { rendererInfo };
            skinParameters.meshReplacements = new[] {
                new SkinDefParams.MeshReplacement { renderer = renderer, mesh = mesh, meshAddress = new AssetReferenceT<Mesh>(string.Empty) },
                new SkinDefParams.MeshReplacement { renderer = spineRenderer, mesh = emptySpines, meshAddress = new AssetReferenceT<Mesh>(string.Empty) }
            };
            // With unlockableDef null the skin needs no unlock, as the final log's unlocked=true
            // reports.
            var runtimeSkin = Own(ScriptableObject.CreateInstance<SkinDef>());
            runtimeSkin.name = SkinId;
            runtimeSkin.nameToken = "ECLIPSE_PLAYTEST_ACRID_E8_ABYSSAL_ANGLER";
            LanguageAPI.Add(runtimeSkin.nameToken, "Abyssal Angler (Playtest)");
            runtimeSkin.unlockableDef = null;
            runtimeSkin.rootObject = modelPrefab;
            runtimeSkin.baseSkins = new[] { baseSkin };
            runtimeSkin.skinDefParams = skinParameters;
            runtimeSkin.icon = Own(Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(0.5f, 0.5f)));
            // The new skin goes last, and the display controller gets its own array copy rather
            // than sharing the body's.
            var publishedSkins = nativeController.skins.Concat(new[] { runtimeSkin }).ToArray();
            var displayedSkins = (SkinDef[])publishedSkins.Clone();
            AdvancedSkinRegistry.Register(definition);
            // From here on a failure no longer destroys owned objects, because the registry
            // already holds the definition.
            registryCommitted = true;
            registrationStage = "publish";
            registration = AdvancedSkinApplications.Register(runtimeSkin, mesh);

            nativeController.skins = publishedSkins;
            displayController.skins = displayedSkins;
            // Set only after both controllers hold the new arrays; SyncDisplaySkins does nothing
            // until then.
            registered = true;
            registrationStage = "registered";
            LogSkinInventory();
            Logger.LogInfo("ACRID_E8_REGISTERED revision=" + manifest.revision
                + " customBones=" + motion.Bones.Length + " unlocked=true audio=not_integrated items=species_profile_candidate");
        }

        /// <summary>
        /// Logs the body controller's non-null skin names joined by ";", or an empty list if the
        /// controller or array is missing.
        /// </summary>
        void LogSkinInventory() {
            if (!modelPrefab) return;
            var controller = modelPrefab.GetComponent<ModelSkinController>();
            Logger.LogInfo("ACRID_E8_CATALOG stage=" + registrationStage + " skins=" + string.Join(";",
                (controller && controller.skins != null ? controller.skins : Array.Empty<SkinDef>()).Where(s => s).Select(s => s.name)));
        }

        /// <summary>
        /// Errors are logged rather than thrown, so other subscribers to the load and menu events
        /// still run.
        /// </summary>
        void SyncDisplaySkins() {
            LogSkinInventory();
            if (!registered) return;
            /* Menu/collection uses Croco's own display ModelSkinController. Rebuild
             * its skins from the current body controller each invocation. */
            try {
                if (!displayModelPrefab) throw new InvalidOperationException("Prepared animal display was destroyed");
                PrepareTemplate(displayModelPrefab);
                var displayController = displayModelPrefab.GetComponent<ModelSkinController>();
                if (!displayController) throw new InvalidOperationException("Prepared animal display controller was removed");
                displayController.skins = (SkinDef[])modelPrefab.GetComponent<ModelSkinController>().skins.Clone();
            } catch (Exception exception) {
                Logger.LogError("ACRID_E8_DISPLAY_FAILED " + exception);
            }
        }

        /// <summary>
        /// Cleanup runs before unsubscribing; the static field is cleared only when it still points
        /// at this plugin.
        /// </summary>
        void OnDestroy() {
            ReleaseUncommitted();
            RoR2Application.onLoad -= SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised -= SyncDisplaySkins;
            registration?.Dispose();
            if (instance == this) instance = null;
        }
    }
}
