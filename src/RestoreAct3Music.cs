/*
 * Brings back pre-Act-3 area music in two ways. A Harmony transpiler reroutes the condition check
 * inside MusicCue.ResolveAlternatives to ForMusic, which re-evaluates any condition testing
 * blackThreadWorld as though that flag were false. Each active-scene change also starts a
 * coroutine that, in Act 3, maps the scene and zone to candidate cue names. It then either
 * restores an audible mixer snapshot for a matching cue that is already playing, or finds or loads
 * a matching cue through Addressables reflection and plays it. The generation counter cancels
 * stale scene coroutines, and ours, ourArea, beforeMix and ourMix remember what this plugin
 * started so it can be undone on an area change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;

[BepInPlugin(Id, "Restore Act 3 Music", "0.3.0")]
public sealed class RestoreAct3Music : BaseUnityPlugin
{
    /// <summary>
    /// The plug-in's id, also used as the Harmony instance id, so UnpatchSelf removes only this
    /// plugin's patches.
    /// </summary>
    private const string Id = "local.silksong.restoreact3music";
    /// <summary>
    /// Set in Awake; until then Note's write fails on the null path and is silently swallowed.
    /// </summary>
    private static string log;
    /// <summary>
    /// Read in ForMusic to pick up a condition's own player-data override before falling back to
    /// the global player data.
    /// </summary>
    private static FieldInfo dataOverride;
    private Harmony harmony;
    /// <summary>
    /// Incremented on each scene change; Inspect keeps stepping a Run only while its token still
    /// equals this value.
    /// </summary>
    private int generation;
    /// <summary>
    /// The cue this plugin started and its area label, kept so Run can stop it when the player
    /// reaches a different area.
    /// </summary>
    private MusicCue ours;
    private string ourArea;
    /// <summary>
    /// Maps Key-normalised asset names to Addressables location objects; filled by Index and read
    /// by Run and Request.
    /// </summary>
    private readonly Dictionary<string, object> locations = new Dictionary<string, object>();
    /// <summary>
    /// Caches load handles by key, so a second request for the same cue reuses the first operation
    /// instead of loading again.
    /// </summary>
    private readonly Dictionary<string, object> handles = new Dictionary<string, object>();
    /// <summary>
    /// indexing guards against a second concurrent catalog walk; indexed stays false when the walk
    /// found nothing, so a later scene retries.
    /// </summary>
    private bool indexing, indexed;
    /// <summary>
    /// The snapshot active before this plugin started a cue, and the snapshot it applied; both are
    /// used to undo the mix change later.
    /// </summary>
    private UnityEngine.Audio.AudioMixerSnapshot beforeMix, ourMix;

    /// <summary>
    /// Lower-cases the text and keeps only letters and digits, so "Music Far Fields" and
    /// "music_far-fields" both become "musicfarfields".
    /// </summary>
    private static string Key(string s)
    {
        return new string(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// The scene-name prefix wins over the zone, and the first entry doubles as the area label in
    /// Run. An empty array means no restoration for that place.
    /// </summary>
    private static string[] Names(string scene, string zone)
    {
        if (scene.StartsWith("Bone_East_")) return new[] {
            "Far Fields", "Bone East", "Wilds", "Farfields Main", "Bone East Main", "Far Fields Area" };
        switch (zone)
        {
            case "BELLTOWN": return new[] { "Belltown", "Bellhart" };
            case "BONETOWN": return new[] { "Bone Bottom", "Bonetown" };
            case "CITY_OF_SONG": return new[] { "Choral Chambers", "Citadel", "City of Song" };
            case "COG_CORE": return new[] { "Cogwork Core", "Cog Core", "Cogwork" };
            case "DOCKS": return new[] { "Deep Docks", "Docks" };
            case "GREYMOOR": return new[] { "Greymoor" };
            case "HANG": return new[] { "High Halls", "Hang" };
            case "LIBRARY": return new[] { "Whispering Vaults", "Library" };
            case "MOSS_CAVE": return new[] { "Moss Grotto", "Moss Cave", "Moss" };
            case "PATH_OF_BONE": return new[] { "The Marrow", "Marrow", "Path of Bone", "Bone" };
            case "PEAK": return new[] { "Mount Fay", "Fay", "Peak" };
            case "RED_CORAL_GORGE": return new[] { "Sands of Karak", "Coral Gorge", "Red Coral Gorge" };
            case "SHELLWOOD_THICKET": return new[] { "Shellwood", "Shellwood Thicket" };
            case "SWAMP": return new[] { "Bilewater", "Swamp" };
            case "CLOVER": return new[] { "Clover", "Clover Grove" };
            case "THE_SLAB": return new[] { "The Slab", "Slab" };
            case "UNDERSTORE": return new[] { "Underworks", "Understore" };
            default: return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Case-insensitive substring test, so "Bellway" and "Some_Room_02" are both excluded.
    /// </summary>
    private static bool Excluded(string s)
    {
        string[] words = { "bellway", "cinematic", "boss", "arena", "dream", "memory",
            "cutscene", "menu", "basement", "_room", "_stag", "_shrine" };
        string x = s.ToLowerInvariant();
        return words.Any(x.Contains);
    }

    /// <summary>
    /// Unity's overloaded bool check also treats destroyed objects as null.
    /// </summary>
    private static string Name(UnityEngine.Object o) { return o ? o.name : "<null>"; }
    private static UnityEngine.Audio.AudioMixerSnapshot Mix(AudioManager am)
    {
        return (UnityEngine.Audio.AudioMixerSnapshot)AccessTools.Field(typeof(AudioManager), "currentMusicSnapshot").GetValue(am);
    }
    /// <summary>
    /// Treats a missing cue, or one whose normalised name is exactly "none" or "silence", as
    /// nothing playing.
    /// </summary>
    private static bool Empty(MusicCue c) { return !c || Key(c.name) == "none" || Key(c.name) == "silence"; }
    /// <summary>
    /// A missing snapshot counts as quiet. Otherwise the whole normalised name must match, so
    /// "Music Off" ("musicoff") is quiet but "Offstage" is not.
    /// </summary>
    private static bool Quiet(UnityEngine.Audio.AudioMixerSnapshot m)
    {
        if (!m) return true;
        string k = Key(m.name);
        string[] quiet = { "silent", "silence", "off", "none", "muted", "mute", "nomusic", "alloff", "mainoff", "musicoff", "allmute", "silentmusic" };
        return quiet.Contains(k);
    }
    /// <summary>
    /// Diagnostics only: logs the current cue, snapshot, listener state, every mixer's MusicVolume
    /// and each music source with a clip.
    /// </summary>
    private static void Report(AudioManager am)
    {
        Note("Current=" + Name(am.CurrentMusicCue) + " mix=" + Name(Mix(am)) +
            " listener=" + UnityEngine.AudioListener.volume + " paused=" + UnityEngine.AudioListener.pause);
        foreach (UnityEngine.Audio.AudioMixer m in UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Audio.AudioMixer>())
        {
            float v;
            if (m.GetFloat("MusicVolume", out v)) Note("MusicVolume dB=" + v);
        }
        foreach (UnityEngine.AudioSource s in am.MusicSources)
            if (s && s.clip) Note("Source " + s.clip.name + " playing=" + s.isPlaying + " time=" + s.time + " mute=" + s.mute + " volume=" + s.volume + " state=" + s.clip.loadState);
    }

    /// <summary>
    /// Tries, in order: the cue's own snapshot if it is not quiet, the music mixer's snapshots by
    /// exact name, then all loaded snapshots of that mixer by normalised name. Returns null when
    /// none match, and callers then skip the snapshot change.
    /// </summary>
    private static UnityEngine.Audio.AudioMixerSnapshot Audible(AudioManager am, MusicCue c)
    {
        if (c.Snapshot && !Quiet(c.Snapshot)) return c.Snapshot;
        var mixer = (UnityEngine.Audio.AudioMixer)AccessTools.Field(typeof(AudioManager), "musicMixer").GetValue(am);
        if (!mixer) return null;
        string[] named = { "Main", "Main Only", "Main Normal", "Normal", "Full", "Default", "All", "Main On", "Music", "Main Only Normal" };
        foreach (string n in named)
        {
            UnityEngine.Audio.AudioMixerSnapshot m = mixer.FindSnapshot(n);
            if (m) return m;
        }
        var all = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Audio.AudioMixerSnapshot>()
            .Where(m => m.audioMixer == mixer).ToArray();
        string[] keys = { "mainonly", "main", "normal", "full", "default", "mainnormal", "mainonlynormal", "mainon", "alllayers", "mainmusic" };
        foreach (string k in keys)
        {
            var m = all.FirstOrDefault(x => Key(x.name) == k);
            if (m) return m;
        }
        return null;
    }

    /// <summary>
    /// Resolved by name on each use; throwOnError makes a missing Addressables assembly an
    /// exception, which MakeIndex catches and logs.
    /// </summary>
    private static Type Addr { get { return Type.GetType("UnityEngine.AddressableAssets.Addressables, Unity.Addressables", true); } }
    private static object Prop(object o, string property) { return o.GetType().GetProperty(property).GetValue(o); }

    /// <summary>
    /// Walks every string key of every Addressables locator and records each location that Locate
    /// returns for the MusicCue type. Entries are keyed by the normalised file name of their
    /// InternalId and, for ".asset" keys, by the key's file name too. A later location overwrites
    /// an earlier one with the same normalised name.
    /// </summary>
    private IEnumerator Index()
    {
        var locators = (IEnumerable)Addr.GetProperty("ResourceLocators").GetValue(null);
        int count = 0;
        foreach (object loc in locators.Cast<object>().ToArray())
        {
            Type api = loc.GetType().GetInterfaces().First(x => x.Name == "IResourceLocator");
            MethodInfo locate = api.GetMethod("Locate");
            foreach (string key in ((IEnumerable)api.GetProperty("Keys").GetValue(loc)).OfType<string>().ToArray())
            {
                // Yields one frame after every 600 keys (600, 1200, …) to spread the catalog walk
                // over several frames.
                if (++count % 600 == 0) yield return null;
                // The array lets Invoke write back Locate's out parameter into args[2].
                object[] args = { key, typeof(MusicCue), null };
                if (!(bool)locate.Invoke(loc, args)) continue;
                foreach (object item in (IEnumerable)args[2])
                {
                    string id = (string)Prop(item, "InternalId");
                    string label = System.IO.Path.GetFileNameWithoutExtension(id);
                    if (string.IsNullOrEmpty(label)) continue;
                    if (!locations.ContainsKey(Key(label))) Note("Catalog " + label);
                    locations[Key(label)] = item;
                    if (key.EndsWith(".asset", StringComparison.OrdinalIgnoreCase))
                        locations[Key(System.IO.Path.GetFileNameWithoutExtension(key))] = item;
                }
            }
        }
        indexed = locations.Count > 0;
        Note("Catalog entries " + locations.Count);
    }

    /// <summary>
    /// MoveNext sits inside try because C# forbids yield inside a try with a catch. Any exception
    /// ends the walk with a log entry, and indexing is still cleared afterwards, so the wait loop
    /// in Run always finishes.
    /// </summary>
    private IEnumerator MakeIndex()
    {
        indexing = true;
        IEnumerator iter = Index();
        while (true)
        {
            bool more;
            try { more = iter.MoveNext(); }
            catch (Exception e) { Note("Catalog error " + e); break; }
            if (!more) break;
            yield return iter.Current;
        }
        indexing = false;
    }

    /// <summary>
    /// Starts the LoadAssetAsync overload that takes one IResourceLocation. The key must already
    /// exist in locations, which Run guarantees by taking it from that dictionary.
    /// </summary>
    private object Request(string key)
    {
        object handle;
        if (handles.TryGetValue(key, out handle)) return handle;
        MethodInfo m = Addr.GetMethods()
            .First(x => x.Name == "LoadAssetAsync" && x.IsGenericMethodDefinition &&
                x.GetParameters().Length == 1 && x.GetParameters()[0].ParameterType.Name == "IResourceLocation");
        handle = m.MakeGenericMethod(typeof(MusicCue)).Invoke(null, new[] { locations[key] });
        handles[key] = handle;
        return handle;
    }

    /// <summary>
    /// The order of names decides the priority: the first name that matches any loaded cue wins,
    /// whatever order Unity returns the objects in.
    /// </summary>
    private static MusicCue Loaded(string[] names)
    {
        MusicCue[] all = UnityEngine.Resources.FindObjectsOfTypeAll<MusicCue>();
        foreach (string n in names)
            foreach (MusicCue c in all) if (c && Key(c.name) == Key(n)) return c;
        return null;
    }

    /// <summary>
    /// Steps Run by hand, so a newer scene change (a new generation) stops this one before its next
    /// step. An exception logs and ends it instead of breaking the host coroutine.
    /// </summary>
    private IEnumerator Inspect(UnityEngine.SceneManagement.Scene scene, int token)
    {
        IEnumerator iter = Run(scene, token);
        while (token == generation)
        {
            bool more;
            try { more = iter.MoveNext(); }
            catch (Exception e) { Note("Scene error " + e); break; }
            if (!more) break;
            yield return iter.Current;
        }
    }

    /// <summary>
    /// Appends a time-stamped line and swallows any I/O error, so logging can never break gameplay.
    /// </summary>
    private static void Note(string s) { try { System.IO.File.AppendAllText(log, DateTime.Now.ToString("HH:mm:ss") + " " + s + Environment.NewLine); } catch (Exception) { } }

    /// <summary>
    /// Resets the log, then patches ResolveAlternatives with Resolved as a postfix and Rewrite as a
    /// transpiler. If Rewrite throws because its pattern count is wrong, Patch throws first, so the
    /// scene hook is never added; the error is logged instead.
    /// </summary>
    private void Awake()
    {
        log = System.IO.Path.Combine(Paths.BepInExRootPath, "RestoreAct3Music.log");
        try
        {
            System.IO.File.WriteAllText(log, "Restore Act 3 Music 0.3.0\n");
            dataOverride = AccessTools.Field(typeof(PlayerDataTest), "playerDataOverride");
            if (dataOverride == null) throw new MissingFieldException("playerDataOverride");
            harmony = new Harmony(Id);
            harmony.Patch(AccessTools.Method(typeof(MusicCue), "ResolveAlternatives"), null,
                new HarmonyMethod(typeof(RestoreAct3Music), "Resolved"),
                new HarmonyMethod(typeof(RestoreAct3Music), "Rewrite"), null);
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += Changed;
            Note("Ready");
            Logger.LogInfo("Restore Act 3 Music ready");
        }
        catch (Exception e) { Note(e.ToString()); Logger.LogError(e); }
    }

    private void OnDestroy()
    {
        UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= Changed;
        if (harmony != null) harmony.UnpatchSelf();
    }

    /// <summary>
    /// Only the new scene matters. generation is bumped before the coroutine starts, so the token
    /// it gets is current and every older Run is cancelled.
    /// </summary>
    private void Changed(UnityEngine.SceneManagement.Scene a, UnityEngine.SceneManagement.Scene b)
    {
        Note("Scene " + b.name);
        generation++;
        StartCoroutine(Inspect(b, generation));
    }

    private static void Resolved(MusicCue __instance, MusicCue __result)
    {
        Note("Music " + (__instance ? __instance.name : "<none>") + " -> " + (__result ? __result.name : "<none>"));
    }

    /// <summary>
    /// Swaps the IsFulfilled getter call for the static ForMusic. The instance reference already on
    /// the stack becomes ForMusic's one argument, so the stack stays balanced. The rewrite needs
    /// exactly one such call; a count of zero or two throws, and the patch is abandoned.
    /// </summary>
    public static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo getter = AccessTools.PropertyGetter(typeof(PlayerDataTest), "IsFulfilled");
        MethodInfo replacement = AccessTools.Method(typeof(RestoreAct3Music), "ForMusic");
        int count = 0;
        foreach (CodeInstruction ins in instructions)
        {
            if ((ins.opcode == System.Reflection.Emit.OpCodes.Callvirt ||
                 ins.opcode == System.Reflection.Emit.OpCodes.Call) &&
                Equals(ins.operand, getter))
            {
                ins.opcode = System.Reflection.Emit.OpCodes.Call;
                ins.operand = replacement;
                ++count;
            }
            yield return ins;
        }
        if (count != 1) throw new InvalidOperationException("Unexpected music selector layout: " + count);
    }

    private static bool ActTest(PlayerDataTest.Test t)
    {
        return t.Type == PlayerDataTest.TestType.Bool && t.FieldName == "blackThreadWorld";
    }

    /// <summary>
    /// Re-evaluates only when some test checks the blackThreadWorld bool and that flag is set.
    /// Otherwise, or after any exception, it returns the game's own IsFulfilled result.
    /// </summary>
    public static bool ForMusic(PlayerDataTest condition)
    {
        try
        {
            bool act3Condition = false;
            foreach (PlayerDataTest.TestGroup g in condition.TestGroups)
                foreach (PlayerDataTest.Test t in g.Tests)
                {
                    Note("Condition " + t.FieldName);
                    if (ActTest(t)) act3Condition = true;
                }
            if (act3Condition && PlayerData.instance != null && PlayerData.instance.blackThreadWorld)
            {
                PlayerDataBase overridden = (PlayerDataBase)dataOverride.GetValue(condition);
                PlayerDataBase data = overridden ?? GameManager.instance.playerData;
                bool restored = Evaluate(condition, data);
                Note("Using pre-Act-3 music condition -> " + restored);
                return restored;
            }
        }
        catch (Exception e) { Note("Vanilla fallback: " + e.Message); }
        return condition.IsFulfilled;
    }

    /// <summary>
    /// Groups combine with OR and tests within a group with AND. The act test counts as met exactly
    /// when its BoolValue is false, so a group requiring the flag true fails and one requiring it
    /// false depends only on its other tests. A group with no tests passes, and no groups at all
    /// gives true.
    /// </summary>
    public static bool Evaluate(PlayerDataTest condition, PlayerDataBase data)
    {
        foreach (PlayerDataTest.TestGroup group in condition.TestGroups)
        {
            bool ok = true;
            foreach (PlayerDataTest.Test test in group.Tests)
            {
                bool value = ActTest(test) ? !test.BoolValue : test.IsFulfilled(data);
                if (!value)
                {
                    ok = false;
                    break;
                }
            }
            if (ok) return true;
        }
        return condition.TestGroups.Length == 0;
    }

    /// <summary>
    /// The 2.5-second real-time wait gives the game time to start its own music for the scene
    /// before anything is checked.
    /// </summary>
    private IEnumerator Run(UnityEngine.SceneManagement.Scene scene, int token)
    {
        yield return new UnityEngine.WaitForSecondsRealtime(2.5f);
        if (!GameManager.instance || !GameManager.instance.AudioManager) yield break;
        AudioManager am = GameManager.instance.AudioManager;
        string zone = GameManager.instance.GetCurrentMapZoneEnum().ToString();
        Note("Zone " + zone);
        Report(am);
        bool act3 = PlayerData.instance != null && PlayerData.instance.blackThreadWorld;
        // Empty outside Act 3, in excluded scenes such as boss arenas or bellways, and in zones
        // Names does not know.
        string[] names = act3 && !Excluded(scene.name) ? Names(scene.name, zone) : Array.Empty<string>();
        string area = names.FirstOrDefault();
        // Forgets the plugin's cue once the game has replaced it, so it is never stopped by
        // mistake.
        if (ours && am.CurrentMusicCue != ours) ours = null;
        // The plugin's cue is still playing but the area changed, possibly to none. The cue is
        // stopped, and the earlier snapshot comes back only if the mixer still uses the one this
        // plugin applied.
        if (ours && am.CurrentMusicCue == ours && ourArea != area)
        {
            am.StopAndClearMusic();
            if (beforeMix && Mix(am) == ourMix)
                am.ApplyMusicSnapshot(beforeMix, 0.0f, 0.35f);
            ours = null;
        }
        if (!act3 || names.Length == 0) yield break;
        // Adds common naming variants; "Greymoor" yields "Greymoor", "Greymoor Main", "Greymoor
        // Area", "Music Greymoor", "Greymoor Music" and "Greymoor Exploration". Distinct drops
        // repeats, such as a second "Far Fields Area" for the Far Fields list.
        names = names.SelectMany(n => new[] { n, n + " Main", n + " Area", "Music " + n, n + " Music", n + " Exploration" }).Distinct().ToArray();
        // The catalog walk runs alongside this coroutine; the code below waits on indexing only if
        // it needs the catalog.
        if (!indexed && !indexing) StartCoroutine(MakeIndex());
        Note("Loaded cues: " + string.Join(", ", UnityEngine.Resources.FindObjectsOfTypeAll<MusicCue>().Select(c => c.name)));
        Note("Mixes: " + string.Join(", ", UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Audio.AudioMixerSnapshot>()
            .Where(m => m.audioMixer == (UnityEngine.Audio.AudioMixer)AccessTools.Field(typeof(AudioManager), "musicMixer").GetValue(am)).Select(m => m.name)));

        // A playing cue is never replaced. Only a cue from the candidate list under a quiet
        // snapshot gets an audible snapshot, and then the run ends.
        if (!Empty(am.CurrentMusicCue))
        {
            MusicCue c = am.CurrentMusicCue;
            if (names.Any(n => Key(n) == Key(c.name)) && Quiet(Mix(am)))
            {
                UnityEngine.Audio.AudioMixerSnapshot restored = Audible(am, c);
                if (restored)
                {
                    Note("Restoring mix " + restored.name);
                    am.ApplyMusicSnapshot(restored, 0.0f, 0.7f);
                }
            }
            yield return new UnityEngine.WaitForSecondsRealtime(3.0f);
            Report(am);
            yield break;
        }
        // An already-loaded cue is preferred. Otherwise this waits for the catalog and loads the
        // first candidate, in names order, that the catalog holds.
        MusicCue loaded = Loaded(names);
        if (!loaded)
        {
            while (indexing) yield return null;
            string found = names.Select(Key).FirstOrDefault(locations.ContainsKey);
            if (found == null) { Note("No match for " + area); yield break; }
            object handle = Request(found);
            while (!(bool)Prop(handle, "IsDone")) yield return null;
            loaded = Prop(handle, "Result") as MusicCue;
        }
        if (!loaded) { Note("Asset load failed"); yield break; }
        // Re-checks after the waits: music must still be empty, Act 3 still active and this scene
        // still the active one.
        if (!(Empty(am.CurrentMusicCue) && PlayerData.instance.blackThreadWorld) ||
            UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle != scene.handle) yield break;
        // Runs through the patched resolver, so the chosen alternative follows the rewritten
        // conditions. Comparing it with CurrentMusicCue afterwards shows whether the game accepted
        // the cue.
        MusicCue cue = loaded.ResolveAlternatives();
        if (Empty(cue)) yield break;
        UnityEngine.Audio.AudioMixerSnapshot snap = Audible(am, cue);
        Note("Starting " + cue.name + " mix=" + Name(snap));
        // Saved so that a later area change can undo the snapshot switch.
        beforeMix = Mix(am);
        ourMix = snap;
        am.ApplyMusicCue(loaded, 0.0f, 0.7f, true);
        if (am.CurrentMusicCue != cue)
        {
            Note("Game declined cue");
            yield break;
        }
        ours = cue;
        ourArea = area;
        // Applied after the cue so the snapshot the cue change sets is replaced by the audible
        // one; a null snap keeps the game's choice.
        if (snap) am.ApplyMusicSnapshot(snap, 0.0f, 0.7f);
        yield return new UnityEngine.WaitForSecondsRealtime(2.0f);
        Report(am);
    }
}
