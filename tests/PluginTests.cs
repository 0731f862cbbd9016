/*
 * Drives the plug-in through the stub engine. Each test gets a fresh temporary directory as the
 * current directory, so the plug-in's config file lands there, and console output is captured to
 * check log and centre-message lines. Load writes the config text and then adds the plug-in, so
 * the new plug-in reads it. Spawn builds creatures from Character, an optional Tameable and
 * MonsterAI; the tests then run frames and check MonsterAI ranges, targets, positions and
 * GUI.Drawn. Dispose destroys every object made through Make and restores the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EllaVan.PassiveWolves;
using UnityEngine;
using Xunit;

// The plug-in keeps static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// The real console writer, put back in Dispose.
    /// </summary>
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _out = new StringWriter();
    /// <summary>
    /// Destroying these in Dispose marks their behaviours destroyed, so RunFrame in later tests
    /// drops them from the shared static list.
    /// </summary>
    private readonly List<GameObject> _objects = new List<GameObject>();
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "passivewolves-" + Guid.NewGuid().ToString("N"));
    private readonly string _cfg;
    private GameObject _plugin;

    public PluginTests()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "BepInEx", "config"));
        // The stub plug-in builds its config path from the current directory.
        Directory.SetCurrentDirectory(_dir);
        _cfg = Path.Combine(_dir, "BepInEx", "config", Plugin.Guid + ".cfg");
        Console.SetOut(_out);
        // The player stays at the origin, so a creature's distance to the player is the length of
        // its position.
        Player.m_localPlayer = Make("Player").AddComponent<Player>();
    }

    public void Dispose()
    {
        foreach (GameObject go in _objects) UnityEngine.Object.Destroy(go);
        Console.SetOut(_console);
        Directory.Delete(_dir, true);
    }

    private GameObject Make(string name)
    {
        GameObject go = new GameObject(name);
        _objects.Add(go);
        return go;
    }

    private void Load(string config = "")
    {
        // Destroys the previous plug-in, so only one runs; on the first call _plugin is null and
        // nothing happens.
        UnityEngine.Object.Destroy(_plugin);
        // Written before the component is added because the plug-in reads the file when it is
        // created; an empty text leaves every setting at its default.
        File.WriteAllText(_cfg, config);
        _plugin = Make("PassiveWolves");
        _plugin.AddComponent<Plugin>();
    }

    private MonsterAI Spawn(string prefab, bool tamed, float x, float alert = 20f, bool tameable = false)
    {
        GameObject go = Make(prefab + "(Clone)");
        go.transform.position = new Vector3(x, 0f, 0f);
        Character c = go.AddComponent<Character>();
        c.m_name = "$enemy_" + prefab.ToLowerInvariant();
        c.m_tamed = tamed;
        if (tameable) go.AddComponent<Tameable>();
        MonsterAI ai = go.AddComponent<MonsterAI>();
        ai.m_alertRange = alert;
        return ai;
    }

    private static void Frames(float seconds, float dt = 0.1f)
    {
        // The dt/2 margin absorbs float drift: Frames(1.5f) runs 15 frames and Frames(59 * 0.25f,
        // 0.25f) runs 59.
        for (float t = seconds; t > dt / 2; t -= dt) Engine.RunFrame(dt);
    }

    private static bool Calm(MonsterAI ai) { return ai.m_alertRange == 0f && ai.m_maxChaseDistance == 0f; }

    /// <summary>
    /// Held means the alert range Spawn gives by default and a chase distance of 30 are in place.
    /// </summary>
    private static bool Held(MonsterAI ai) { return ai.m_alertRange == 20f && ai.m_maxChaseDistance == 30f; }

    private static float Distance(MonsterAI ai) { return ai.transform.position.magnitude; }

    /// <summary>
    /// The panel is expected as two entries, the box first and then the label; anything else gives
    /// null.
    /// </summary>
    private static string Panel() { return GUI.Drawn.Count == 2 ? GUI.Drawn[1].Value : null; }

    [Fact]
    public void LoadsWithItsLogLinesAndWritesEveryConfigEntry()
    {
        Load();
        Assert.Contains("[Info] Patch applied: follow distance.", _out.ToString());
        Assert.Contains("[Info] Patch applied: target filters.", _out.ToString());
        Assert.Contains("[Info] Passive Wolves 2.2.0 loaded. Language: English, hotkey F9", _out.ToString());
        string[] lines = File.ReadAllLines(_cfg);
        // Counts "key = value" lines outside # lines, one per bound entry.
        Assert.Equal(19, lines.Count(l => !l.StartsWith("#") && l.Contains(" = ")));
        Assert.Contains("Toggle Hotkey = F9", lines);
        Assert.Contains("## Panel text size in pixels.", lines);
    }

    [Fact]
    public void HotkeyCalmsInScopeTamesAndSecondPressReleasesThem()
    {
        Load();
        MonsterAI wolf = Spawn("Wolf", true, 10f);
        MonsterAI boar = Spawn("Boar", true, 12f);
        MonsterAI troll = Spawn("Troll", true, 14f);
        Spawn("Greyling", false, 11f, 0f);
        Frames(0.1f);
        // The Greyling has alert range 0, so it only serves as a target for the tames.
        Assert.Equal("Greyling(Clone)", wolf.GetTargetCreature().name);

        Engine.RunFrame(0.1f, KeyCode.F9);
        Assert.True(Calm(wolf) && Calm(boar));
        Assert.Null(wolf.GetTargetCreature());
        // The troll is outside the default scope; the scope theory brings it in with Custom Mod
        // Prefabs.
        Assert.True(Held(troll));
        Assert.Contains("[Center] Tames: passive now (2)", _out.ToString());

        Engine.RunFrame(0.1f, KeyCode.F9);
        Assert.True(Held(wolf) && Held(boar));
        Assert.Contains("[Center] Tames: fighting again", _out.ToString());
    }

    [Fact]
    public void StartPassiveCalmsAtTheFirstScanWithoutMessage()
    {
        Load("[General]\nStart Passive = true\n");
        MonsterAI wolf = Spawn("Wolf", true, 10f);
        Frames(0.5f);
        // After five frames no scan has calmed the wolf yet; ten more frames later it is calm, and
        // no centre message appears because the hotkey was never pressed.
        Assert.True(Held(wolf));
        Frames(1f);
        Assert.True(Calm(wolf));
        Assert.DoesNotContain("[Center]", _out.ToString());
    }

    [Fact]
    public void ScanTakesInNewTamesAndReleasesDeadUntamedAndOutOfRadius()
    {
        // With a radius of 20, the wolf at 25 is never taken in and the one moved to 60 is
        // released.
        Load("[General]\nStart Passive = true\nMax Distance = 20\n");
        MonsterAI stays = Spawn("Wolf", true, 5f);
        MonsterAI dies = Spawn("Wolf", true, 6f);
        MonsterAI untamed = Spawn("Boar", true, 8f);
        MonsterAI leaves = Spawn("Wolf", true, 15f);
        MonsterAI far = Spawn("Wolf", true, 25f);
        Frames(1.5f);
        Assert.True(Calm(stays) && Calm(dies) && Calm(untamed) && Calm(leaves));
        Assert.True(Held(far));

        MonsterAI fresh = Spawn("Lox", true, 10f);
        dies.GetComponent<Character>().m_dead = true;
        untamed.GetComponent<Character>().m_tamed = false;
        leaves.transform.position = new Vector3(60f, 0f, 0f);
        Frames(1f);
        Assert.True(Calm(stays) && Calm(fresh));
        Assert.True(Held(dies) && Held(untamed) && Held(leaves));
    }

    [Theory]
    [InlineData("Custom Mod Prefabs = Troll\nOnly These Prefabs = Boar, Drake\nNever These Prefabs = boar", "Drake")]
    [InlineData("Affect Vanilla Tames = false\nCustom Mod Prefabs = Troll", "Troll")]
    [InlineData("Custom Mod Prefabs = Troll\nNever These Prefabs = Wolf", "Boar,Troll")]
    public void ScopeRulesPickTheCalmedPrefabs(string scope, string calmed)
    {
        Load("[General]\nStart Passive = true\n[Scope]\n" + scope + "\n");
        string[] prefabs = { "Wolf", "Boar", "Drake", "Troll" };
        MonsterAI[] ais = prefabs.Select((p, i) => Spawn(p, true, 5f + i)).ToArray();
        Frames(1.5f);
        Assert.Equal(calmed, string.Join(",", prefabs.Where((p, i) => Calm(ais[i]))));
    }

    [Theory]
    [InlineData("", "Calm 5\nBoar x2\nUlf x2\nLox x1")]
    [InlineData("Show Prefab Names = true", "Calm 5\nBoar x2\nWolf x2\nLox x1")]
    [InlineData("Show HUD = false", null)]
    public void CalmPanelListsTamesByCountThenName(string ui, string expected)
    {
        Localization.instance.AddWord("enemy_wolf", "Ulf");
        Load("[General]\nStart Passive = true\n[UI]\n" + ui + "\n");
        foreach (string prefab in new[] { "Wolf", "Lox", "Boar", "Wolf", "Boar" }) Spawn(prefab, true, 10f);
        Frames(1.5f);
        Assert.Equal(expected, Panel());
        if (expected == null) return;
        Rect box = GUI.Drawn[0].Key;
        // These numbers depend on the stub's fixed 1920 × 1080 screen and its CalcSize estimate.
        Assert.Equal(19.2f, box.x, 0.01f);
        Assert.Equal(new[] { 486f, 72f, 92f }, new[] { box.y, box.width, box.height });
    }

    [Fact]
    public void ChaseRangeHoldsAlertRangeWhileFightingAndHandsItBack()
    {
        Load("[Behaviour]\nChase Range = 8\n");
        MonsterAI wolf = Spawn("Wolf", true, 5f);
        MonsterAI troll = Spawn("Troll", true, 6f);
        Frames(1.5f);
        // Chase Range sets an in-scope tame's alert range while it is fighting; the out-of-scope
        // troll keeps 20.
        Assert.Equal(8f, wolf.m_alertRange);
        Assert.Equal(20f, troll.m_alertRange);

        Engine.RunFrame(0.1f, KeyCode.F9);
        Assert.True(Calm(wolf));
        Engine.RunFrame(0.1f, KeyCode.F9);
        // Right after release the held values are back; the next scans set 8 again, and a dead
        // wolf gets its 20 back.
        Assert.True(Held(wolf));
        Frames(1.5f);
        Assert.Equal(8f, wolf.m_alertRange);

        wolf.GetComponent<Character>().m_dead = true;
        Frames(1.5f);
        Assert.Equal(20f, wolf.m_alertRange);
    }

    [Fact]
    public void LogPerformanceWritesAPerfLineEverySixtyScans()
    {
        Load("[General]\nStart Passive = true\nScan Interval = 0.25\n[Diagnostics]\nLog Performance = true\n");
        Spawn("Wolf", true, 5f);
        // Each 0.25 s frame matches one 0.25 s scan interval, so 59 frames give no perf line and
        // the 60th gives one.
        Frames(59 * 0.25f, 0.25f);
        Assert.DoesNotContain("perf:", _out.ToString());
        Frames(0.25f, 0.25f);
        Assert.Contains("[Info] perf: 60 scans, avg ", _out.ToString());
        Assert.Contains(" 1 tame(s) held, 1 tracked", _out.ToString());
    }

    [Fact]
    public void LanguageFileFallsBackToEnglishFileThenToBuiltInTexts()
    {
        // The language file sits next to the plug-in assembly; with "Deutsch" set and only the
        // English file present, the plug-in falls back to it.
        string file = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "PassiveWolves.English.yml");
        PlayerPrefs.SetString("language", "Deutsch");
        try
        {
            // The # line is skipped, so MsgOff keeps its built-in text; the quoted MsgOn unescapes
            // \" and HudFont replaces a config description.
            File.WriteAllText(file, "# MsgOff: not a key\nMsgOn: \"Zahm: {0} \\\"ruhig\\\"\"\nHudTitle: Ruhe: {0}\nHudFont: Schrift\n");
            Load();
            Spawn("Wolf", true, 5f);
            Engine.RunFrame(0.1f, KeyCode.F9);
            Assert.Contains("Language: Deutsch", _out.ToString());
            Assert.Contains("[Center] Zahm: 1 \"ruhig\"", _out.ToString());
            Assert.StartsWith("Ruhe: 1\n", Panel());
            Engine.RunFrame(0.1f, KeyCode.F9);
            Assert.Contains("[Center] Tames: fighting again", _out.ToString());
            Assert.Contains("## Schrift", File.ReadAllLines(_cfg));
            Assert.Contains("## Show the calm panel at the left edge while calm mode is on.", File.ReadAllLines(_cfg));

            // Empty values fall back to the built-in texts.
            File.WriteAllText(file, "MsgOn: \"\"\nHudTitle:\nHudFont: \"\"\n");
            Load();
            Engine.RunFrame(0.1f, KeyCode.F9);
            Assert.Contains("[Center] Tames: passive now (1)", _out.ToString());
        }
        finally
        {
            File.Delete(file);
            // Runs even on failure because PlayerPrefs and the file are shared by later tests.
            PlayerPrefs.SetString("language", "English");
        }
    }

    [Fact]
    public void FollowDistanceKeepsInScopeTamesFurtherAway()
    {
        Load("[Behaviour]\nFollow Distance = 8\n");
        MonsterAI wolf = Spawn("Wolf", true, 20f);
        MonsterAI troll = Spawn("Troll", true, -20f);
        // Twelve seconds let both walk in: the in-scope wolf stops just inside 8 m, the
        // out-of-scope troll just inside the game's 3 m.
        Frames(12f);
        Assert.InRange(Distance(wolf), 7.7f, 8f);
        Assert.InRange(Distance(troll), 2.7f, 3f);
    }

    [Fact]
    public void IgnoreTargetsKeepsAListedPrefabFromBeingATarget()
    {
        Load("[Behaviour]\nIgnore Targets = Deer, Neck\n");
        Frames(1.5f);
        MonsterAI wolf = Spawn("Wolf", true, 5f);
        Spawn("Deer", false, 8f, 0f);
        Spawn("Greyling", false, 12f, 0f);
        Frames(0.3f);
        // The deer is closer, but as a listed prefab it is passed over for the Greyling.
        Assert.Equal("Greyling(Clone)", wolf.GetTargetCreature().name);
    }

    [Fact]
    public void IgnoreTamingTargetsSparesOnlyATameableThatAttacksNobody()
    {
        Load();
        Frames(1.5f);
        MonsterAI wolf = Spawn("Wolf", true, 5f);
        Spawn("Boar", false, 10f, 0f, true);
        // A tameable wolf with alert range 15 attacks the player, while the tameable boar with
        // range 0 attacks nobody and is spared.
        MonsterAI attacker = Spawn("Wolf", false, -10f, 15f, true);
        Frames(0.3f);
        Assert.True(attacker.GetTargetCreature().IsPlayer());
        Assert.Equal(attacker.GetComponent<Character>(), wolf.GetTargetCreature());
    }

    [Fact]
    public void AssistOnlyTargetsOnlyWhatAttacksThePlayerOrATame()
    {
        Load("[Behaviour]\nIgnore Taming Targets = false\nAssist Only = true\n");
        Frames(1.5f);
        MonsterAI wolf = Spawn("Wolf", true, 5f);
        Spawn("Deer", false, 8f, 0f);
        Spawn("Greyling", false, -12f, 15f);
        Frames(0.3f);
        // The deer attacks nobody, so only the Greyling, which attacks the player, is taken as
        // target, though it is further away.
        Assert.Equal("Greyling(Clone)", wolf.GetTargetCreature().name);
    }
}
