/*
 * Tests the RestoreAct3Music plug-in inside the example's world. Each test builds a fresh world
 * with World.Build, adds the plug-in through Start, moves between scenes with World.Go, and then
 * checks the playing cue and snapshot through Playing, the plug-in's log file through Log, and the
 * Harmony patch state of the game's resolver. Foreign and Nothing act as patches owned by another
 * Harmony id. Catalog adds Addressables locators so the plug-in can find cues that are not already
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.Audio;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.SceneManagement;
using Xunit;

// Harmony patches and the plug-in's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    /// <summary>
    /// Tests find the rewrite target by these two members: the game's cue resolver, and the
    /// condition getter it calls.
    /// </summary>
    private static readonly MethodInfo resolve = AccessTools.Method(typeof(MusicCue), "ResolveAlternatives");
    private static readonly MethodInfo getter = AccessTools.PropertyGetter(typeof(PlayerDataTest), "IsFulfilled");

    /// <summary>
    /// The example's world, with the plug-in added as BepInEx adds it.
    /// </summary>
    private static AudioManager Start(bool act3)
    {
        // The log path is built from this folder, so it must be set before the plug-in is added.
        // Build destroys every live object, so a plug-in left by an earlier test gets OnDestroy
        // before the new one wakes.
        Paths.BepInExRootPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "RestoreAct3MusicTests")).FullName;
        AudioManager am = World.Build(act3);
        // AddComponent sends Awake at once, which is how BepInEx starts a plug-in.
        new GameObject("BepInEx").AddComponent<RestoreAct3Music>();
        return am;
    }

    private static string Log() { return File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "RestoreAct3Music.log")); }

    /// <summary>
    /// Formats the result as "cue/snapshot", with "-" for a null or destroyed object; for example,
    /// "Greymoor/Main".
    /// </summary>
    private static string Playing(AudioManager am)
    {
        AudioMixerSnapshot snapshot = World.Snapshot(am);
        return (am.CurrentMusicCue ? am.CurrentMusicCue.name : "-") + "/" + (snapshot ? snapshot.name : "-");
    }

    /// <summary>
    /// Each inner array becomes one TestGroup of Bool tests. With no arguments there are no groups,
    /// and the game's getter treats that as true.
    /// </summary>
    private static PlayerDataTest Condition(params (string field, bool value)[][] groups)
    {
        return new PlayerDataTest { TestGroups = groups.Select(g => new PlayerDataTest.TestGroup { Tests = g.Select(t =>
            new PlayerDataTest.Test { Type = PlayerDataTest.TestType.Bool, FieldName = t.field, BoolValue = t.value }).ToArray() }).ToArray() };
    }

    /// <summary>
    /// Adds a separate locator holding one key, and the key and internal id may differ. The lambda
    /// runs only when the plug-in loads the location.
    /// </summary>
    private static void Catalog(string key, string id, Func<object> load)
    {
        var map = new ResourceLocationMap();
        map.Add(key, new ResourceLocationBase(id, typeof(MusicCue), load));
        Addressables.AddResourceLocator(map);
    }

    /// <summary>
    /// Replaces every call to the condition getter with a static call to Other, which takes and
    /// returns the same types. The stack stays valid, and the resolver keeps no getter call for the
    /// plug-in to find.
    /// </summary>
    private static IEnumerable<CodeInstruction> Foreign(IEnumerable<CodeInstruction> code)
    {
        foreach (CodeInstruction ins in code)
        {
            if (Equals(ins.operand, getter)) { ins.opcode = OpCodes.Call; ins.operand = AccessTools.Method(typeof(PluginTests), "Other"); }
            yield return ins;
        }
    }

    private static bool Other(PlayerDataTest t) { return t.IsFulfilled; }

    /// <summary>
    /// An empty postfix that only gives the resolver a patch owner other than the plug-in.
    /// </summary>
    private static void Nothing() { }

    [Fact]
    public void LoadPatchesHooksScenesAndLogsReady()
    {
        Start(true);
        Assert.Contains("Ready", Log());
        Patches info = Harmony.GetPatchInfo(resolve);
        Assert.Contains("local.silksong.restoreact3music", info.Owners);
        Assert.Single(info.Transpilers);
        World.Go("Abyss_01", MapZone.NONE);
        Assert.Contains("Scene Abyss_01", Log());
    }

    [Fact]
    public void LoadLogsAFailedPatchAndAddsNoSceneHook()
    {
        // Clears any earlier plug-in before the foreign transpiler goes on, so its patch is the
        // first one on the resolver.
        World.Build(false);
        var other = new Harmony("tests.other");
        other.Patch(resolve, transpiler: new HarmonyMethod(typeof(PluginTests), "Foreign"));
        try
        {
            Start(true);
            World.Go("Abyss_01", MapZone.NONE);
            Assert.Contains("Unexpected music selector layout: 0", Log());
            Assert.DoesNotContain("Ready", Log());
            Assert.DoesNotContain("Scene", Log());
        }
        finally
        {
            // The world is rebuilt before the foreign patch is removed, so the plug-in is
            // destroyed first. The resolver is then left unpatched for later tests.
            World.Build(false);
            other.UnpatchAll(other.Id);
        }
    }

    [Fact]
    public void PatchedResolverKeepsPreAct3Alternative()
    {
        Start(true);
        // In act 3 the game would pick Belltown's "None" alternative. The patched resolver keeps
        // Belltown.
        Assert.Equal("Belltown", World.Find<MusicCue>("Belltown").ResolveAlternatives().name);
        Assert.Contains("Music Belltown -> Belltown", Log());
    }

    [Fact]
    public void RewriteSwapsTheOneGetterCallForForMusic()
    {
        // Reads the resolver's unpatched IL, so the result does not depend on which patches are
        // applied.
        List<CodeInstruction> code = RestoreAct3Music.Rewrite(PatchProcessor.GetOriginalInstructions(resolve)).ToList();
        Assert.Single(code, c => Equals(c.operand, AccessTools.Method(typeof(RestoreAct3Music), "ForMusic")) && c.opcode == OpCodes.Call);
        Assert.DoesNotContain(code, c => Equals(c.operand, getter));
    }

    [Fact]
    public void RewriteThrowsForZeroOrTwoGetterCalls()
    {
        // ToList drives the enumeration, so an exception thrown lazily by Rewrite still happens
        // inside the lambda.
        Assert.Throws<InvalidOperationException>(() => RestoreAct3Music.Rewrite(new CodeInstruction[0]).ToList());
        Assert.Throws<InvalidOperationException>(() => RestoreAct3Music.Rewrite(new[] {
            new CodeInstruction(OpCodes.Callvirt, getter), new CodeInstruction(OpCodes.Call, getter) }).ToList());
    }

    [Fact]
    public void MatchingCueUnderQuietSnapshotGetsAudibleOne()
    {
        AudioManager am = Start(true);
        // Enter applies the Greymoor cue and then "Music Off". The plug-in is expected to bring
        // back the cue's own "Main" snapshot.
        World.Go("Greymoor_02", MapZone.GREYMOOR);
        Assert.Equal("Greymoor/Main", Playing(am));
        Assert.Contains("Restoring mix Main", Log());
    }

    [Fact]
    public void LoadedCandidateStartsWithAudibleSnapshot()
    {
        AudioManager am = Start(true);
        // Deep Docks has no snapshot of its own and Enter plays "None", so "Main" here comes from
        // the plug-in's search.
        World.Go("Dock_03", MapZone.DOCKS);
        Assert.Equal("Deep Docks/Main", Playing(am));
    }

    [Fact]
    public void CatalogCueIsIndexedLoadedAndStarted()
    {
        AudioManager am = Start(true);
        // "Bone Bottom" is not a live object until the catalog location loads it. Clover has no
        // cue anywhere, so a miss gets logged.
        World.Go("Bonetown_01", MapZone.BONETOWN);
        Assert.Equal("Bone Bottom/Main", Playing(am));
        Assert.Contains("Catalog Bone Bottom", Log());
        World.Go("Clover_01", MapZone.CLOVER);
        Assert.Contains("No match for Clover", Log());
    }

    [Fact]
    public void AreaChangeStopsOurCueAndRestoresSnapshot()
    {
        AudioManager am = Start(true);
        World.Go("Bonetown_01", MapZone.BONETOWN);
        // The NONE zone makes Enter do nothing, so the stop, the cleared cue and the "Music Off"
        // snapshot all come from the plug-in.
        World.Go("Abyss_01", MapZone.NONE);
        Assert.Equal("-/Music Off", Playing(am));
        Assert.False(am.MusicSources[0].isPlaying);
    }

    [Fact]
    public void NothingStartsOutsideAct3InExcludedScenesOrUnknownZones()
    {
        AudioManager am = Start(false);
        World.Go("Dock_03", MapZone.DOCKS);
        Assert.Equal("None/Music Off", Playing(am));
        am = Start(true);
        World.Go("Dock_Boss_01", MapZone.DOCKS);
        Assert.Equal("None/Music Off", Playing(am));
        am = Start(true);
        World.Go("Abyss_01", MapZone.NONE);
        Assert.Equal("-/-", Playing(am));
        Assert.DoesNotContain("Starting", Log());
    }

    [Fact]
    public void NewerSceneChangeCancelsOlderRun()
    {
        AudioManager am = Start(true);
        GameManager.instance.zone = MapZone.GREYMOOR;
        // Loads the scene without stepping frames. The plug-in's run for Greymoor is still pending
        // when the next scene arrives, so only one zone line gets logged.
        SceneManager.LoadScene("Greymoor_02");
        World.Go("Abyss_01", MapZone.NONE);
        Assert.Equal("Greymoor/Music Off", Playing(am));
        Assert.Single(Log().Split('\n'), l => l.Contains(" Zone "));
    }

    [Fact]
    public void UnloadRemovesSceneHookAndOnlyOurPatches()
    {
        var other = new Harmony("tests.other");
        other.Patch(resolve, postfix: new HarmonyMethod(typeof(PluginTests), "Nothing"));
        try
        {
            Start(true);
            Assert.Contains("Ready", Log());
            // Destroy sends OnDestroy. Afterwards the game's answer "None" comes back and only the
            // foreign owner is left on the resolver.
            UnityEngine.Object.Destroy(World.Find<RestoreAct3Music>("BepInEx"));
            Assert.Equal("None", World.Find<MusicCue>("Belltown").ResolveAlternatives().name);
            Assert.Equal(new[] { "tests.other" }, Harmony.GetPatchInfo(resolve).Owners);
            World.Go("Abyss_01", MapZone.NONE);
            Assert.DoesNotContain("Scene", Log());
        }
        finally
        {
            other.UnpatchAll(other.Id);
        }
    }

    [Fact]
    public void EvaluateCombinesGroupsAndTreatsActTestAsUnset()
    {
        // Groups combine with OR and tests with AND. The act test reads as if the flag were false:
        // ("blackThreadWorld", true) gives false, and ("blackThreadWorld", false) with
        // visitedDocks gives true, even though the data holds true.
        var data = new PlayerData { blackThreadWorld = true, visitedDocks = true };
        Assert.True(RestoreAct3Music.Evaluate(Condition(new[] { ("visitedDocks", false) }, new[] { ("visitedDocks", true) }), data));
        Assert.False(RestoreAct3Music.Evaluate(Condition(new[] { ("visitedDocks", true), ("visitedDocks", false) }), data));
        Assert.False(RestoreAct3Music.Evaluate(Condition(new[] { ("blackThreadWorld", true) }), data));
        Assert.True(RestoreAct3Music.Evaluate(Condition(new[] { ("blackThreadWorld", false), ("visitedDocks", true) }), data));
        Assert.True(RestoreAct3Music.Evaluate(Condition(), data));
    }

    [Fact]
    public void ForMusicFallsBackToTheGamesAnswer()
    {
        Start(false);
        Assert.True(RestoreAct3Music.ForMusic(Condition(new[] { ("blackThreadWorld", false) })));
        PlayerData.instance.blackThreadWorld = true;
        Assert.False(RestoreAct3Music.ForMusic(Condition(new[] { ("visitedDocks", true) })));
        // The unknown field makes the plug-in fall back. The game's getter stops the first group
        // at its failing act test and never reads that field, then passes the second group, so the
        // result is true.
        Assert.True(RestoreAct3Music.ForMusic(Condition(new[] { ("blackThreadWorld", false), ("unknownField", true) }, new[] { ("blackThreadWorld", true) })));
        Assert.Contains("Vanilla fallback", Log());
        Assert.DoesNotContain("Using pre-Act-3", Log());
    }

    [Fact]
    public void AudibleSearchesCueThenMixerNamesThenNormalisedNames()
    {
        AudioManager am = Start(true);
        // Audible is private, so it is called by reflection. The expected results are the cue's
        // own snapshot, then "Main" rather than "Main Only", and after those are destroyed,
        // "FULL". The snapshot on another mixer and "main_normal" are passed over.
        MethodInfo audible = AccessTools.Method(typeof(RestoreAct3Music), "Audible");
        AudioMixer mixer = World.Find<AudioMixer>("Music");
        MusicCue cue = World.Cue("Cue", new AudioMixerSnapshot(mixer, "Exploring"));
        Assert.Equal("Exploring", ((AudioMixerSnapshot)audible.Invoke(null, new object[] { am, cue })).name);
        cue.Snapshot = World.Find<AudioMixerSnapshot>("Music Off");
        new AudioMixerSnapshot(mixer, "Main Only");
        Assert.Equal("Main", ((AudioMixerSnapshot)audible.Invoke(null, new object[] { am, cue })).name);
        UnityEngine.Object.Destroy(World.Find<AudioMixerSnapshot>("Main"));
        UnityEngine.Object.Destroy(World.Find<AudioMixerSnapshot>("Main Only"));
        new AudioMixerSnapshot(new AudioMixer(), "Main_Only");
        new AudioMixerSnapshot(mixer, "main_normal");
        new AudioMixerSnapshot(mixer, "FULL");
        Assert.Equal("FULL", ((AudioMixerSnapshot)audible.Invoke(null, new object[] { am, cue })).name);
    }

    [Fact]
    public void BoneEastScenePrefixWinsOverZone()
    {
        AudioManager am = Start(true);
        // The zone says Greymoor, but the scene name is expected to decide, so Enter's result is
        // left unchanged.
        World.Go("Bone_East_03", MapZone.GREYMOOR);
        Assert.Equal("Greymoor/Music Off", Playing(am));
    }

    [Fact]
    public void CatalogKeysComeFromInternalIdAndAssetKeys()
    {
        AudioManager am = Start(true);
        // Destroying the live cue forces a catalog lookup. Deep Docks matches by its key and
        // Bilewater by its internal id.
        UnityEngine.Object.Destroy(World.Find<MusicCue>("Deep Docks"));
        Catalog("Assets/Deep Docks.asset", "bundle/0001", () => World.Cue("Deep Docks", null));
        Catalog("0002", "Assets/Audio/Bilewater.asset", () => World.Cue("Bilewater", null));
        World.Go("Dock_03", MapZone.DOCKS);
        Assert.Equal("Deep Docks/Main", Playing(am));
        World.Go("Swamp_01", MapZone.SWAMP);
        Assert.Equal("Bilewater/Main", Playing(am));
    }

    [Fact]
    public void EmptyCatalogWalkIsRetriedOnLaterScene()
    {
        AudioManager am = Start(true);
        // The first catalog walk finds nothing. A locator added afterwards must still be found on
        // the next scene.
        Addressables.ClearResourceLocators();
        World.Go("Bonetown_01", MapZone.BONETOWN);
        Assert.Contains("No match for Bone Bottom", Log());
        Catalog("Bone Bottom.asset", "Bone Bottom.asset", () => World.Cue("Bone Bottom", null));
        World.Go("Bonetown_02", MapZone.BONETOWN);
        Assert.Equal("Bone Bottom/Main", Playing(am));
    }
}
