using System;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using NpcHealthBars.Example;
using UnityEngine;
using Xunit;

// The host stand-ins keep the scene, clock, menu root and preferences file in static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NpcHealthBars.Tests;

public class NpcHealthBarsTests : IDisposable
{
    private const string PreferencesFile = "UserData/MelonPreferences.cfg";
    /// <summary>
    /// Expected fill colours for the high, middle and low health bands.
    /// </summary>
    private static readonly Color Green = new Color(0.18f, 0.92f, 0.25f);
    private static readonly Color Amber = new Color(1f, 0.76f, 0.1f);
    private static readonly Color Red = new Color(0.95f, 0.12f, 0.12f);

    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new StringWriter();

    public NpcHealthBarsTests()
    {
        // Inactive objects are included so that a deactivated NPC from an earlier test is
        // destroyed too.
        foreach (GameObject leftOver in UnityEngine.Object.FindObjectsOfType<GameObject>(true))
            UnityEngine.Object.Destroy(leftOver);
        Time.unscaledTime = 0f;
        Page.Root = null;
        if (File.Exists(PreferencesFile))
            File.Delete(PreferencesFile);
        Console.SetOut(_log);
    }

    public void Dispose()
    {
        Console.SetOut(_console);
    }

    /// <summary>
    /// Counts only canvases on active objects, so a hidden bar counts the same as a destroyed one.
    /// </summary>
    private static Canvas[] Bars => UnityEngine.Object.FindObjectsOfType<Canvas>();

    private static MelonMod Load()
    {
        MelonMod mod = ExampleHost.LoadMod(typeof(NpcHealthBarsMod).Assembly);
        mod.OnSceneWasLoaded(0, "Test");
        return mod;
    }

    // Loads the mod over one NPC with a brain and 40 hp, and runs the frame of the first scan.
    private static MelonMod LoadOverSkeleton(out BehaviourBaseNav skeleton)
    {
        MelonMod mod = Load();
        skeleton = ExampleHost.CreateBrainNpc("Skeleton", Vector3.zero, 40f);
        ExampleHost.RunFrame(mod, 0.1f);
        return mod;
    }

    private static void AssertFacing(Camera camera, Transform bar)
    {
        Quaternion expected = Quaternion.LookRotation(camera.transform.position - bar.position, Vector3.up);
        Quaternion actual = bar.rotation;
        // A rotation and its negation are the same, so the absolute dot product of the two unit
        // quaternions must be 1 to four decimals.
        Assert.Equal(1f, Math.Abs(expected.x * actual.x + expected.y * actual.y + expected.z * actual.z + expected.w * actual.w), 4);
    }

    [Fact]
    public void Load_LogsAndCreatesEnabledEntryThatARestartReads()
    {
        ExampleHost.LoadMod(typeof(NpcHealthBarsMod).Assembly);
        // Saving right after initialisation writes only the default entry the mod created.
        MelonPreferences.Save();

        Assert.Contains("[NPC Health Bars] NPC Health Bars loaded.", _log.ToString());
        Assert.Equal(new[] { "[NpcHealthBars]", "Enabled = True" }, File.ReadAllLines(PreferencesFile));

        // A fresh load reads the saved False, so the scan adds no bar.
        File.WriteAllLines(PreferencesFile, new[] { "[NpcHealthBars]", "Enabled = False" });
        LoadOverSkeleton(out _);
        Assert.Empty(Bars);
    }

    [Fact]
    public void MenuToggle_IsAddedOnceTheRootExistsAndSavesEachPress()
    {
        MelonMod mod = LoadOverSkeleton(out _);
        Page.Root = new Page("Root", Color.green);
        ExampleHost.RunFrame(mod, 0.1f);
        // Two frames after the root appears still leave a single linked page, so the menu is not
        // added again.
        ExampleHost.RunFrame(mod, 0.1f);

        Page page = Assert.IsType<Page>(Assert.Single(Page.Root.Elements));
        Assert.Equal("NPC Health Bars", page.Name);
        BoolElement toggle = Assert.IsType<BoolElement>(Assert.Single(page.Elements));
        Assert.Equal("Show Health Bars", toggle.Name);
        Assert.True(toggle.Value);

        toggle.Press();
        // Each press writes the file at once, and switching off removes the bar without waiting
        // for a frame.
        Assert.Contains("Enabled = False", File.ReadAllLines(PreferencesFile));
        Assert.Empty(Bars);

        // Pressed on before the scan timer is due: the next update scans anyway.
        toggle.Press();
        Assert.Contains("Enabled = True", File.ReadAllLines(PreferencesFile));
        ExampleHost.RunFrame(mod, 0.01f);
        Assert.Single(Bars);

        toggle.Press();
        // A full second passes, so a scan is due, yet no bar comes back while the toggle is off.
        ExampleHost.RunFrame(mod, 1f);
        Assert.Empty(Bars);
    }

    [Fact]
    public void Scan_AttachesOneBarPerNpcWithHealth()
    {
        MelonMod mod = Load();
        // Ford is reached through its behaviour, its brain and its puppet rig.
        ExampleHost.CreatePuppetNpc("Ford", Vector3.zero, 100f);
        ExampleHost.CreateBrainNpc("Skeleton", new Vector3(3f, 0f, 0f), 40f);
        ExampleHost.CreateObject(null, "Crate", new Vector3(-3f, 0f, 0f)).AddComponent<BehaviourBaseNav>();
        ExampleHost.RunFrame(mod, 0.1f);

        Assert.Equal(2, Bars.Length);
        Assert.NotNull(ExampleHost.BarOver(Vector3.zero));
        Assert.NotNull(ExampleHost.BarOver(new Vector3(3f, 0f, 0f)));
        Assert.Null(ExampleHost.BarOver(new Vector3(-3f, 0f, 0f)));
        string log = _log.ToString();
        // The three behaviours include the crate's, the two brains belong to Ford and the
        // skeleton, and only Ford has a rig; the crate has no health, so there are two bars.
        Assert.Contains("NPC scan found 3 behaviors, 2 AI brains, 1 puppet rigs; showing 2 bars.", log);
        // The bar sits 0.18 m above the bounds top: Ford's mesh top is at 1.8 and the skeleton's
        // hitbox top at 2.0.
        Assert.Contains("Health bar tracking NPC: Ford at (0.00, 1.98, 0.00)", log);
        Assert.Contains("Health bar tracking NPC: Skeleton at (3.00, 2.18, 0.00)", log);
    }

    [Fact]
    public void Placement_FollowsTheBoundsAndFacesTheCamera()
    {
        MelonMod mod = Load();
        Camera camera = ExampleHost.CreateCamera("Main Camera", new Vector3(0f, 1.6f, -5f));
        camera.gameObject.tag = "MainCamera";
        BehaviourBaseNav ford = ExampleHost.CreatePuppetNpc("Ford", Vector3.zero, 100f);
        ExampleHost.RunFrame(mod, 0.1f);
        Canvas bar = Assert.Single(Bars);
        Assert.Same(camera, bar.worldCamera);
        Assert.Equal(0.003f, bar.transform.localScale.x);

        // The bar follows the new bounds: centre x 0.5 and top 1.9 + 0.9 = 2.8, plus 0.18, gives
        // (0.50, 2.98, 0.00).
        ford.transform.root.GetComponentInChildren<SkinnedMeshRenderer>(true).bounds = new Bounds(new Vector3(0.5f, 1.9f, 0f), new Vector3(0.6f, 1.8f, 0.4f));
        camera.transform.position = new Vector3(4f, 3f, 2f);
        ExampleHost.RunFrame(mod, 0.1f);

        Assert.Equal("(0.50, 2.98, 0.00)", bar.transform.position.ToString());
        AssertFacing(camera, bar.transform);
    }

    [Fact]
    public void Health_FillsByCurrentOverFirstSeenHealthAndLogsChanges()
    {
        MelonMod mod = LoadOverSkeleton(out BehaviourBaseNav skeleton);
        Canvas bar = Assert.Single(Bars);
        // Full health at first sight gives the full width of 216.
        Assert.Equal(216f, ExampleHost.FillWidth(bar));
        Assert.Equal(Green, ExampleHost.Fill(bar).color);

        skeleton.health.cur_hp = 39.995f;
        ExampleHost.RunFrame(mod, 0.1f);
        skeleton.health.cur_hp = 20f;
        ExampleHost.RunFrame(mod, 0.1f);

        // 20 of the 40 hp first seen is half, 108 of 216, which falls in the amber band.
        Assert.Equal(108f, ExampleHost.FillWidth(bar), 3);
        Assert.Equal(Amber, ExampleHost.Fill(bar).color);
        // Exactly two health lines are expected for the skeleton, the later one for 20 hp.
        string[] healthLines = _log.ToString().Split(Environment.NewLine).Where(line => line.Contains("NPC health value for Skeleton:")).ToArray();
        Assert.Equal(2, healthLines.Length);
        // displayFull is the 40 hp first seen, and engineMax is the maxHitPoints of 100 that
        // CreateBehaviour sets.
        Assert.EndsWith("current=20, displayFull=40, engineMax=100", healthLines[1]);
    }

    [Fact]
    public void Removal_BarGoesWithItsNpcAndAllGoOnDeinitialize()
    {
        MelonMod mod = Load();
        BehaviourBaseNav ford = ExampleHost.CreatePuppetNpc("Ford", Vector3.zero, 100f);
        ExampleHost.CreateBrainNpc("Skeleton", new Vector3(3f, 0f, 0f), 40f);
        ExampleHost.RunFrame(mod, 0.1f);
        Assert.Equal(2, Bars.Length);

        // Destroying Ford's root removes its bar on the very next frame, only 0.01 s later, and
        // leaves the skeleton's bar.
        UnityEngine.Object.Destroy(ford.transform.root.gameObject);
        ExampleHost.RunFrame(mod, 0.01f);
        Assert.Same(ExampleHost.BarOver(new Vector3(3f, 0f, 0f)), Assert.Single(Bars));

        // Deinitialisation removes every remaining bar.
        mod.OnDeinitializeMelon();
        Assert.Empty(Bars);
    }

    [Theory]
    [InlineData(24.4f, 0.18f, 0.92f, 0.25f)]
    [InlineData(24f, 1f, 0.76f, 0.1f)]
    [InlineData(12.4f, 1f, 0.76f, 0.1f)]
    [InlineData(12f, 0.95f, 0.12f, 0.12f)]
    public void Colour_BandsSplitAboveSixAndThreeTenths(float health, float red, float green, float blue)
    {
        MelonMod mod = LoadOverSkeleton(out BehaviourBaseNav skeleton);
        skeleton.health.cur_hp = health;
        ExampleHost.RunFrame(mod, 0.1f);

        Assert.Equal(new Color(red, green, blue), ExampleHost.Fill(Assert.Single(Bars)).color);
    }

    [Fact]
    public void DisplayMaximum_IsTheEngineMaximumWhenTrackedAtZero()
    {
        MelonMod mod = Load();
        BehaviourBaseNav skeleton = ExampleHost.CreateBrainNpc("Skeleton", Vector3.zero, 0f);
        // Health first seen as 0 cannot serve as the display maximum, so the engine's 80 takes its
        // place; 20 hp later fills a quarter, 54 of 216.
        skeleton.health.maxHitPoints = 80f;
        ExampleHost.RunFrame(mod, 0.1f);
        Canvas bar = Assert.Single(Bars);
        Assert.Equal(0f, ExampleHost.FillWidth(bar));
        Assert.Equal(Red, ExampleHost.Fill(bar).color);

        skeleton.health.cur_hp = 20f;
        ExampleHost.RunFrame(mod, 0.1f);
        Assert.Equal(54f, ExampleHost.FillWidth(bar), 3);
    }

    [Fact]
    public void Position_FallsBackToTheHeadBoneThenTheClampedHeight()
    {
        MelonMod mod = Load();
        // Bounds 8 m tall are not one character: the head bone, 1.6 m up, is used.
        BehaviourBaseNav ford = ExampleHost.CreatePuppetNpc("Ford", Vector3.zero, 100f);
        ford.transform.root.GetComponentInChildren<SkinnedMeshRenderer>(true).bounds = new Bounds(new Vector3(0f, 4f, 0f), new Vector3(0.6f, 8f, 0.4f));
        // Bounds 5 m wide are not one character either; with no head bone, their 1.2 m height is
        // clamped up to 1.8 m.
        BehaviourBaseNav skeleton = ExampleHost.CreateBrainNpc("Skeleton", new Vector3(10f, 0f, 0f), 40f);
        skeleton.transform.root.GetComponentInChildren<Collider>(true).bounds = new Bounds(new Vector3(10f, 0.6f, 0f), new Vector3(5f, 1.2f, 0.5f));
        ExampleHost.RunFrame(mod, 0.1f);

        Assert.Equal("(0.00, 1.82, 0.00)", ExampleHost.BarOver(Vector3.zero).transform.position.ToString());
        Assert.Equal("(10.00, 1.80, 0.00)", ExampleHost.BarOver(new Vector3(10f, 0f, 0f)).transform.position.ToString());
    }

    [Fact]
    public void Camera_PrefersStereoThenOneSeeingTheBarLayerThenMainAnyway()
    {
        MelonMod mod = Load();
        Camera main = ExampleHost.CreateCamera("Main Camera", new Vector3(0f, 1.6f, -5f));
        main.gameObject.tag = "MainCamera";
        Camera headset = ExampleHost.CreateCamera("Headset", new Vector3(1f, 1.6f, -5f));
        headset.stereoEnabled = true;
        Camera other = ExampleHost.CreateCamera("Other", new Vector3(2f, 1.6f, -5f));
        ExampleHost.CreateBrainNpc("Skeleton", Vector3.zero, 40f);
        Canvas bar = null;

        // Clears bit 5, so a camera with this mask no longer renders layer 5, the bar layer in
        // this test.
        int withoutLayer5 = ~(1 << 5);
        (Camera Change, Camera Expected)[] steps =
        {
            (null, headset),
            (headset, main),
            (main, other),
            (other, main)
        };
        // Each step strips layer 5 from one camera and checks the choice: first the stereo
        // headset, then the tagged main camera, then the untagged other camera once it alone still
        // sees layer 5, and main again when none does.
        foreach ((Camera change, Camera expected) in steps)
        {
            if (change != null)
                change.cullingMask = withoutLayer5;
            ExampleHost.RunFrame(mod, 0.1f);
            bar = Assert.Single(Bars);
            Assert.Same(expected, bar.worldCamera);
        }
        AssertFacing(main, bar.transform);
    }

    [Fact]
    public void Camera_WarnsOnceWhileNoneIsUsable()
    {
        MelonMod mod = LoadOverSkeleton(out _);
        // Two frames with no camera log a single warning, and the bar still gets its usual height
        // of 2.18.
        ExampleHost.RunFrame(mod, 0.1f);

        Assert.Single(_log.ToString().Split(Environment.NewLine), line => line.Contains("[Warning] No active Unity view camera was found"));
        Assert.Equal("(0.00, 2.18, 0.00)", Assert.Single(Bars).transform.position.ToString());
    }

    [Fact]
    public void Scan_RunsNoOftenerThanEveryHalfSecondOfUnscaledTime()
    {
        MelonMod mod = Load();
        // The first frame scans the empty scene at 0.1 s, and the NPC appears after it.
        ExampleHost.RunFrame(mod, 0.1f);
        ExampleHost.CreateBrainNpc("Skeleton", Vector3.zero, 40f);
        // At 0.5 s only 0.4 s have passed since that scan, so none runs.
        ExampleHost.RunFrame(mod, 0.4f);
        Assert.Empty(Bars);

        // At 0.7 s, 0.6 s have passed, and the scan adds the bar.
        ExampleHost.RunFrame(mod, 0.2f);
        Assert.Single(Bars);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Removal_WhenTheNpcIsDeactivatedOrItsBehaviourDisabled(bool deactivateNpc)
    {
        MelonMod mod = LoadOverSkeleton(out BehaviourBaseNav skeleton);
        Assert.Single(Bars);

        if (deactivateNpc)
            skeleton.transform.root.gameObject.SetActive(false);
        else
            skeleton.enabled = false;
        // A 0.01 s frame is far short of a scan, yet the bar goes at once; the 1 s frame then
        // shows that a rescan does not bring it back.
        ExampleHost.RunFrame(mod, 0.01f);
        Assert.Empty(Bars);
        ExampleHost.RunFrame(mod, 1f);
        Assert.Empty(Bars);
    }

    [Fact]
    public void SceneLoad_ClearsAllBarsAndTheNextUpdateRescans()
    {
        MelonMod mod = LoadOverSkeleton(out _);
        Assert.Single(Bars);

        // Loading a scene removes every bar at once, and the next update scans without waiting out
        // the half second.
        mod.OnSceneWasLoaded(1, "Next");
        Assert.Empty(Bars);
        ExampleHost.RunFrame(mod, 0.01f);
        Assert.Single(Bars);
    }
}
