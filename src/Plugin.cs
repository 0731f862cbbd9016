/*
 * Makes selected tamed creatures passive on a hotkey by setting their MonsterAI alert and chase
 * ranges to zero and clearing their current target, and restores the saved ranges when calm mode
 * ends or a creature leaves scope. Update runs a timed scan that re-parses the comma-separated
 * scope lists, then either re-applies calm mode through Apply or, while calm mode is off, holds
 * alert ranges at the configured chase range through MaintainChase. OnGUI draws a per-prefab count
 * panel built by RebuildHud. Static helpers (StopDistanceFor, ShouldBlockEnemy) share the same
 * scope lists and are meant for the Harmony patch classes applied in ApplyPatches. Config texts
 * and messages come from a language file read before any config entry is bound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EllaVan.PassiveWolves
{
    [BepInPlugin(Guid, "Passive Wolves", "2.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "EllaVan.PassiveWolves";

        /// <summary>
        /// Case-insensitive membership decides which prefabs count under "Affect Vanilla Tames" and
        /// which get a translated HUD name instead of the raw prefab name.
        /// </summary>
        private static readonly HashSet<string> VanillaTames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Boar", "Boar_piggy", "Wolf", "Wolf_cub", "Lox", "Lox_calf",
            "Chicken", "Hen", "Asksvin", "Asksvin_calf"
        };

        // ---------------- static patch state ----------------
        private static Plugin _instance;
        /// <summary>
        /// Parsed from "Ignore Targets" by SyncLists and read by ShouldBlockEnemy.
        /// </summary>
        private static readonly List<string> IgnoreList = new List<string>();

        /// <summary>
        /// Each MonsterAI whose alert range MaintainChase has overwritten, mapped to the alert
        /// range it had before the first overwrite, so RestoreChase can put it back.
        /// </summary>
        private static readonly Dictionary<MonsterAI, float> ChaseTracked = new Dictionary<MonsterAI, float>();
        /// <summary>
        /// Reused buffer of keys to remove after enumerating ChaseTracked, because a Dictionary
        /// cannot be changed inside its own foreach.
        /// </summary>
        private static readonly List<MonsterAI> ChaseDrop = new List<MonsterAI>();

        /// <summary>
        /// Prefab names keyed by Character for the patch-called helpers; PrefabNameCached empties
        /// it completely once it passes 1000 entries.
        /// </summary>
        private static readonly Dictionary<Character, string> NameCache = new Dictionary<Character, string>();
        /// <summary>
        /// Stays null when the Harmony instance could not be created, in which case no patch is
        /// applied.
        /// </summary>
        private static Harmony _harmony;
        private ConfigEntry<KeyboardShortcut> _hotkey;
        private ConfigEntry<bool> _startPassive;
        private ConfigEntry<float> _maxDistance;
        private ConfigEntry<float> _scanInterval;
        private ConfigEntry<bool> _vanilla;
        private ConfigEntry<string> _custom;
        private ConfigEntry<string> _only;
        private ConfigEntry<string> _never;
        private ConfigEntry<bool> _logPerf;
        private ConfigEntry<bool> _hudShow;
        private ConfigEntry<float> _hudX;
        private ConfigEntry<float> _hudY;
        private ConfigEntry<int> _hudFont;
        private ConfigEntry<bool> _hudPrefabNames;
        /// <summary>
        /// These entries are static so the static patch helpers can read them; each helper treats a
        /// null entry as the game's own behaviour.
        /// </summary>
        private static ConfigEntry<float> _followDistance;
        private static ConfigEntry<float> _chaseRange;
        private static ConfigEntry<string> _ignoreTargets;
        private static ConfigEntry<bool> _assistOnly;
        private static ConfigEntry<bool> _ignoreTamingTargets;

        /// <summary>
        /// One calm creature: its prefab name, its HUD name, and the alert and chase ranges it had
        /// when Apply first saw it; Cleared records that the ranges were zeroed and the target
        /// cleared at least once.
        /// </summary>
        private sealed class Entry
        {
            public string Prefab;
            public string Display;
            public float Alert;
            public float Chase;
            public bool Cleared;
        }

        /// <summary>
        /// Creatures Apply currently holds calm; an entry leaves only together with writing its
        /// saved ranges back, either in Apply or in Restore.
        /// </summary>
        private static readonly Dictionary<MonsterAI, Entry> Tracked = new Dictionary<MonsterAI, Entry>();
        /// <summary>
        /// Reused buffer of Tracked keys to remove after the enumeration in Apply.
        /// </summary>
        private static readonly List<MonsterAI> Drop = new List<MonsterAI>();
        /// <summary>
        /// ScanCounts is rebuilt on every Apply; LastCounts is the snapshot the HUD text was last
        /// built from, so CountsChanged can skip rebuilding the text when nothing moved.
        /// </summary>
        private static readonly Dictionary<string, int> ScanCounts = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> LastCounts = new Dictionary<string, int>();
        /// <summary>
        /// Filled by Apply and not cleared by Restore, so HUD names stay known across calm-mode
        /// toggles.
        /// </summary>
        private static readonly Dictionary<string, string> DisplayCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Private MonsterAI fields reached by reflection; either can be null if the field is not
        /// found, and every user checks for that.
        /// </summary>
        private static readonly FieldInfo TargetCreature = typeof(MonsterAI).GetField("m_targetCreature", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo TargetStatic = typeof(MonsterAI).GetField("m_targetStatic", BindingFlags.Instance | BindingFlags.NonPublic);

        private static readonly List<string> CustomList = new List<string>();
        private static readonly List<string> OnlyList = new List<string>();
        private static readonly List<string> NeverList = new List<string>();

        /// <summary>
        /// The raw list strings last parsed; they start null, so the first SyncLists call parses
        /// every list even when the config value is empty.
        /// </summary>
        private static string _ignoreRaw;
        private static string _customRaw;
        private static string _onlyRaw;
        private static string _neverRaw;
        /// <summary>
        /// Calm mode on or off; static so it survives independently of the instance fields.
        /// </summary>
        private static bool _passive;
        private float _scanTimer;
        /// <summary>
        /// Performance window for RecordPerf, reset every 60 scans.
        /// </summary>
        private double _perfTotalMs;
        private double _perfMaxMs;
        private int _perfScans;
        private int _perfLastCount;
        /// <summary>
        /// Number of creatures shown in the HUD; OnGUI draws nothing while it is 0.
        /// </summary>
        private int _hudTotal;
        private GUIStyle _boxStyle;
        private GUIStyle _textStyle;
        private string _hudText = "";
        /// <summary>
        /// -1 matches no valid font size (8 to 40), so the first OnGUI call always builds the
        /// styles.
        /// </summary>
        private int _styleFontSize = -1;
        /// <summary>
        /// Key-to-text table read from the language file and looked up by T.
        /// </summary>
        private static Dictionary<string, string> _lang = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static string _languageName = "English";
        /// <summary>
        /// Resolved lazily by Localize from the game's own localization type.
        /// </summary>
        private static MethodInfo _localizeMethod;
        private static object _localizeInstance;

        /// <summary>
        /// LoadLanguage must run before the binds because every config description is passed
        /// through T. When Start Passive is on, nothing is applied here; the first timed scan in
        /// Update calls Apply without an announcement.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            LoadLanguage();
            _hotkey = Config.Bind("General", "Toggle Hotkey", new KeyboardShortcut(KeyCode.F9),
                new ConfigDescription(T("ToggleHotkey", "Key that switches the affected tamed creatures between fighting and passive.")));
            _startPassive = Config.Bind("General", "Start Passive", false,
                new ConfigDescription(T("StartPassive", "Default is off, so every tame fights normally until you press the hotkey.")));
            // Update clamps the interval to at least 0.25 s again, so an edited config file cannot
            // make the scan run every frame.
            _scanInterval = Config.Bind("General", "Scan Interval", 1f,
                new ConfigDescription(T("ScanInterval", "Seconds between checks for newly tamed or newly loaded creatures."), new AcceptableValueRange<float>(0.25f, 5f)));
            // 0 turns the radius check in Qualifies off; any positive value keeps only creatures
            // within that many metres of the local player.
            _maxDistance = Config.Bind("General", "Max Distance", 0f,
                new ConfigDescription(T("MaxDistance", "Calm radius (m): 0 = no limit, every tamed animal stays peaceful. A number = only animals inside the circle stay peaceful."), new AcceptableValueRange<float>(0f, 500f)));
            _vanilla = Config.Bind("Scope", "Affect Vanilla Tames", true,
                new ConfigDescription(T("AffectVanilla", "Affect the game's own tameable animals: boar, wolf, lox, chicken and asksvin.")));
            _custom = Config.Bind("Scope", "Custom Mod Prefabs", "",
                new ConfigDescription(T("CustomPrefabs", "For animals added by other mods: prefab names, comma separated.")));
            _only = Config.Bind("Scope", "Only These Prefabs", "",
                new ConfigDescription(T("OnlyPrefabs", "Optional strict whitelist. When set, ONLY these are affected.")));
            _never = Config.Bind("Scope", "Never These Prefabs", "",
                new ConfigDescription(T("NeverPrefabs", "Comma separated prefab names that are never affected.")));
            _logPerf = Config.Bind("Diagnostics", "Log Performance", false,
                new ConfigDescription(T("LogPerformance", "Every 60 scans, write average and worst scan time to the log.")));
            _hudShow = Config.Bind("UI", "Show HUD", true,
                new ConfigDescription(T("HudShow", "Show the calm panel at the left edge while calm mode is on.")));
            _hudX = Config.Bind("UI", "HUD X (%)", 1f,
                new ConfigDescription(T("HudX", "Panel distance from the left edge, in percent of screen width."), new AcceptableValueRange<float>(0f, 100f)));
            _hudY = Config.Bind("UI", "HUD Y (%)", 45f,
                new ConfigDescription(T("HudY", "Panel distance from the top edge, in percent of screen height."), new AcceptableValueRange<float>(0f, 100f)));
            _hudFont = Config.Bind("UI", "Font Size", 16,
                new ConfigDescription(T("HudFont", "Panel text size in pixels."), new AcceptableValueRange<int>(8, 40)));
            _hudPrefabNames = Config.Bind("UI", "Show Prefab Names", false,
                new ConfigDescription(T("HudPrefabNames", "Show raw prefab names instead of translated creature names.")));
            // StopDistanceFor treats values up to 3.05 as the game's own 3 m.
            _followDistance = Config.Bind("Behaviour", "Follow Distance", 3f,
                new ConfigDescription(T("FollowDistance", "How close (m) a following tame may get before it stops. 3 = the game's own behaviour; larger numbers keep the pack further away. Always on, no hotkey."), new AcceptableValueRange<float>(3f, 30f)));
            _chaseRange = Config.Bind("Behaviour", "Chase Range", 0f,
                new ConfigDescription(T("ChaseRange", "Give up a fight when the target is further than this (m) away from you. 0 = the game's own behaviour. Does not apply while calm mode is on (that already holds everything)."), new AcceptableValueRange<float>(0f, 100f)));
            _ignoreTargets = Config.Bind("Behaviour", "Ignore Targets", "",
                new ConfigDescription(T("IgnoreTargets", "Prefab names these tames never treat as enemies, comma separated, e.g. Deer,Boar,Rabbit. Empty = the game's own behaviour.")));
            _ignoreTamingTargets = Config.Bind("Behaviour", "Ignore Taming Targets", true,
                new ConfigDescription(T("IgnoreTamingTargets", "Never attack a wild creature that can still be tamed (its taming has not finished), so the pack stops killing the boar or wolf you are taming.")));
            _assistOnly = Config.Bind("Behaviour", "Assist Only", false,
                new ConfigDescription(T("AssistOnly", "Only fight back against something that is already attacking you or one of your tames. Off = the pack picks its own fights.")));
            // Taken after the binds so the saved config value, not only the default, decides the
            // starting mode.
            _passive = _startPassive.Value;
            ApplyPatches();
            Logger.LogInfo("Passive Wolves 2.2.0 loaded. Language: " + _languageName + ", hotkey " + _hotkey.Value);
        }

        /// <summary>
        /// Each patch class is applied in its own try, so a failure in one leaves the other active;
        /// if Harmony itself cannot be created, both are skipped and the rest of the mod keeps
        /// working.
        /// </summary>
        private void ApplyPatches()
        {
            try
            {
                _harmony = new Harmony(Guid);
            }
            catch (Exception ex)
            {
                Logger.LogError("Harmony unavailable, behaviour patches disabled: " + ex);
                return;
            }
            try
            {
                _harmony.PatchAll(typeof(PatchFollowDistance));
                Logger.LogInfo("Patch applied: follow distance.");
            }
            catch (Exception ex)
            {
                Logger.LogError("Follow distance patch failed, using the game's 3 m: " + ex);
            }
            try
            {
                _harmony.PatchAll(typeof(PatchIsEnemy));
                Logger.LogInfo("Patch applied: target filters.");
            }
            catch (Exception ex)
            {
                Logger.LogError("Target filter patch failed, targeting stays vanilla: " + ex);
            }
        }

        /// <summary>
        /// The hotkey toggles calm mode with an on-screen announcement. Every interval seconds the
        /// lists are re-parsed and exactly one of Apply or MaintainChase runs, so the chase-range
        /// override never runs while calm mode is on. The timer is reset to 0 rather than reduced
        /// by the interval, so leftover time is dropped; with a 1 s interval at 60 fps a scan runs
        /// about every 60 frames.
        /// </summary>
        private void Update()
        {
            try
            {
                if (_hotkey.Value.IsDown())
                {
                    SetPassive(!_passive, true);
                }
                _scanTimer += Time.deltaTime;
                float interval = Mathf.Max(0.25f, _scanInterval.Value);
                if (_scanTimer >= interval)
                {
                    _scanTimer = 0f;
                    SyncLists();
                    if (_passive) Apply(false);
                    else MaintainChase();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Passive Wolves update failed: " + ex);
            }
        }

        /// <summary>
        /// Draws only while calm mode is on and at least one creature is held; styles are rebuilt
        /// only when the configured font size changes.
        /// </summary>
        private void OnGUI()
        {
            if (!_passive || _hudTotal <= 0) return;
            if (_hudShow == null || !_hudShow.Value) return;
            try
            {
                int size = _hudFont.Value;
                if (_boxStyle == null || _styleFontSize != size)
                {
                    _boxStyle = new GUIStyle(GUI.skin.box);
                    _textStyle = new GUIStyle(GUI.skin.label);
                    _textStyle.fontSize = size;
                    _textStyle.alignment = TextAnchor.UpperLeft;
                    _textStyle.wordWrap = false;
                    _styleFontSize = size;
                }
                // Percent of screen, clamped to 0..1; for example HUD Y 45 on a 1080 px high
                // screen gives y = 486.
                float x = Screen.width * Mathf.Clamp01(_hudX.Value / 100f);
                float y = Screen.height * Mathf.Clamp01(_hudY.Value / 100f);
                Vector2 textSize = _textStyle.CalcSize(new GUIContent(_hudText));
                // The box pads the measured text by 8 px left and right and 6 px top and bottom,
                // matching the label offset on the next lines.
                Rect box = new Rect(x, y, textSize.x + 16f, textSize.y + 12f);
                GUI.Box(box, GUIContent.none, _boxStyle);
                GUI.Label(new Rect(box.x + 8f, box.y + 6f, textSize.x, textSize.y), _hudText, _textStyle);
            }
            catch { }
        }

        /// <summary>
        /// Turning on first gives back any chase-range override, so Apply saves the creature's own
        /// alert range in Entry.Alert instead of the override value. Turning off restores every
        /// calm creature; the next scan then lets MaintainChase apply the chase range again if one
        /// is set.
        /// </summary>
        private void SetPassive(bool on, bool announce)
        {
            _passive = on;
            if (on)
            {
                RestoreChase();
                Apply(announce);
            }
            else
            {
                Restore();
                if (announce) Announce(T("MsgOff", "Tames: fighting again"));
            }
        }

        /// <summary>
        /// Walks every character, zeroes the ranges of each qualifying tamed MonsterAI and counts
        /// it per prefab, then restores and forgets every tracked creature that no longer
        /// qualifies: dead, untamed, out of scope, outside the radius or destroyed. The whole pass
        /// is timed for RecordPerf.
        /// </summary>
        private void Apply(bool announce)
        {
            long started = Stopwatch.GetTimestamp();
            Player player = Player.m_localPlayer;
            float maxDist = _maxDistance.Value;
            bool vanilla = _vanilla.Value;
            // Re-parsed here too because a hotkey press calls Apply between timed scans.
            SyncLists();
            ScanCounts.Clear();
            int held = 0;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (!Qualifies(c, player, maxDist, vanilla)) continue;
                MonsterAI ai = c.GetComponent<MonsterAI>();
                if (ai == null) continue;
                Entry entry;
                if (!Tracked.TryGetValue(ai, out entry))
                {
                    string prefab = PrefabName(c);
                    // Original ranges are read before the zeroing below, so they hold the
                    // creature's values at first sight; vanilla prefabs get a translated name,
                    // other prefabs show their prefab name.
                    entry = new Entry { Prefab = prefab, Display = VanillaTames.Contains(prefab) ? DisplayName(c) : prefab, Alert = ai.m_alertRange, Chase = ai.m_maxChaseDistance };
                    Tracked[ai] = entry;
                    DisplayCache[entry.Prefab] = entry.Display;
                }
                // Rewrites only on first sight or when either range has become non-zero again
                // since the last scan; clearing the target makes a creature already in a fight
                // drop it.
                if (!entry.Cleared || ai.m_alertRange != 0f || ai.m_maxChaseDistance != 0f)
                {
                    ai.m_alertRange = 0f;
                    ai.m_maxChaseDistance = 0f;
                    ClearTarget(ai);
                    entry.Cleared = true;
                }
                int have;
                // TryGetValue leaves have at 0 for a prefab not yet counted in this scan.
                ScanCounts.TryGetValue(entry.Prefab, out have);
                ScanCounts[entry.Prefab] = have + 1;
                held++;
            }
            Drop.Clear();
            foreach (KeyValuePair<MonsterAI, Entry> pair in Tracked)
            {
                MonsterAI ai = pair.Key;
                bool keep = false;
                // A destroyed Unity object compares equal to null, so its ranges cannot be written
                // back, but its key is still dropped.
                if (ai != null)
                {
                    Character c = ai.GetComponent<Character>();
                    keep = c != null && Qualifies(c, player, maxDist, vanilla);
                }
                if (!keep)
                {
                    if (ai != null)
                    {
                        ai.m_alertRange = pair.Value.Alert;
                        ai.m_maxChaseDistance = pair.Value.Chase;
                    }
                    Drop.Add(ai);
                }
            }
            // Removal happens after the foreach because the dictionary cannot change while it is
            // enumerated.
            for (int i = 0; i < Drop.Count; i++) Tracked.Remove(Drop[i]);
            // The HUD text is rebuilt when the total or any per-prefab count differs from the last
            // build.
            if (_hudTotal != held || CountsChanged()) RebuildHud();
            if (announce) Announce(string.Format(T("MsgOn", "Tames: passive now ({0})"), held));
            // Stopwatch ticks to milliseconds: ticks × 1000 / ticks-per-second.
            RecordPerf((Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency, held);
        }

        /// <summary>
        /// Same key count plus every key with an equal value in LastCounts means both tables hold
        /// the same counts, so no reverse check is needed.
        /// </summary>
        private bool CountsChanged()
        {
            if (ScanCounts.Count != LastCounts.Count) return true;
            foreach (KeyValuePair<string, int> pair in ScanCounts)
            {
                int previous;
                if (!LastCounts.TryGetValue(pair.Key, out previous) || previous != pair.Value) return true;
            }
            return false;
        }

        /// <summary>
        /// Snapshots ScanCounts into LastCounts, then lists prefabs by count descending and, on a
        /// tie, by name ignoring case: Wolf 3, Boar 3, Lox 1 gives Boar x3, Wolf x3, Lox x1 under
        /// the title "Calm 7".
        /// </summary>
        private void RebuildHud()
        {
            LastCounts.Clear();
            List<KeyValuePair<string, int>> pairs = new List<KeyValuePair<string, int>>(ScanCounts.Count);
            foreach (KeyValuePair<string, int> pair in ScanCounts)
            {
                LastCounts[pair.Key] = pair.Value;
                pairs.Add(pair);
            }
            pairs.Sort(delegate(KeyValuePair<string, int> a, KeyValuePair<string, int> b)
            {
                int byCount = b.Value.CompareTo(a.Value);
                return byCount != 0 ? byCount : string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase);
            });
            _hudTotal = 0;
            StringBuilder rows = new StringBuilder();
            for (int i = 0; i < pairs.Count; i++)
            {
                string prefab = pairs[i].Key;
                int count = pairs[i].Value;
                _hudTotal += count;
                rows.Append(HudName(prefab)).Append(" x").Append(count).Append('\n');
            }
            string title = string.Format(T("HudTitle", "Calm {0}"), _hudTotal);
            // Drops the trailing newline after the last row.
            if (rows.Length > 0) rows.Length -= 1;
            _hudText = title + "\n" + rows;
        }

        /// <summary>
        /// With Show Prefab Names on, the raw prefab is used; otherwise the name Apply cached,
        /// which for non-vanilla prefabs is the prefab name anyway.
        /// </summary>
        private string HudName(string prefab)
        {
            if (_hudPrefabNames.Value) return prefab;
            string display;
            if (DisplayCache.TryGetValue(prefab, out display)) return display;
            return prefab;
        }

        // The creature's own name as the game shows it, translated through
        // Localization; falls back to the prefab name.
        private static string DisplayName(Character c)
        {
            try
            {
                string localized = Localize(c.m_name);
                // A result equal to the token is treated as no translation, so the prefab name is
                // used instead.
                if (!string.IsNullOrEmpty(localized) && localized != c.m_name) return localized;
            }
            catch { }
            return PrefabName(c);
        }

        /// <summary>
        /// On first use finds a type named Localization, takes the first static property of that
        /// same type as the instance and its public Localize(string) method. When either is missing
        /// the token comes back unchanged; if the type is not found at all, both stay null and the
        /// search runs again on the next call.
        /// </summary>
        private static string Localize(string token)
        {
            if (_localizeMethod == null && _localizeInstance == null)
            {
                Type type = FindLocalizationType();
                if (type != null)
                {
                    PropertyInfo[] props = type.GetProperties(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    for (int i = 0; i < props.Length; i++)
                    {
                        if (props[i].PropertyType != type) continue;
                        try { _localizeInstance = props[i].GetValue(null, null); } catch { }
                        if (_localizeInstance != null) break;
                    }
                    _localizeMethod = type.GetMethod("Localize", new Type[] { typeof(string) });
                }
            }
            if (_localizeMethod == null || _localizeInstance == null) return token;
            try
            {
                string result = (string)_localizeMethod.Invoke(_localizeInstance, new object[] { token });
                return string.IsNullOrEmpty(result) ? token : result;
            }
            catch { return token; }
        }

        /// <summary>
        /// Returns the first type with that simple name in assembly load order; assemblies whose
        /// types cannot be listed are skipped.
        /// </summary>
        private static Type FindLocalizationType()
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int a = 0; a < assemblies.Length; a++)
            {
                Type[] types;
                try { types = assemblies[a].GetTypes(); } catch { continue; }
                for (int t = 0; t < types.Length; t++)
                {
                    if (types[t].Name == "Localization") return types[t];
                }
            }
            return null;
        }

        /// <summary>
        /// Writes the saved ranges back to every tracked creature that still exists and clears all
        /// tracking and the HUD; cleared targets are not put back.
        /// </summary>
        private void Restore()
        {
            foreach (KeyValuePair<MonsterAI, Entry> pair in Tracked)
            {
                MonsterAI ai = pair.Key;
                if (ai == null) continue;
                ai.m_alertRange = pair.Value.Alert;
                ai.m_maxChaseDistance = pair.Value.Chase;
            }
            Tracked.Clear();
            ScanCounts.Clear();
            LastCounts.Clear();
            _hudTotal = 0;
            _hudText = "";
        }

        /// <summary>
        /// Scope rules in order: the creature must be tamed and alive; the Never list beats
        /// everything; a non-empty Only list replaces the vanilla and custom rules; otherwise the
        /// prefab must be a vanilla tame with that option on, or on the custom list.
        /// </summary>
        private bool Qualifies(Character c, Player player, float maxDist, bool vanilla)
        {
            if (c == null || !c.IsTamed() || c.IsDead()) return false;
            string prefab = PrefabName(c);
            if (Contains(NeverList, prefab)) return false;
            if (OnlyList.Count > 0)
            {
                if (!Contains(OnlyList, prefab)) return false;
            }
            else if (!((vanilla && VanillaTames.Contains(prefab)) || Contains(CustomList, prefab)))
            {
                return false;
            }
            // Squared distances avoid a square root: with 20 m, a creature 15 m across and 10 m
            // ahead gives 225 + 100 = 325 ≤ 400 and stays held. With a radius set and no local
            // player nothing qualifies, so Apply releases every creature.
            if (maxDist > 0f)
            {
                if (player == null) return false;
                if ((c.transform.position - player.transform.position).sqrMagnitude > maxDist * maxDist) return false;
            }
            return true;
        }

        /// <summary>
        /// 3 m until the config entry is bound.
        /// </summary>
        internal static float FollowDistanceValue { get { return _followDistance == null ? 3f : _followDistance.Value; } }

        // Only the animals your own scope selects take the larger follow
        // distance.
        internal static bool InScopePrefab(Character c)
        {
            if (c == null) return false;
            string prefab = PrefabNameCached(c);
            if (Contains(NeverList, prefab)) return false;
            if (OnlyList.Count > 0) return Contains(OnlyList, prefab);
            return (_instance != null
                    && _instance._vanilla != null 
                    && _instance._vanilla.Value && VanillaTames.Contains(prefab))
                || Contains(CustomList, prefab);
        }

        // Returns the game's own 3 m for anything that is not an in-scope tame,
        // otherwise the configured follow distance.
        internal static float StopDistanceFor(BaseAI ai)
        {
            float cfg = FollowDistanceValue;
            // Any configured value up to 3.05 counts as the game's own distance; for example 10 m
            // gives 10 for a tamed in-scope wolf and 3 for a wild one.
            if (ai == null || cfg <= 3.05f) return 3f;
            Character c = ai.GetComponent<Character>();
            if (c == null || !c.IsTamed() || !InScopePrefab(c)) return 3f;
            return cfg;
        }

        /// <summary>
        /// Lets ShouldBlockEnemy return at once when none of the three target filters is switched
        /// on.
        /// </summary>
        private static bool IgnoreFeatureActive()
        {
            if (IgnoreList.Count > 0) return true;
            if (_ignoreTamingTargets != null && _ignoreTamingTargets.Value) return true;
            if (_assistOnly != null && _assistOnly.Value) return true;
            return false;
        }

        // True when an in-scope tame should not treat the target as an enemy:
        // a configured ignore target, (if requested) a wild tameable creature
        // that is not attacking you or a tame, or (assist mode) anything that
        // is not attacking you or a tame.
        internal static bool ShouldBlockEnemy(Character a, Character b)
        {
            if (a == null || b == null) return false;
            if (!IgnoreFeatureActive()) return false;
            if (!a.IsTamed()) return false;
            // A player target is never filtered out by these rules.
            if (b.IsPlayer()) return false;
            if (!InScopePrefab(a)) return false;
            if (IgnoreList.Count > 0 && Contains(IgnoreList, PrefabNameCached(b))) return true;
            // A creature with a Tameable component that is not yet tamed is spared only while it
            // is not attacking a player or a tame.
            if (_ignoreTamingTargets != null && _ignoreTamingTargets.Value && !b.IsTamed()
                && b.GetComponent<Tameable>() != null && !IsThreatening(b)) return true;
            if (_assistOnly != null && _assistOnly.Value && !IsThreatening(b)) return true;
            return false;
        }

        /// <summary>
        /// Threatening means the creature's current target, read from its private target field, is
        /// a player or a tamed creature; a creature without MonsterAI, or a missing field, counts
        /// as not threatening.
        /// </summary>
        private static bool IsThreatening(Character b)
        {
            MonsterAI ai = b.GetComponent<MonsterAI>();
            if (ai == null || TargetCreature == null) return false;
            Character target = TargetCreature.GetValue(ai) as Character;
            if (target == null) return false;
            return target.IsPlayer() || target.IsTamed();
        }

        /// <summary>
        /// Returns an empty string for null; the cache is emptied in full before inserting once it
        /// holds over 1000 entries, which bounds its size.
        /// </summary>
        private static string PrefabNameCached(Character c)
        {
            if (c == null) return "";
            string cached;
            if (NameCache.TryGetValue(c, out cached)) return cached;
            cached = PrefabName(c);
            if (NameCache.Count > 1000) NameCache.Clear();
            NameCache[c] = cached;
            return cached;
        }

        // While calm mode is off, holds the alert range of in-scope tames at
        // the configured chase range; 0 restores the game's own ranges.
        private void MaintainChase()
        {
            float range = _chaseRange == null ? 0f : _chaseRange.Value;
            if (range <= 0f)
            {
                RestoreChase();
                return;
            }
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || !c.IsTamed() || c.IsDead() || !InScopePrefab(c)) continue;
                MonsterAI ai = c.GetComponent<MonsterAI>();
                if (ai == null) continue;
                // The alert range is saved only on first sighting, so the value restored later is
                // the one from before any override.
                if (!ChaseTracked.ContainsKey(ai)) ChaseTracked[ai] = ai.m_alertRange;
                if (ai.m_alertRange != range) ai.m_alertRange = range;
            }
            ChaseDrop.Clear();
            foreach (KeyValuePair<MonsterAI, float> pair in ChaseTracked)
            {
                MonsterAI ai = pair.Key;
                bool keep = false;
                if (ai != null)
                {
                    Character c = ai.GetComponent<Character>();
                    // Keeping depends only on tamed, alive and scope; distance plays no part here.
                    keep = c != null && c.IsTamed() && !c.IsDead() && InScopePrefab(c);
                }
                if (!keep)
                {
                    if (ai != null) ai.m_alertRange = pair.Value;
                    ChaseDrop.Add(ai);
                }
            }
            for (int i = 0; i < ChaseDrop.Count; i++) ChaseTracked.Remove(ChaseDrop[i]);
        }

        /// <summary>
        /// Gives every overridden creature that still exists its saved alert range and forgets all
        /// of them.
        /// </summary>
        private static void RestoreChase()
        {
            if (ChaseTracked.Count == 0) return;
            foreach (KeyValuePair<MonsterAI, float> pair in ChaseTracked)
            {
                MonsterAI ai = pair.Key;
                if (ai != null) ai.m_alertRange = pair.Value;
            }
            ChaseTracked.Clear();
        }

        /// <summary>
        /// Each list is re-parsed only when its raw string changed; the comparison is ordinal, so a
        /// change of case alone also re-parses.
        /// </summary>
        private void SyncLists()
        {
            if (!string.Equals(_customRaw, _custom.Value, StringComparison.Ordinal)) { _customRaw = _custom.Value; Rebuild(CustomList, _customRaw); }
            if (!string.Equals(_onlyRaw, _only.Value, StringComparison.Ordinal)) { _onlyRaw = _only.Value; Rebuild(OnlyList, _onlyRaw); }
            if (!string.Equals(_neverRaw, _never.Value, StringComparison.Ordinal)) { _neverRaw = _never.Value; Rebuild(NeverList, _neverRaw); }
            if (_ignoreTargets != null && !string.Equals(_ignoreRaw, _ignoreTargets.Value, StringComparison.Ordinal)) { _ignoreRaw = _ignoreTargets.Value; Rebuild(IgnoreList, _ignoreRaw); }
        }

        /// <summary>
        /// Splits on commas, trims and drops empty parts: " Wolf, ,Boar " gives Wolf and Boar; a
        /// null or empty string leaves the list empty.
        /// </summary>
        private static void Rebuild(List<string> list, string raw)
        {
            list.Clear();
            if (string.IsNullOrEmpty(raw)) return;
            foreach (string part in raw.Split(','))
            {
                string name = part.Trim();
                if (name.Length > 0) list.Add(name);
            }
        }

        /// <summary>
        /// Linear case-insensitive search; the lists are small config lists.
        /// </summary>
        private static bool Contains(List<string> list, string name)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Unity appends "(Clone)", 7 characters, to instantiated objects: "Wolf(Clone)" and "Wolf
        /// (Clone)" both give "Wolf" after the trim.
        /// </summary>
        private static string PrefabName(Character c)
        {
            string name = c.gameObject.name;
            if (name.EndsWith("(Clone)", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 7);
            return name.Trim();
        }

        /// <summary>
        /// Empties both private target fields; any reflection error is ignored.
        /// </summary>
        private static void ClearTarget(MonsterAI ai)
        {
            try
            {
                if (TargetCreature != null) TargetCreature.SetValue(ai, null);
                if (TargetStatic != null) TargetStatic.SetValue(ai, null);
            }
            catch { }
        }

        /// <summary>
        /// Every 60 scans, the average and worst time are logged when enabled, and the window
        /// resets whether or not it was logged; at a 1 s interval in calm mode this is about once a
        /// minute.
        /// </summary>
        private void RecordPerf(double ms, int count)
        {
            _perfScans++;
            _perfTotalMs += ms;
            _perfLastCount = count;
            if (ms > _perfMaxMs) _perfMaxMs = ms;
            if (_perfScans >= 60)
            {
                if (_logPerf != null && _logPerf.Value)
                    Logger.LogInfo(string.Format("perf: {0} scans, avg {1:F3} ms, max {2:F3} ms, {3} tame(s) held, {4} tracked",
                        _perfScans, _perfTotalMs / _perfScans, _perfMaxMs, _perfLastCount, Tracked.Count));
                _perfScans = 0;
                _perfTotalMs = 0;
                _perfMaxMs = 0;
            }
        }

        /// <summary>
        /// The game's language from PlayerPrefs picks PassiveWolves.&lt;language&gt;.yml beside the
        /// plugin DLL, else the English file, else no file and every T call returns its fallback.
        /// Each line splits at its first colon, so colons inside a value survive; blank lines and
        /// lines starting with # are skipped.
        /// </summary>
        private void LoadLanguage()
        {
            try
            {
                string game = PlayerPrefs.GetString("language", "English");
                _languageName = string.IsNullOrEmpty(game) ? "English" : game;
                string folder = Path.GetDirectoryName(Info.Location);
                string file = Path.Combine(folder, "PassiveWolves." + _languageName + ".yml");
                if (!File.Exists(file)) file = Path.Combine(folder, "PassiveWolves.English.yml");
                if (!File.Exists(file)) return;
                string[] lines = File.ReadAllLines(file, Encoding.UTF8);
                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    int colon = line.IndexOf(':');
                    if (colon <= 0) continue;
                    string key = line.Substring(0, colon).Trim();
                    string value = line.Substring(colon + 1).Trim();
                    // Surrounding double quotes are removed and \" and \n are unescaped: MsgOn:
                    // "Tames: passive now ({0})" stores Tames: passive now ({0}).
                    if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                        value = value.Substring(1, value.Length - 2).Replace("\\\"", "\"").Replace("\\n", "\n");
                    // A later line with the same key overwrites an earlier one.
                    _lang[key] = value;
                }
            }
            catch { }
        }

        /// <summary>
        /// An empty translation counts as missing, so the built-in English text is used.
        /// </summary>
        private static string T(string key, string fallback)
        {
            string value;
            if (_lang.TryGetValue(key, out value) && !string.IsNullOrEmpty(value)) return value;
            return fallback;
        }

        /// <summary>
        /// Shows a centre-screen message only when a local player exists; otherwise nothing is
        /// shown.
        /// </summary>
        private static void Announce(string text)
        {
            Player player = Player.m_localPlayer;
            if (player != null) player.Message(MessageHud.MessageType.Center, text);
        }
    }
}
