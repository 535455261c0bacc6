/*
 * Stand-in for the game's own classes that the plug-in uses: player data and its condition tests,
 * music cues with alternatives, the game manager and the audio manager. Members reached by
 * reflection keep their exact names.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class PlayerDataBase
{
}

public class PlayerData : PlayerDataBase
{
    public static PlayerData instance;
    /// <summary>
    /// The third-act flag.
    /// </summary>
    public bool blackThreadWorld;
    public bool visitedDocks;
}

public class PlayerDataTest
{
    public enum TestType { Bool }

    public class Test
    {
        public TestType Type;
        public string FieldName;
        public bool BoolValue;

        /// <summary>
        /// For a Bool test: the named bool field of the data equals BoolValue.
        /// </summary>
        public bool IsFulfilled(PlayerDataBase data)
        {
            return Type == TestType.Bool && (bool)data.GetType().GetField(FieldName).GetValue(data) == BoolValue;
        }
    }

    public class TestGroup
    {
        public Test[] Tests;
    }

    public TestGroup[] TestGroups;
    private PlayerDataBase playerDataOverride = null;

    /// <summary>
    /// Groups combine with OR, tests within a group with AND; no groups at all gives true.
    /// </summary>
    public bool IsFulfilled
    {
        get
        {
            PlayerDataBase data = playerDataOverride ?? GameManager.instance.playerData;
            return TestGroups.Length == 0 || TestGroups.Any(g => g.Tests.All(t => t.IsFulfilled(data)));
        }
    }
}

public class MusicCue : Object
{
    public class Alternative
    {
        public PlayerDataTest Condition;
        public MusicCue Cue;
    }

    public AudioMixerSnapshot Snapshot;
    public AudioClip Clip;
    public Alternative[] Alternatives = new Alternative[0];

    /// <summary>
    /// The cue of the first alternative whose condition holds, else this cue. Not inlined, so a
    /// patch of it is never bypassed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public MusicCue ResolveAlternatives()
    {
        foreach (Alternative a in Alternatives)
            if (a.Condition.IsFulfilled) return a.Cue;
        return this;
    }
}

public enum MapZone
{
    NONE, BELLTOWN, BONETOWN, CITY_OF_SONG, COG_CORE, DOCKS, GREYMOOR, HANG, LIBRARY, MOSS_CAVE,
    PATH_OF_BONE, PEAK, RED_CORAL_GORGE, SHELLWOOD_THICKET, SWAMP, CLOVER, THE_SLAB, UNDERSTORE
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public AudioManager AudioManager;
    public PlayerData playerData;
    /// <summary>
    /// The active scene's zone, as the host set it.
    /// </summary>
    public MapZone zone;

    private void Awake() { instance = this; }

    public MapZone GetCurrentMapZoneEnum() { return zone; }
}

public class AudioManager : MonoBehaviour
{
    public MusicCue CurrentMusicCue { get; private set; }
    public AudioSource[] MusicSources = { new AudioSource(), new AudioSource() };
    private AudioMixerSnapshot currentMusicSnapshot;
    private AudioMixer musicMixer;

    /// <summary>
    /// For the host: the mixer that the music plays through.
    /// </summary>
    public void SetMixer(AudioMixer mixer) { musicMixer = mixer; }

    public void ApplyMusicCue(MusicCue cue, float delayTime, float transitionTime, bool applySnapshot)
    {
        cue = cue.ResolveAlternatives();
        CurrentMusicCue = cue;
        MusicSources[0].clip = cue.Clip;
        MusicSources[0].Play();
        if (applySnapshot && cue.Snapshot) ApplyMusicSnapshot(cue.Snapshot, delayTime, transitionTime);
    }

    public void ApplyMusicSnapshot(AudioMixerSnapshot snapshot, float delayTime, float transitionTime)
    {
        currentMusicSnapshot = snapshot;
    }

    public void StopAndClearMusic()
    {
        foreach (AudioSource s in MusicSources) s.Stop();
        CurrentMusicCue = null;
    }
}
