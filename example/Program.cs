/*
 * The host's part, with the stand-ins of stubs/: BepInEx adds the plug-in, Unity loads scenes and
 * steps frames, and the game plays its own music on entering a scene.
 * Usage: example [--act3] SCENE:ZONE [SCENE:ZONE ...]
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.Audio;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.SceneManagement;

public static class World
{
    /// <summary>
    /// Destroys what an earlier world left, then sets up the player data, the managers, a music
    /// mixer with "Main" and "Music Off", the cues and a catalog that holds "Bone Bottom".
    /// </summary>
    public static AudioManager Build(bool act3)
    {
        foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll<UnityEngine.Object>()) UnityEngine.Object.Destroy(o);
        Addressables.ClearResourceLocators();
        SceneManager.activeSceneChanged -= Enter;
        SceneManager.activeSceneChanged += Enter;
        PlayerData.instance = new PlayerData { blackThreadWorld = act3 };
        GameManager gm = new GameObject("GameManager").AddComponent<GameManager>();
        gm.playerData = PlayerData.instance;
        gm.AudioManager = new GameObject("AudioManager").AddComponent<AudioManager>();
        var mixer = new AudioMixer { name = "Music" };
        mixer.SetFloat("MusicVolume", 0.0f);
        gm.AudioManager.SetMixer(mixer);
        var main = new AudioMixerSnapshot(mixer, "Main");
        MusicCue none = Cue("None", new AudioMixerSnapshot(mixer, "Music Off"));
        none.Clip = null;
        var inAct3 = new PlayerDataTest { TestGroups = new[] { new PlayerDataTest.TestGroup { Tests = new[] {
            new PlayerDataTest.Test { Type = PlayerDataTest.TestType.Bool, FieldName = "blackThreadWorld", BoolValue = true } } } } };
        Cue("Belltown", main).Alternatives = new[] { new MusicCue.Alternative { Condition = inAct3, Cue = none } };
        Cue("Greymoor", main);
        Cue("Deep Docks", null);
        var catalog = new ResourceLocationMap();
        catalog.Add("Assets/Audio/Bone Bottom.asset",
            new ResourceLocationBase("Assets/Audio/Bone Bottom.asset", typeof(MusicCue), () => Cue("Bone Bottom", main)));
        Addressables.AddResourceLocator(catalog);
        return gm.AudioManager;
    }

    public static MusicCue Cue(string name, AudioMixerSnapshot snapshot)
    {
        return new MusicCue { name = name, Snapshot = snapshot, Clip = new AudioClip { name = name } };
    }

    public static T Find<T>(string name) where T : UnityEngine.Object
    {
        return Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o.name == name);
    }

    public static AudioMixerSnapshot Snapshot(AudioManager am)
    {
        return Traverse.Create(am).Field("currentMusicSnapshot").GetValue<AudioMixerSnapshot>();
    }

    /// <summary>
    /// The game on entering a scene: starts the zone's own music.
    /// </summary>
    private static void Enter(Scene old, Scene now)
    {
        AudioManager am = GameManager.instance.AudioManager;
        switch (GameManager.instance.GetCurrentMapZoneEnum())
        {
            case MapZone.BELLTOWN:
                am.ApplyMusicCue(Find<MusicCue>("Belltown"), 0.0f, 1.0f, true);
                break;
            case MapZone.GREYMOOR:
                am.ApplyMusicCue(Find<MusicCue>("Greymoor"), 0.0f, 1.0f, true);
                if (PlayerData.instance.blackThreadWorld) am.ApplyMusicSnapshot(Find<AudioMixerSnapshot>("Music Off"), 0.0f, 1.0f);
                break;
            case MapZone.DOCKS:
            case MapZone.BONETOWN:
                am.ApplyMusicCue(Find<MusicCue>("None"), 0.0f, 1.0f, true);
                break;
        }
    }

    /// <summary>
    /// Sets the zone, makes the scene active and steps frames until no coroutine is left.
    /// </summary>
    public static void Go(string scene, MapZone zone)
    {
        GameManager.instance.zone = zone;
        SceneManager.LoadScene(scene);
        for (int i = 0; i < 1000 && MonoBehaviour.Step(); i++) { }
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        string[] scenes = args.Where(a => a != "--act3").ToArray();
        if (scenes.Length == 0 || scenes.Any(s => !s.Contains(':')))
        {
            Console.Error.WriteLine("usage: example [--act3] SCENE:ZONE [SCENE:ZONE ...]");
            return 2;
        }
        Paths.BepInExRootPath = Directory.CreateDirectory("BepInEx").FullName;
        AudioManager am = World.Build(args.Contains("--act3"));
        RestoreAct3Music plugin = new GameObject("BepInEx_Manager").AddComponent<RestoreAct3Music>();
        foreach (string s in scenes)
        {
            string[] p = s.Split(':');
            World.Go(p[0], Enum.Parse<MapZone>(p[1]));
            AudioMixerSnapshot snapshot = World.Snapshot(am);
            Console.WriteLine(p[0] + ": cue=" + (am.CurrentMusicCue ? am.CurrentMusicCue.name : "<none>") +
                " snapshot=" + (snapshot ? snapshot.name : "<none>"));
        }
        UnityEngine.Object.Destroy(plugin);
        Console.Write(File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "RestoreAct3Music.log")));
        return 0;
    }
}
