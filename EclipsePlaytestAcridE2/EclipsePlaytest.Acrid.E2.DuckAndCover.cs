/*
 * Registers a playtest Acrid skin by loading a hash-checked mesh, motion bank and albedo next to
 * the plugin, binding them to the native Croco model, and appending the new SkinDef to both the
 * game model's and the survivor display's skin controllers. Awake stores the plugin in a static
 * field and makes the skin catalog's initializer depend on this type, so the static InitializeSkin
 * runs during catalog startup and drives the Register coroutine. Register moves through named
 * stages, recording each one in registrationStage so a failure log can say where it stopped.
 * Fields set by Register (templates, native mesh and material, registered flag) are read later by
 * SyncDisplaySkins, which runs on game load and main-menu start to refresh the display model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using EclipseSkinRuntimeFix;
using Eclipse.AdvancedSkins;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace EclipsePlaytestAcridE2
{
    [BepInPlugin(Guid, "Acrid - Duck and Cover (Playtest)", Version), BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency), BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class DuckAndCover : BaseUnityPlugin
    {
        /// <summary>
        /// SkinId is used as the SkinDef name and must also match the manifest's skinId and the
        /// motion bank's SkinId.
        /// </summary>
        public const string Guid = "eclipseplaytest.acrid.e2", Version = "0.1.4", SkinId = "EclipsePlaytestAcridE2DuckAndCover";
        /// <summary>
        /// Updated before each phase of Register so that both failure and inventory logs name the
        /// last phase reached.
        /// </summary>
        private string registrationStage = "not-started";
        private SkinDefParams nativeParameters;
        /// <summary>
        /// The static initializer reaches the plugin only through this field; while it is null,
        /// InitializeSkin does nothing.
        /// </summary>
        private static DuckAndCover instance;
        private string folder;
        /// <summary>
        /// Absolute realtimeSinceStartup value, set 45 seconds ahead when registration begins.
        /// </summary>
        private float deadline;
        private bool registered;
        private GameObject modelPrefab, displayModelPrefab;
        private Mesh nativeMesh;
        private Material nativeMaterial;
        /// <summary>
        /// Addressables handles are added here and never released, so the assets they loaded stay
        /// in memory for the plugin's lifetime.
        /// </summary>
        private readonly List<AsyncOperationHandle> retainedAssets = new List<AsyncOperationHandle>();
        private AssetManifest manifest;
        private IDisposable registration;

        /// <summary>
        /// JsonUtility fills only public fields of [Serializable] types, so these field names must
        /// match the keys in duck-assets.json.
        /// </summary>
        [Serializable] public sealed class AssetFile { public string file, sha256; }
        [Serializable] public sealed class AssetManifest { public int schema; public string skinId, revision; public AssetFile mesh, motion, albedo; public string[] nativeBoneNames; }

        private void Awake()
        {
            instance = this;
            folder = Path.GetDirectoryName(Info.Location);
            // Makes SkinCatalog's initializer depend on this type, so InitializeSkin is ordered
            // before the catalog is built.
            SystemInitializerInjector.InjectDependency(typeof(SkinCatalog), typeof(DuckAndCover));
            RoR2Application.onLoad += SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised += SyncDisplaySkins;
        }

        /// <summary>
        /// Runs only after BodyCatalog and SurvivorCatalog are ready, because Register looks up the
        /// Croco body and survivor display.
        /// </summary>
        [SystemInitializer(typeof(BodyCatalog), typeof(SurvivorCatalog))]
        private static System.Collections.IEnumerator InitializeSkin()
        {
            // The timeout clock starts here, so the 45 seconds cover only registration, not
            // earlier startup.
            if (!instance) yield break; instance.deadline = Time.realtimeSinceStartup + 45f;
            instance.Logger.LogInfo("ACRID_E2_REGISTRATION_BEGIN version=" + Version + " location=" + instance.Info.Location);
            var work = instance.Register();
            while (true)
            {
                // C# forbids yield return inside a try that has a catch, so Register is stepped by
                // hand and only MoveNext is guarded; any exception, including a timeout, is logged
                // with its stage and ends registration without reaching the caller.
                try { if (!work.MoveNext()) break; } catch (Exception e) { instance.Logger.LogError("ACRID_E2_REGISTRATION_FAILED stage=" + instance.registrationStage + " version=" + Version + " location=" + instance.Info.Location + " " + e); break; }
                yield return work.Current;
            }
        }

        /// <summary>
        /// Only called while polling Addressables loads; the exception surfaces through MoveNext in
        /// InitializeSkin.
        /// </summary>
        private void CheckDeadline() { if (Time.realtimeSinceStartup > deadline) throw new TimeoutException("Duck asset loading timed out; other startup work continues."); }

        private byte[] ReadAsset(AssetFile entry)
        {
            // A file name must equal its own bare file name and contain no "..", so entries cannot
            // reach outside the plugin folder; the hash must be exactly 64 characters.
            if (entry == null || string.IsNullOrWhiteSpace(entry.file) || Path.GetFileName(entry.file) != entry.file || entry.file.Contains("..") || entry.sha256 == null || entry.sha256.Length != 64) throw new InvalidDataException("Invalid duck asset manifest entry");
            // 64 MiB, i.e. 67,108,864 bytes, is the largest file accepted.
            var path = Path.Combine(folder, entry.file); if (new FileInfo(path).Length > 64L * 1024 * 1024) throw new InvalidDataException("Duck asset too large");
            // BitConverter gives "AB-CD-..." form; removing dashes and lowercasing yields 64
            // lowercase hex characters, and the comparison is ordinal, so the manifest hash must
            // be written in lowercase.
            var bytes = File.ReadAllBytes(path); using (var sha = SHA256.Create()) if (BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() != entry.sha256) throw new InvalidDataException("Duck asset hash mismatch: " + entry.file); return bytes;
        }

        private void PrepareTemplate(GameObject model)
        {
            var preparedModel = model.GetComponent<AdvancedSkinModel>();
            // When the component reports an existing native snapshot, the skeleton checks and
            // capture are skipped, so repeated calls from SyncDisplaySkins only re-run Prepare.
            if (preparedModel && preparedModel.HasNativeSnapshot) { preparedModel.Prepare(); return; }
            var renderer = NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(model, true, nativeParameters).Single(r => r.name == "CrocoMesh");
            var animator = model.GetComponent<Animator>();
            if (!animator || renderer.bones.Length != manifest.nativeBoneNames.Length) throw new InvalidOperationException("Duck requires the original Croco skeleton");
            // Bones are compared slot by slot against the manifest, so a skeleton with the right
            // count but a different order or a missing bone is rejected, naming the first bad
            // index.
            for (int i = 0; i < renderer.bones.Length; ++i) if (!renderer.bones[i] || renderer.bones[i].name != manifest.nativeBoneNames[i]) throw new InvalidOperationException("Native bone slot mismatch " + i);
            var component = model.GetComponent<AdvancedSkinModel>() ?? model.AddComponent<AdvancedSkinModel>();
            component.CaptureNativeTemplate(renderer, animator, nativeMesh, new[] { nativeMaterial }); component.Prepare();
        }

        /// <summary>
        /// The same six clip names key both TravelPerCycle and CyclesPerWorldMetre; ContactCues
        /// come from the "walk" clip and the reference foot is the bank bone named "FootL" (-1 if
        /// absent).
        /// </summary>
        private static GaitCalibration DuckGait(MotionBank bank)
        {
            var gait = new GaitCalibration { ReferenceFoot = Array.FindIndex(bank.Bones, b => b.Name == "FootL"), ContactCues = bank.Find("walk").Cues };
            gait.TravelPerCycle.Add("walk", new V3(0, -3.1666667f, 0)); gait.TravelPerCycle.Add("run", new V3(0, -5.3333335f, 0)); gait.TravelPerCycle.Add("sprint", new V3(0, -6.3333335f, 0));
            gait.TravelPerCycle.Add("backpedal", new V3(0, 2.3333333f, 0)); gait.TravelPerCycle.Add("strafe_left", new V3(-2.3333333f, 0, 0)); gait.TravelPerCycle.Add("strafe_right", new V3(2.3333333f, 0, 0));
            gait.MaximumCyclesPerSecond = 1.8; gait.Acceleration = 5;
            gait.CyclesPerWorldMetre.Add("walk", .13571428f); gait.CyclesPerWorldMetre.Add("run", .19285715f); gait.CyclesPerWorldMetre.Add("sprint", .14705883f); gait.CyclesPerWorldMetre.Add("backpedal", .12857142f); gait.CyclesPerWorldMetre.Add("strafe_left", .12857142f); gait.CyclesPerWorldMetre.Add("strafe_right", .12857142f);
            gait.Validate(bank); return gait;
        }

        private System.Collections.IEnumerator Register()
        {
            registrationStage = "asset-manifest";
            manifest = JsonUtility.FromJson<AssetManifest>(File.ReadAllText(Path.Combine(folder, "duck-assets.json")));
            // Requires schema 1, the expected SkinId, a non-blank revision and exactly 94 native
            // bone names, the same count later required of the native mesh's bindposes.
            if (manifest == null || manifest.schema != 1 || manifest.skinId != SkinId || string.IsNullOrWhiteSpace(manifest.revision) || manifest.nativeBoneNames == null || manifest.nativeBoneNames.Length != 94) throw new InvalidDataException("Invalid duck asset identity");
            registrationStage = "asset-decode";
            MotionBank motion;
            using (var stream = new MemoryStream(ReadAsset(manifest.motion), false)) motion = MotionBank.Read(stream);
            if (motion.SkinId != SkinId) throw new InvalidDataException("Motion identity mismatch"); motion.Find("idle");
            CrocoStateMotionSource.ValidateBank(motion); var gait = DuckGait(motion);
            // The mesh reader takes the already-loaded motion bank, so motion must be decoded
            // first.
            Mesh skinMesh; using (var stream = new MemoryStream(ReadAsset(manifest.mesh), false)) skinMesh = SkinMesh.Read(stream, motion);
            // The 2x2 size is a placeholder; LoadImage replaces size and contents, and passing
            // false keeps a CPU-readable copy.
            var albedo = new Texture2D(2, 2, TextureFormat.RGBA32, true, false) { name = "DuckAndCoverAlbedo", filterMode = FilterMode.Trilinear, anisoLevel = 4 };
            if (!ImageConversion.LoadImage(albedo, ReadAsset(manifest.albedo), false)) throw new InvalidDataException("Invalid duck albedo");
            registrationStage = "native-body";
            var nativeBody = BodyCatalog.FindBodyPrefab("CrocoBody"); if (!nativeBody || !nativeBody.GetComponent<ModelLocator>()) throw new InvalidOperationException("Croco body unavailable");
            modelPrefab = nativeBody.GetComponent<ModelLocator>().modelTransform.gameObject;
            var skinController = modelPrefab.GetComponent<ModelSkinController>(); if (!skinController || skinController.skins == null || skinController.skins.Length == 0) throw new InvalidOperationException("Native Croco skins unavailable");
            // If a skin with this name is already on the controller, registration stops quietly
            // instead of adding a duplicate.
            if (skinController.skins.Any(s => s && s.name == SkinId)) yield break;
            registrationStage = "native-parameters";
            var baseSkin = skinController.skins[0]; var baseParameters = baseSkin.skinDefParams;
            // Parameters come from the first native skin, either referenced directly or loaded
            // through its Addressables key.
            if (!baseParameters && baseSkin.skinDefParamsAddress != null && baseSkin.skinDefParamsAddress.RuntimeKeyIsValid())
            {
                var operation = Addressables.LoadAssetAsync<SkinDefParams>(baseSkin.skinDefParamsAddress.RuntimeKey);
                retainedAssets.Add(operation);
                // Polls once per frame; past the deadline CheckDeadline throws and registration
                // ends.
                while (!operation.IsDone) { CheckDeadline(); yield return null; }
                baseParameters = operation.Result;
            }
            if (!baseParameters) throw new InvalidOperationException("Native skin parameters unavailable");
            nativeParameters = baseParameters;
            registrationStage = "native-renderer-binding"; var nativeRenderers = NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(modelPrefab, true, nativeParameters);
            var nativeRenderer = nativeRenderers.Single(r => r.name == "CrocoMesh");
            var nativeMeshBinding = NativeParameterBinding.MeshReplacement(nativeParameters, nativeRenderer);
            nativeMesh = nativeMeshBinding.mesh;
            if (!nativeMesh && nativeMeshBinding.meshAddress != null && nativeMeshBinding.meshAddress.RuntimeKeyIsValid())
            {
                var operation = Addressables.LoadAssetAsync<Mesh>(nativeMeshBinding.meshAddress.RuntimeKey);
                retainedAssets.Add(operation);
                while (!operation.IsDone) { CheckDeadline(); yield return null; }
                nativeMesh = operation.Result;
            }
            // Fallback order for the mesh is the parameter's direct reference, then its address,
            // then whatever the renderer already holds.
            if (!nativeMesh) nativeMesh = nativeRenderer.sharedMesh;
            if (!nativeMesh || nativeMesh.bindposes.Length != 94) throw new InvalidOperationException("Native fallback mesh invalid");
            var rendererInfo = NativeParameterBinding.RendererInfo(nativeParameters, nativeRenderer); nativeMaterial = rendererInfo.defaultMaterial;
            if (!nativeMaterial && rendererInfo.defaultMaterialAddress != null && rendererInfo.defaultMaterialAddress.RuntimeKeyIsValid())
            {
                var operation = Addressables.LoadAssetAsync<Material>(rendererInfo.defaultMaterialAddress.RuntimeKey);
                retainedAssets.Add(operation);
                while (!operation.IsDone) { CheckDeadline(); yield return null; }
                nativeMaterial = operation.Result;
            }
            if (!nativeMaterial || !nativeMaterial.shader) throw new InvalidOperationException("Native fallback material invalid");
            registrationStage = "display-template";
            var survivor = SurvivorCatalog.FindSurvivorDefFromBody(nativeBody); if (!survivor || !survivor.displayPrefab) throw new InvalidOperationException("Croco display unavailable");
            var characterModel = survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true); if (!characterModel) throw new InvalidOperationException("Croco display model unavailable");
            displayModelPrefab = characterModel.gameObject;
            // Both the in-game model and the lobby display model get their native template
            // captured and prepared before any skin is published.
            PrepareTemplate(modelPrefab); PrepareTemplate(displayModelPrefab);
            // The display model may lack a skin controller, so one is added to receive the skin
            // list at the end of Register.
            var displaySkinController = characterModel.GetComponent<ModelSkinController>() ?? characterModel.gameObject.AddComponent<ModelSkinController>();
            // Copies the native material and swaps in the duck albedo with a white tint, turning
            // off emission, flowmap, forced specular and limb-removal properties and keywords.
            var material = new Material(nativeMaterial) { name = "matEclipseAcridE2Duck" }; material.SetTexture("_MainTex", albedo); material.SetColor("_Color", Color.white); material.SetFloat("_NormalStrength", 0); material.SetFloat("_Smoothness", .16f); material.SetFloat("_SpecularStrength", .15f); material.SetFloat("_SpecularExponent", 8); material.SetFloat("_EmPower", 0); material.SetTexture("_EmTex", Texture2D.blackTexture); material.DisableKeyword("FLOWMAP"); material.SetFloat("_FlowmapOn", 0); material.SetFloat("_FlowEmissionStrength", 0); material.DisableKeyword("FORCE_SPEC"); material.SetFloat("_ForceSpecOn", 0); material.DisableKeyword("LIMBREMOVAL"); material.SetFloat("_LimbRemovalOn", 0);
            registrationStage = "skin-definition";
            AdvancedSkinRegistry.Register(new AdvancedSkinDefinition { Mesh = skinMesh, Motion = motion, FallbackClip = "idle", AirTransitionSeconds = .16f,
                CreateEffects = renderer => new CrocoLeapCosmetics(renderer), CreateMotionSource = (animator, bank) => new CrocoModelMotionSource(animator, bank, true),
                CreateMotionTiming = (renderer, bank) => new CrocoModelGaitTiming(renderer, bank, gait) });
            // A mesh with no vertices or triangles draws nothing, so replacing CrocoSpineMesh with
            // it hides the spines under this skin.
            var emptySpines = new Mesh { name = "EclipseAcridE2EmptySpines" }; emptySpines.vertices = Array.Empty<Vector3>(); emptySpines.triangles = Array.Empty<int>();
            // The empty address gives no valid runtime key, matching the RuntimeKeyIsValid checks
            // used above, so the direct material reference is the one in effect.
            rendererInfo.defaultMaterial = material; rendererInfo.defaultMaterialAddress = new AssetReferenceT<Material>("");
            var parameters = ScriptableObject.CreateInstance<SkinDefParams>(); parameters.rendererInfos = new[] { rendererInfo }; parameters.meshReplacements = new[] {
                new SkinDefParams.MeshReplacement { renderer = nativeRenderer, mesh = skinMesh, meshAddress = new AssetReferenceT<Mesh>("") },
                new SkinDefParams.MeshReplacement { renderer = nativeRenderers.Single(r => r.name == "CrocoSpineMesh"), mesh = emptySpines, meshAddress = new AssetReferenceT<Mesh>("") } };
            // unlockableDef is null, so the skin is not locked behind an unlockable; its icon and
            // base skin are borrowed from the first native skin.
            var skin = ScriptableObject.CreateInstance<SkinDef>(); skin.name = SkinId; skin.nameToken = "ECLIPSE_PLAYTEST_ACRID_E2_DUCK_AND_COVER"; LanguageAPI.Add(skin.nameToken, "Duck and Cover (Playtest)"); skin.unlockableDef = null; skin.rootObject = modelPrefab; skin.baseSkins = new[] { baseSkin }; skin.skinDefParams = parameters; skin.icon = baseSkin.icon;
            registrationStage = "publish";
            registration = AdvancedSkinApplications.Register(skin, skinMesh);
            // The new skin is appended last; the display controller receives a clone, so the two
            // controllers hold separate arrays with the same entries, and registered is set only
            // after this succeeds.
            var skins = skinController.skins.Concat(new[] { skin }).ToArray(); skinController.skins = skins; displaySkinController.skins = (SkinDef[])skins.Clone(); registered = true; registrationStage = "registered"; LogSkinInventory(); Logger.LogInfo("ACRID_E2_REGISTERED revision=" + manifest.revision + " customBones=" + motion.Bones.Length + " unlocked=true audio=not_integrated items=uncalibrated");
        }


        /// <summary>
        /// Logs the names of the non-null skins on the game model's controller, or an empty list
        /// when there is no controller.
        /// </summary>
        private void LogSkinInventory()
        {
            if (!modelPrefab) return;
            var controller = modelPrefab.GetComponent<ModelSkinController>();
            Logger.LogInfo("ACRID_E2_CATALOG stage=" + registrationStage + " skins=" + string.Join(";", (controller && controller.skins != null ? controller.skins : Array.Empty<SkinDef>()).Where(s => s).Select(s => s.name)));
        }

        /// <summary>
        /// Handles game load and main-menu start; before registration succeeds it only logs the
        /// inventory.
        /// </summary>
        private void SyncDisplaySkins()
        {
            LogSkinInventory();
            if (!registered) return;
            try
            {
                if (!displayModelPrefab) throw new InvalidOperationException("Prepared duck display was destroyed");
                PrepareTemplate(displayModelPrefab);
                var controller = displayModelPrefab.GetComponent<ModelSkinController>();
                if (!controller) throw new InvalidOperationException("Prepared duck display controller was removed");
                // Re-copies the game model's current skin list, so skins added to it after
                // registration also reach the display; failures are logged rather than thrown out
                // of the event handler.
                controller.skins = (SkinDef[])modelPrefab.GetComponent<ModelSkinController>().skins.Clone();
            }
            catch (Exception e) { Logger.LogError("ACRID_E2_DISPLAY_FAILED " + e); }
        }

        private void OnDestroy()
        {
            RoR2Application.onLoad -= SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised -= SyncDisplaySkins;
            // Null when Register never reached the publish stage.
            registration?.Dispose();
            // Clears the static field only if it still points to this plugin, leaving a newer
            // instance in place.
            if (instance == this) instance = null;
        }
    }
}
