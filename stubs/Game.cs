// Plain stand-in for the game: the skin, model and catalog types the plug-ins use, and the Croco
// survivor's body and display, made by the catalogs' initializers as the game would load them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SystemInitializerAttribute : Attribute
    {
        public SystemInitializerAttribute(params Type[] dependencies) { this.dependencies = dependencies; }
        public readonly Type[] dependencies;
    }

    public sealed class UnlockableDef : ScriptableObject { }

    public sealed class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
            public AssetReferenceT<Mesh> meshAddress;
        }
    }

    public sealed class SkinDef : ScriptableObject
    {
        public string nameToken;
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public SkinDefParams skinDefParams;
        public AssetReferenceT<SkinDefParams> skinDefParamsAddress;
        public Sprite icon;
    }

    public sealed class CharacterModel : MonoBehaviour
    {
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public AssetReferenceT<Material> defaultMaterialAddress;
        }
    }

    public sealed class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public sealed class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex;

        // The base skins go first; each renderer is found at the same path under this model as
        // under the skin's root object.
        public void ApplySkin(int skinIndex)
        {
            currentSkinIndex = skinIndex;
            Apply(skins[skinIndex]);
        }

        /// <summary>
        /// Only material and mesh replacements are applied here. The game's skins also switch game
        /// objects on or off and replace minion and projectile-ghost skins, and none of these exist
        /// in this stub.
        /// </summary>
        private void Apply(SkinDef skin)
        {
            foreach (var baseSkin in skin.baseSkins ?? new SkinDef[0]) if (baseSkin) Apply(baseSkin);
            var parameters = skin.skinDefParams ? skin.skinDefParams : Load(skin.skinDefParamsAddress);
            if (!parameters) return;
            foreach (var info in parameters.rendererInfos)
            {
                var renderer = Local(skin, info.renderer);
                var material = info.defaultMaterial ? info.defaultMaterial : Load(info.defaultMaterialAddress);
                if (renderer && material) renderer.sharedMaterials = new[] { material };
            }
            foreach (var replacement in parameters.meshReplacements)
            {
                var renderer = Local(skin, replacement.renderer) as SkinnedMeshRenderer;
                if (renderer) renderer.sharedMesh = replacement.mesh ? replacement.mesh : Load(replacement.meshAddress);
            }
        }

        private Renderer Local(SkinDef skin, Renderer renderer)
        {
            if (!renderer || !skin.rootObject) return null;
            var parts = new List<string>();
            for (Transform t = renderer.transform; t && t != skin.rootObject.transform; t = t.parent) parts.Insert(0, t.name);
            var found = transform.Find(string.Join("/", parts));
            return found ? found.GetComponent<Renderer>() : null;
        }

        private static T Load<T>(AssetReferenceT<T> address)
        {
            return address != null && address.RuntimeKeyIsValid() ? Addressables.LoadAssetAsync<T>(address.RuntimeKey).WaitForCompletion() : default(T);
        }
    }

    public sealed class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();
        public static string GetString(string token) { string value; return token != null && Strings.TryGetValue(token, out value) ? value : token; }
    }

    public static class RoR2Application
    {
        public static Action onLoad;
    }

    public static class BodyCatalog
    {
        internal static readonly List<GameObject> Bodies = new List<GameObject>();
        public static GameObject FindBodyPrefab(string bodyName) { return Bodies.FirstOrDefault(b => b && b.name == bodyName); }

        [SystemInitializer]
        private static void Init() { Bodies.Add(CrocoContent.Body()); }
    }

    public static class SurvivorCatalog
    {
        internal static readonly List<SurvivorDef> Survivors = new List<SurvivorDef>();
        public static SurvivorDef FindSurvivorDefFromBody(GameObject body) { return Survivors.FirstOrDefault(s => s && s.bodyPrefab == body); }

        [SystemInitializer(typeof(BodyCatalog))]
        private static void Init()
        {
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.name = "Croco";
            survivor.bodyPrefab = BodyCatalog.FindBodyPrefab("CrocoBody");
            survivor.displayPrefab = CrocoContent.Display();
            Survivors.Add(survivor);
        }
    }

    public static class SkinCatalog
    {
        public static SkinDef[] allSkinDefs = new SkinDef[0];

        [SystemInitializer(typeof(BodyCatalog))]
        private static void Init()
        {
            allSkinDefs = BodyCatalog.Bodies.Select(b => b.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>())
                .Where(c => c).SelectMany(c => c.skins).ToArray();
        }
    }

    internal static class CrocoContent
    {
        internal static readonly string[] BoneNames = ("ROOT base stomach chest neck.1 neck.2 head jaw tongue.1 tongue.2 tongue.3 eye.l eye.r brow.l brow.r MouthMuzzle"
            + " spine.01 spine.02 spine.03 spine.04 spine.05 spine.06 spine.07 spine.08 spine.09 spine.10 spine.11 spine.12"
            + " tail.01 tail.02 tail.03 tail.04 tail.05 tail.06 tail.07 tail.08 tail.09 tail.10"
            + " shoulder.l upper_arm.l lower_arm.l hand.l finger.1.l finger.2.l finger.3.l finger.4.l claw.1.l claw.2.l claw.3.l claw.4.l"
            + " shoulder.r upper_arm.r lower_arm.r hand.r finger.1.r finger.2.r finger.3.r finger.4.r claw.1.r claw.2.r claw.3.r claw.4.r"
            + " thigh.l shin.l foot.l toe.1.l toe.2.l toe.3.l toe.4.l heel.l thigh.r shin.r foot.r toe.1.r toe.2.r toe.3.r toe.4.r heel.r"
            + " spike.01 spike.02 spike.03 spike.04 spike.05 spike.06 spike.07 spike.08 spike.09 spike.10 spike.11 spike.12 spike.13 spike.14 spike.15 spike.16").Split(' ');
        private const string ParametersKey = "5f0c1a7e3b9d4c2a8e6f1b0d9c7a3e51", MeshKey = "a1c3e5f7092b4d6f8a0c2e4f6b8d0a12", MaterialKey = "0d2f4a6c8e1b3d5f7a9c0e2b4d6f8a13";
        private static Mesh mesh, spineMesh;
        private static Material material, spineMaterial;

        // Both models share one mesh and material, as instances of the same prefab parts would.
        internal static GameObject Body()
        {
            mesh = new Mesh { name = "meshCroco", vertices = new Vector3[3], triangles = new[] { 0, 1, 2 }, boneWeights = new BoneWeight[3], bindposes = BoneNames.Select(n => new Matrix4x4()).ToArray() };
            spineMesh = new Mesh { name = "meshCrocoSpines", vertices = new Vector3[3], triangles = new[] { 0, 1, 2 }, boneWeights = new BoneWeight[3], bindposes = mesh.bindposes };
            material = new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = "matCroco" };
            spineMaterial = new Material(material) { name = "matCrocoSpine" };
            var body = new GameObject("CrocoBody");
            var model = Model();
            model.transform.parent = body.transform;
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            var meshRenderer = model.transform.Find("CrocoMesh").GetComponent<SkinnedMeshRenderer>();
            var spineRenderer = model.transform.Find("CrocoSpineMesh").GetComponent<SkinnedMeshRenderer>();
            // The default skin's parameters, and CrocoMesh's mesh and material, are reached only by address.
            var parameters = ScriptableObject.CreateInstance<SkinDefParams>();
            parameters.name = "skinCrocoDefaultParams";
            parameters.rendererInfos = new[] {
                new CharacterModel.RendererInfo { renderer = meshRenderer, defaultMaterialAddress = new AssetReferenceT<Material>(MaterialKey) },
                new CharacterModel.RendererInfo { renderer = spineRenderer, defaultMaterial = spineMaterial } };
            parameters.meshReplacements = new[] {
                new SkinDefParams.MeshReplacement { renderer = meshRenderer, meshAddress = new AssetReferenceT<Mesh>(MeshKey) },
                new SkinDefParams.MeshReplacement { renderer = spineRenderer, mesh = spineMesh } };
            Addressables.Assets[ParametersKey] = parameters;
            Addressables.Assets[MeshKey] = mesh;
            Addressables.Assets[MaterialKey] = material;
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinCrocoDefault";
            skin.nameToken = "CROCO_DEFAULT_SKIN_NAME";
            Language.Strings[skin.nameToken] = "Default";
            skin.rootObject = model;
            skin.skinDefParamsAddress = new AssetReferenceT<SkinDefParams>(ParametersKey);
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            return body;
        }

        internal static GameObject Display()
        {
            var display = new GameObject("CrocoDisplay");
            Model().transform.parent = display.transform;
            return display;
        }

        private static GameObject Model()
        {
            var model = new GameObject("mdlCroco");
            model.AddComponent<Animator>().SetBool("isGrounded", true);
            var root = new GameObject(BoneNames[0]).transform;
            root.parent = model.transform;
            var bones = BoneNames.Select((n, i) => i == 0 ? root : new GameObject(n).transform).ToArray();
            foreach (var bone in bones.Skip(1)) bone.parent = root;
            var meshRenderer = Renderer(model, "CrocoMesh", bones, mesh, material);
            var spineRenderer = Renderer(model, "CrocoSpineMesh", bones, spineMesh, spineMaterial);
            model.AddComponent<CharacterModel>().baseRendererInfos = new[] {
                new CharacterModel.RendererInfo { renderer = meshRenderer, defaultMaterial = material },
                new CharacterModel.RendererInfo { renderer = spineRenderer, defaultMaterial = spineMaterial } };
            return model;
        }

        private static SkinnedMeshRenderer Renderer(GameObject model, string name, Transform[] bones, Mesh shared, Material materialValue)
        {
            var holder = new GameObject(name);
            holder.transform.parent = model.transform;
            var renderer = holder.AddComponent<SkinnedMeshRenderer>();
            renderer.bones = bones;
            renderer.rootBone = bones[0];
            renderer.sharedMesh = shared;
            renderer.sharedMaterials = new[] { materialValue };
            return renderer;
        }
    }
}

namespace RoR2.UI.MainMenu
{
    public sealed class MainMenuController : MonoBehaviour
    {
        public static Action OnMainMenuInitialised;
    }
}
