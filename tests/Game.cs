using System;
using System.IO;
using System.Linq;
using Eclipse.AdvancedSkins;
using EclipsePlaytestAcridE2;
using EclipsePlaytestAcridE8;
using RoR2;
using Stubs;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The jobs, run through the host stand-in as the example runs them.
public class GameTests
{
    /// <summary>
    /// Console output is redirected only for the start, where the plug-ins print their registration
    /// lines. The finally restores the old writer even if the start throws, so later tests do not
    /// write into this log.
    /// </summary>
    internal static string Start(params Type[] plugins)
    {
        var log = new StringWriter(); var console = Console.Out;
        Console.SetOut(log);
        try { Host.Start(plugins); } finally { Console.SetOut(console); }
        return log.ToString();
    }
    /// <summary>
    /// The model object reached through the body prefab's ModelLocator carries the
    /// ModelSkinController, Animator and CharacterModel the tests use.
    /// </summary>
    internal static GameObject Body { get { return BodyCatalog.FindBodyPrefab("CrocoBody").GetComponent<ModelLocator>().modelTransform.gameObject; } }
    /// <summary>
    /// Passing true also searches inactive children, so the display model is found even when it is
    /// not active.
    /// </summary>
    internal static GameObject Display { get { return SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.FindBodyPrefab("CrocoBody")).displayPrefab.GetComponentInChildren<CharacterModel>(true).gameObject; } }
    internal static SkinnedMeshRenderer Renderer(GameObject model) { return model.transform.Find("CrocoMesh").GetComponent<SkinnedMeshRenderer>(); }
    internal static string[] Skins(GameObject model) { return model.GetComponent<ModelSkinController>().skins.Select(s => s.name).ToArray(); }
    /// <summary>
    /// Skins are chosen by name; an unknown name makes FindIndex give -1, which is passed to
    /// ApplySkin unchanged.
    /// </summary>
    internal static void Apply(GameObject model, string skin) { var c = model.GetComponent<ModelSkinController>(); c.ApplySkin(Array.FindIndex(c.skins, s => s.name == skin)); }

    [Fact]
    public void DuckRegisters()
    {
        var log = Start(typeof(DuckAndCover));
        // The duck rig's five custom bones are the five names checked in
        // ModelWearsTheDuckUntilTheDefaultIsApplied.
        Assert.Contains("ACRID_E2_REGISTERED revision=placeholder-1 customBones=5", log);
        // The plug-in skin is expected after the game's default skin, at index 1.
        Assert.Equal(new[] { "skinCrocoDefault", DuckAndCover.SkinId }, Skins(Body));
        Assert.Equal("Duck and Cover (Playtest)", Language.GetString(Body.GetComponent<ModelSkinController>().skins[1].nameToken));
    }

    [Fact]
    public void AnglerRegisters()
    {
        var log = Start(typeof(AbyssalAngler));
        Assert.Contains("ACRID_E8_REGISTERED revision=placeholder-1 customBones=6", log);
        var skin = Body.GetComponent<ModelSkinController>().skins[1];
        Assert.Equal(AbyssalAngler.SkinId, skin.name);
        // Unity's object-to-bool test passes only when the icon is set and not destroyed.
        Assert.True(skin.icon);
    }

    [Fact]
    public void DisplayFollowsTheBodySkins()
    {
        Start(typeof(DuckAndCover), typeof(AbyssalAngler));
        Assert.Equal(new[] { "skinCrocoDefault", DuckAndCover.SkinId, AbyssalAngler.SkinId }, Skins(Display));
        // The catalog is expected to hold exactly the body's skins, in the same order.
        Assert.Equal(Body.GetComponent<ModelSkinController>().skins, SkinCatalog.allSkinDefs);
        var controller = Body.GetComponent<ModelSkinController>();
        // Trimming the body list and raising the main-menu event again shows that the display list
        // is matched to the body on each raise, not only the first.
        controller.skins = controller.skins.Take(2).ToArray();
        Host.MainMenu();
        Assert.Equal(new[] { "skinCrocoDefault", DuckAndCover.SkinId }, Skins(Display));
    }

    /// <summary>
    /// In each row only one file is altered. The PNG is overwritten with plain text, and in the
    /// angler's JSON its skin id is replaced by another plug-in's name. Each row expects the
    /// failure stage named in the log.
    /// </summary>
    [Theory]
    [InlineData(typeof(DuckAndCover), "duck-albedo.png", "tampered", "ACRID_E2_REGISTRATION_FAILED stage=asset-decode")]
    [InlineData(typeof(AbyssalAngler), "animal-assets.json", "EclipsePlaytestAcridE2DuckAndCover", "ACRID_E8_REGISTRATION_FAILED stage=asset-manifest")]
    public void BadAssetsFailAtTheirStage(Type plugin, string file, string change, string failure)
    {
        var path = Path.Combine(AppContext.BaseDirectory, file);
        // The original bytes are kept so the finally can restore the shared asset file for the
        // other tests.
        var original = File.ReadAllBytes(path);
        try
        {
            // A JSON file keeps its text with only the skin id replaced; any other file is
            // overwritten whole by the change text.
            File.WriteAllText(path, file.EndsWith(".json") ? File.ReadAllText(path).Replace(AbyssalAngler.SkinId, change) : change);
            Assert.Contains(failure, Start(plugin));
            // A failed registration must leave only the default skin.
            Assert.Equal(new[] { "skinCrocoDefault" }, Skins(Body));
        }
        finally { File.WriteAllBytes(path, original); }
    }

    [Fact]
    public void ModelWearsTheDuckUntilTheDefaultIsApplied()
    {
        Start(typeof(DuckAndCover), typeof(AbyssalAngler));
        var renderer = Renderer(Body);
        Apply(Body, DuckAndCover.SkinId);
        // Grounded with forwardSpeed 0.3 selects the walk clip, per the row in
        // AnimatorStateChoosesTheClip.
        Body.GetComponent<Animator>().SetFloat("forwardSpeed", 0.3f);
        Host.Frame(0.1f);
        var rotation = renderer.bones[1].localRotation;
        // Moving the body between frames gives the gait timing a world speed to advance the clip
        // with.
        BodyCatalog.FindBodyPrefab("CrocoBody").transform.position = new Vector3(0, 0, 1);
        Host.Frame(0.1f);
        Assert.Equal(new[] { "Root", "Body", "Head", "FootL", "FootR" }, renderer.bones.Select(b => b.name));
        Assert.Equal("Root", renderer.rootBone.name);
        Assert.Equal(DuckAndCover.SkinId + "Mesh", renderer.sharedMesh.name);
        // Bone 1 is Body; its rotation must change between the two frames.
        Assert.NotEqual(rotation, renderer.bones[1].localRotation);
        Apply(Body, "skinCrocoDefault");
        Host.Frame(0.1f);
        // The default skin brings back the native 94-bone rig under ROOT, and the duck's Root
        // object must be removed.
        Assert.Equal(94, renderer.bones.Length);
        Assert.Equal("ROOT", renderer.rootBone.name);
        Assert.Null(Body.transform.Find("Root"));
        Assert.Equal("meshCroco", renderer.sharedMesh.name);
    }

    [Fact]
    public void AnchorsFollowTheAnglerAndUnloadingFallsBack()
    {
        Start(typeof(DuckAndCover), typeof(AbyssalAngler));
        var renderer = Renderer(Body);
        var head = Body.transform.Find("ROOT/head");
        Apply(Body, AbyssalAngler.SkinId);
        Host.Frame(0.1f);
        var bone = Body.transform.Find("AnglerRoot/AnglerBody/AnglerHead");
        // The native head anchor must sit 0.1 up along the angler head bone's local y axis, to
        // within 5 decimal places.
        Assert.Equal(0f, ((bone.position + bone.rotation * new Vector3(0, 0.1f, 0)) - head.position).magnitude, 5);
        // Stop destroys the plug-in objects; the next frame must put back the native mesh,
        // material and bones, and reset the head anchor's local position.
        Host.Stop();
        Host.Frame(0.1f);
        Assert.Equal("meshCroco", renderer.sharedMesh.name);
        Assert.Equal("matCroco", renderer.sharedMaterial.name);
        Assert.Equal(94, renderer.bones.Length);
        Assert.Equal(Vector3.zero, head.localPosition);
    }

    [Fact]
    public void LeavingTheGroundBlendsFromTheLastPose()
    {
        Start(typeof(AbyssalAngler));
        Apply(Body, AbyssalAngler.SkinId);
        var animator = Body.GetComponent<Animator>();
        animator.SetFloat("forwardSpeed", 0.3f);
        Host.Frame(0.1f);
        animator.SetBool("isGrounded", false);
        // The test expects 0.04 s after leaving the ground to blend bone 1 a quarter of the way
        // from the walk pose toward the air pose, both read at time 0.
        Host.Frame(0.04f);
        MotionBank bank;
        using (var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "animal-motion.eamb"))) bank = MotionBank.Read(stream);
        // Six entries match the angler's six custom bones. Only the third array, read at bone 1,
        // is compared; p is filled and left unchecked.
        V3[] p = new V3[6], walk = new V3[6], air = new V3[6];
        bank.Find("walk").Sample(0, p, walk);
        bank.Find("air").Sample(0, p, air);
        var expected = V3.LerpAngles(walk[1], air[1], 0.25f);
        var rotation = Renderer(Body).bones[1].localRotation;
        var wanted = Quaternion.Euler(expected.x, expected.y, expected.z);
        // Only the x and z parts of the quaternion are compared, to 4 places.
        Assert.Equal(wanted.x, rotation.x, 4);
        Assert.Equal(wanted.z, rotation.z, 4);
        Assert.Equal(new Vector3(0.9f, 1.2f, 0.9f), Renderer(Body).rootBone.localScale);
    }
}
