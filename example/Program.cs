/*
 * Looks up the Croco body through BodyCatalog and its display model through SurvivorCatalog, but
 * only after Host.Start has run with both plug-in types, and prints every skin on the body's
 * ModelSkinController with its translated name. One skin is then picked by name on each model.
 * Four frames follow while the body moves forward, and each frame prints the second bone's
 * rotation, the head bone's position and AnglerHead's position. The renderers are read again after
 * Host.Stop and one more frame.
 */
using System;
using System.Globalization;
using System.Linq;
using Eclipse.AdvancedSkins;
using EclipsePlaytestAcridE2;
using EclipsePlaytestAcridE8;
using RoR2;
using Stubs;
using UnityEngine;

// Starts both plug-ins in the host stand-in, shows the Croco skin list, then wears the duck on
// the display and the angler on the walking body, and unloads the plug-ins.
static class Program
{
    /// <summary>
    /// Three decimals with the invariant culture keep the printed numbers the same on every locale,
    /// so 0.5f prints as 0.500 and never as 0,500.
    /// </summary>
    static string F(float value) { return value.ToString("0.000", CultureInfo.InvariantCulture); }

    static void Main()
    {
        Host.Start(typeof(DuckAndCover), typeof(AbyssalAngler));
        var body = BodyCatalog.FindBodyPrefab("CrocoBody");
        var bodyModel = body.GetComponent<ModelLocator>().modelTransform.gameObject;
        // Passing true lets GetComponentsInChildren descend into inactive objects, which it would
        // otherwise skip along with all of their children.
        var displayModel = SurvivorCatalog.FindSurvivorDefFromBody(body).displayPrefab.GetComponentInChildren<CharacterModel>(true).gameObject;
        var bodySkins = bodyModel.GetComponent<ModelSkinController>();
        Console.WriteLine("Croco skins:");
        foreach (var skin in bodySkins.skins) Console.WriteLine("  " + skin.name + " \"" + Language.GetString(skin.nameToken) + "\"");

        var displaySkins = displayModel.GetComponent<ModelSkinController>();
        // FindIndex gives -1 when no skin has that name, and ApplySkin then reads skins[-1] and
        // throws. The named skin must therefore already be on this controller at this point.
        displaySkins.ApplySkin(Array.FindIndex(displaySkins.skins, s => s.name == DuckAndCover.SkinId));
        bodySkins.ApplySkin(Array.FindIndex(bodySkins.skins, s => s.name == AbyssalAngler.SkinId));
        var animator = bodyModel.GetComponent<Animator>();
        animator.SetFloat("forwardSpeed", 0.3f);
        var clips = new CrocoModelMotionSource(animator, null, true);
        var bodyRenderer = bodyModel.transform.Find("CrocoMesh").GetComponent<SkinnedMeshRenderer>();
        var displayRenderer = displayModel.transform.Find("CrocoMesh").GetComponent<SkinnedMeshRenderer>();
        for (int frame = 1; frame <= 4; ++frame)
        {
            // The body has no parent, so the position setter writes localPosition directly. Four
            // steps of 0.25 leave the body 1.0 further along z than where it started.
            body.transform.position = body.transform.position + new Vector3(0, 0, 0.25f);
            Host.Frame(0.1f);
            var bone = bodyRenderer.bones[1].localRotation;
            // Find walks the slash-separated names one child level at a time and returns null at
            // the first name that is missing. Reading .position here or on the next line then
            // throws if any name on the path is not a child of the one before it.
            var anchor = bodyModel.transform.Find("ROOT/head").position;
            var skinHead = bodyModel.transform.Find("AnglerRoot/AnglerBody/AnglerHead").position;
            Console.WriteLine("frame " + frame + ": body clip=" + clips.Clip + " " + bodyRenderer.bones[1].name + " rotation=(" + F(bone.x) + ", " + F(bone.y) + ", " + F(bone.z) + ", " + F(bone.w) + ")"
                + " head anchor=(" + F(anchor.x) + ", " + F(anchor.y) + ", " + F(anchor.z) + ") on AnglerHead=(" + F(skinHead.x) + ", " + F(skinHead.y) + ", " + F(skinHead.z) + ")");
        }
        Console.WriteLine("display wears " + displayRenderer.sharedMesh.name + " on " + displayRenderer.bones.Length + " bones, root bone " + displayRenderer.rootBone.name);
        Console.WriteLine("body wears " + bodyRenderer.sharedMesh.name + " on " + bodyRenderer.bones.Length + " bones, root bone " + bodyRenderer.rootBone.name);

        Host.Stop();
        Host.Frame(0.1f);
        Console.WriteLine("after unload: display shows " + displayRenderer.sharedMesh.name + " (" + displayRenderer.sharedMaterial.name + ", " + displayRenderer.bones.Length + " bones), body shows "
            + bodyRenderer.sharedMesh.name + " (" + bodyRenderer.sharedMaterial.name + ", " + bodyRenderer.bones.Length + " bones)");
    }
}
