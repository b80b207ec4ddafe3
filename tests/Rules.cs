/*
 * Checks the skin runtime's building blocks, mostly without a full start. The motion-bank and
 * skinned-mesh readers must reject corrupted bytes, and data that rests on a bank must reject clip
 * or bone names the bank lacks. Animator parameters must map to clip names, gait phase must follow
 * world speed, and renderer and parameter lookups by name must prefer the skin's own objects and
 * refuse ambiguous matches.
 */
using System;
using System.IO;
using System.Linq;
using Eclipse.AdvancedSkins;
using EclipseSkinRuntimeFix;
using RoR2;
using UnityEngine;
using Xunit;

// The rules the jobs rest on: reading, validating, choosing clips, timing and renderer lookups.
public class RuleTests
{
    static byte[] Asset(string file) { return File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, file)); }
    static MotionBank Bank(byte[] bytes) { return MotionBank.Read(new MemoryStream(bytes)); }
    /// <summary>
    /// Bytes are matched through their hex text. In each use here the first character of from
    /// equals the name's length (4 before idle, 3 before air), and to has the same byte length, so
    /// the stream's size is unchanged.
    /// </summary>
    static byte[] Replace(byte[] bytes, string from, string to)
    {
        var text = Convert.ToHexString(bytes);
        return Convert.FromHexString(text.Replace(Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(from)), Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(to))));
    }
    /// <summary>
    /// The array is cloned first, so the caller's bytes stay untouched; the int is written in the
    /// machine's byte order.
    /// </summary>
    static byte[] Poke(byte[] bytes, int at, int value) { bytes = (byte[])bytes.Clone(); BitConverter.GetBytes(value).CopyTo(bytes, at); return bytes; }

    [Theory]
    [InlineData("bank", "magic")]
    [InlineData("bank", "truncated")]
    [InlineData("bank", "repeated clip")]
    [InlineData("mesh", "bone count")]
    [InlineData("mesh", "index")]
    [InlineData("mesh", "truncated")]
    public void MalformedStreamsAreRejected(string kind, string fault)
    {
        var bank = Asset("duck-motion.eamb");
        var mesh = Asset("duck-mesh.easm");
        if (kind == "bank")
        {
            // Three bank faults: the first four bytes are zeroed, the last three bytes are cut
            // off, or idle is renamed walk so that two clips share the name walk.
            bank = fault == "magic" ? Poke(bank, 0, 0) : fault == "truncated" ? bank.Take(bank.Length - 3).ToArray() : Replace(bank, "\u0004idle", "\u0004walk");
            Assert.Throws<InvalidDataException>(() => Bank(bank));
            return;
        }
        // The test reads the vertex count as an int at offset 12.
        int vertices = BitConverter.ToInt32(mesh, 12);
        // The bone count at offset 8 becomes 6, against the duck's 5 bones. The "index" fault
        // writes the vertex count just past 20 bytes plus 64 per vertex, which is one past the
        // last vertex. The last fault cuts one byte.
        mesh = fault == "bone count" ? Poke(mesh, 8, 6) : fault == "index" ? Poke(mesh, 20 + vertices * 64, vertices) : mesh.Take(mesh.Length - 1).ToArray();
        // The mesh is read against the bank, so its bone data is checked against the bank's.
        Assert.Throws<InvalidDataException>(() => SkinMesh.Read(new MemoryStream(mesh), Bank(bank)));
    }

    [Fact]
    public void SkinDataThatMissesItsBankIsRejected()
    {
        var bank = Bank(Asset("duck-motion.eamb"));
        // Renaming air to aix leaves the bank without an air clip.
        Assert.Throws<InvalidDataException>(() => CrocoStateMotionSource.ValidateBank(Bank(Replace(Asset("duck-motion.eamb"), "\u0003air", "\u0003aix"))));
        var gait = new GaitCalibration { ReferenceFoot = 3, ContactCues = bank.Find("walk").Cues, MaximumCyclesPerSecond = 1.8, Acceleration = 5 };
        // The gait names crawl, a clip the bank does not have.
        gait.TravelPerCycle.Add("crawl", new V3(0, -1, 0)); gait.CyclesPerWorldMetre.Add("crawl", .1f);
        Assert.Throws<InvalidDataException>(() => gait.Validate(bank));
        // The rule names a Tail bone that the bank does not have.
        var rule = new SkinItemAttachmentRule { childName = "head", bone = "Tail" };
        Assert.Throws<InvalidDataException>(() => new SkinItemAttachmentProfile(new[] { rule }, bank));
    }

    /// <summary>
    /// Rows: any airborne state gives air, and forward 0.05 gives idle. A sideways 0.4 gives a
    /// strafe only when directional is true and walk otherwise. Sprinting gives backpedal when
    /// moving backward and sprint when moving forward. Forward 0.3 gives walk and 0.6 gives run.
    /// </summary>
    [Theory]
    [InlineData(false, false, 0.3f, 0f, true, "air")]
    [InlineData(true, false, 0.05f, 0f, true, "idle")]
    [InlineData(true, false, 0.2f, 0.4f, true, "strafe_right")]
    [InlineData(true, false, 0.2f, -0.4f, true, "strafe_left")]
    [InlineData(true, true, -0.4f, 0.1f, true, "backpedal")]
    [InlineData(true, true, 0.3f, 0f, true, "sprint")]
    [InlineData(true, false, 0.3f, 0f, true, "walk")]
    [InlineData(true, false, 0.6f, 0f, true, "run")]
    [InlineData(true, false, 0.2f, 0.4f, false, "walk")]
    public void AnimatorStateChoosesTheClip(bool grounded, bool sprinting, float forward, float right, bool directional, string clip)
    {
        var animator = new GameObject("mdlCroco").AddComponent<Animator>();
        animator.SetBool("isGrounded", grounded); animator.SetBool("isSprinting", sprinting);
        animator.SetFloat("forwardSpeed", forward); animator.SetFloat("rightSpeed", right);
        var source = new CrocoModelMotionSource(animator, null, directional);
        Assert.Equal(clip, source.Clip);
        // Airborne must be the inverse of isGrounded in every row.
        Assert.Equal(!grounded, source.Airborne);
    }

    [Fact]
    public void GaitFollowsWorldSpeed()
    {
        var bank = Bank(Asset("duck-motion.eamb"));
        var gait = new GaitCalibration { ReferenceFoot = 3, ContactCues = bank.Find("walk").Cues, MaximumCyclesPerSecond = 1.8, Acceleration = 5 };
        gait.TravelPerCycle.Add("walk", new V3(0, -4, 0)); gait.CyclesPerWorldMetre.Add("walk", .1f);
        var renderer = new GameObject("CrocoMesh").AddComponent<SkinnedMeshRenderer>();
        var timing = new CrocoModelGaitTiming(renderer, bank, gait);
        // On the first call the renderer has not moved yet, and the phase is expected to be 0.25.
        Assert.Equal(0.25f, timing.Advance("walk", 0.1f));
        // 10 m/s gives 1 cycle/s, reached at 5 cycles/s².
        renderer.transform.position = new Vector3(1, 5, 0);
        // Speed ramps by 5 × 0.1 = 0.5 cycles/s per call. At 0.5 cycles/s the phase moves 0.05 to
        // 0.3, then at 1.0 cycles/s it moves 0.1 to 0.4.
        Assert.Equal(0.3f, timing.Advance("walk", 0.1f), 4);
        renderer.transform.position = new Vector3(2, 5, 0);
        Assert.Equal(0.4f, timing.Advance("walk", 0.1f), 4);
        // 100 m/s is capped at 1.8 cycles/s.
        for (int i = 0; i < 5; ++i) { renderer.transform.position = renderer.transform.position + new Vector3(10, 0, 0); timing.Advance("walk", 0.1f); }
        renderer.transform.position = renderer.transform.position + new Vector3(10, 0, 0);
        float before = timing.Advance("walk", 0.1f);
        renderer.transform.position = renderer.transform.position + new Vector3(10, 0, 0);
        // At the 1.8 cap one call moves the phase 0.18. Adding 1 before % 1 keeps the difference
        // right when the phase wraps past 1.
        Assert.Equal(0.18f, (timing.Advance("walk", 0.1f) - before + 1) % 1, 4);
        // With travel (0, -4, 0) per cycle, the test expects y 2 at half a cycle.
        Assert.Equal(2f, timing.RootOffset("walk", 0.5f).y);
        // Idle has no gait entry, so it does not advance.
        Assert.Equal(0f, timing.Advance("idle", 0.1f));
    }

    [Fact]
    public void SkinRendererIsKeptOverAStrayOfTheSameName()
    {
        // Starting with no plug-ins leaves only the native Acrid model.
        GameTests.Start();
        var model = GameTests.Body;
        var stray = new GameObject("CrocoMesh");
        stray.transform.parent = model.transform.Find("ROOT");
        var strayRenderer = stray.AddComponent<SkinnedMeshRenderer>();
        var characterModel = model.GetComponent<CharacterModel>();
        // The stray renderer shares the skin renderer's name and is also listed in the base
        // renderer infos, so a name-only lookup could pick either.
        characterModel.baseRendererInfos = characterModel.baseRendererInfos.Concat(new[] { new CharacterModel.RendererInfo { renderer = strayRenderer } }).ToArray();
        var parameters = ScriptableObject.CreateInstance<SkinDefParams>();
        parameters.rendererInfos = new[] { new CharacterModel.RendererInfo { renderer = GameTests.Renderer(model) } };
        var found = NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(model, true, parameters);
        // Only the renderer named in the parameters may come back as CrocoMesh, and other native
        // renderers must still be found.
        Assert.Equal(new[] { GameTests.Renderer(model) }, found.Where(r => r.name == "CrocoMesh"));
        Assert.Contains(found, r => r.name == "CrocoSpineMesh");
    }

    /// <summary>
    /// Rows: "(Clone)" is dropped only from the root segment. A clone suffix on the renderer
    /// itself, or a path with no root segment, is not known.
    /// </summary>
    [Theory]
    [InlineData("mdlCroco(Clone)/CrocoMesh", true)]
    [InlineData("mdlCroco/CrocoSpineMesh", true)]
    [InlineData("mdlCroco/CrocoMesh(Clone)", false)]
    [InlineData("CrocoMesh", false)]
    public void KnownNativePathsDropACloneRoot(string path, bool known)
    {
        Assert.Equal(known, NativeRenderers.IsKnownNativePath(path));
    }

    [Fact]
    public void AmbiguousBindingThrows()
    {
        GameTests.Start();
        var body = GameTests.Renderer(GameTests.Body);
        var display = GameTests.Renderer(GameTests.Display);
        var parameters = ScriptableObject.CreateInstance<SkinDefParams>();
        parameters.meshReplacements = new[] { new SkinDefParams.MeshReplacement { renderer = body }, new SkinDefParams.MeshReplacement { renderer = display } };
        // An exact renderer reference returns its own entry, even though both entries share the
        // name CrocoMesh.
        Assert.Equal(body, NativeParameterBinding.MeshReplacement(parameters, body).renderer);
        var copy = new GameObject("mdlCroco(Clone)");
        var renderer = new GameObject("CrocoMesh").AddComponent<SkinnedMeshRenderer>();
        renderer.transform.parent = copy.transform;
        // A renderer under a cloned mdlCroco matches both entries by path, so the lookup must
        // throw rather than pick one.
        var error = Assert.Throws<InvalidOperationException>(() => NativeParameterBinding.MeshReplacement(parameters, renderer));
        Assert.Contains("ACRID_NATIVE_PARAMETER_AMBIGUOUS", error.Message);
    }
}
