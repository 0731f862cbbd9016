// The host's part: loads the plug-in as the BepInEx loader does and runs the engine's frames and the
// game's world from commands typed on standard input, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using EllaVan.PassiveWolves;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Every spawned creature in spawn order; the 1-based number that tame and kill take is its
    /// index plus one, and entries are never removed, so a killed creature keeps its number.
    /// </summary>
    private static readonly List<Character> Creatures = new List<Character>();

    private static void Main(string[] args)
    {
        // The language is stored before the plug-in is added, because AddComponent runs the
        // plug-in's Awake at once.
        if (args.Length > 0) PlayerPrefs.SetString("language", args[0]);
        // The player has to exist before any spawn, since Spawn places creatures relative to the
        // player's position.
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        new GameObject("PassiveWolves").AddComponent<Plugin>();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // RemoveEmptyEntries lets repeated spaces pass, so "tame  2" still gives two words.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            // Only input errors are caught: a missing word (IndexOutOfRangeException), a bad
            // number or key name (FormatException) or an unknown creature or kind
            // (ArgumentException) prints a message and the loop goes on.
            try { Run(words); }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException)
            {
                Console.WriteLine("Cannot run '" + line.Trim() + "': " + ex.Message);
            }
        }
    }

    private static void Run(string[] words)
    {
        switch (words[0])
        {
            case "spawn": Spawn(words); break;
            case "tame": Creature(words[1]).m_tamed = true; break;
            case "kill": Creature(words[1]).m_dead = true; break;
            case "word": Localization.instance.AddWord(words[1], string.Join(" ", words, 2, words.Length - 2)); break;
            // The key counts as down for this one 0.1 s frame only; the name is matched ignoring
            // case, so "press f9" works.
            case "press": Engine.RunFrame(0.1f, (KeyCode)Enum.Parse(typeof(KeyCode), words[1], true)); break;
            case "wait":
                // Runs one 0.1 s frame per tenth of a second: "wait 1" runs ten frames. The 0.05
                // limit keeps float rounding in t from adding or dropping a frame.
                for (float t = Number(words[1]); t > 0.05f; t -= 0.1f) Engine.RunFrame(0.1f);
                break;
            case "show": Show(); break;
            default: Console.WriteLine("Unknown command: " + words[0]); break;
        }
    }

    private static void Spawn(string[] words)
    {
        string prefab = words[1];
        string kind = words[2];
        // The kind is checked before any object is made, so a bad kind spawns nothing.
        if (kind != "tamed" && kind != "wild" && kind != "tameable") throw new ArgumentException("expected tamed, wild or tameable");
        float x = Number(words[3]);
        // The optional fifth word sets the alert range; without it the range is 20.
        float alert = words.Length > 4 ? Number(words[4]) : 20f;
        GameObject go = new GameObject(prefab + "(Clone)");
        go.transform.position = Player.m_localPlayer.transform.position + new Vector3(x, 0f, 0f);
        Character c = go.AddComponent<Character>();
        // Gives the name key from the prefab, e.g. "Wolf" becomes "$enemy_wolf".
        c.m_name = "$enemy_" + prefab.ToLowerInvariant();
        c.m_tamed = kind == "tamed";
        if (kind == "tameable") go.AddComponent<Tameable>();
        MonsterAI ai = go.AddComponent<MonsterAI>();
        ai.m_alertRange = alert;
        ai.m_maxChaseDistance = 30f;
        Creatures.Add(c);
        Console.WriteLine("Spawned " + Creatures.Count + ": " + prefab);
    }

    private static void Show()
    {
        for (int i = 0; i < Creatures.Count; i++)
        {
            Character c = Creatures[i];
            MonsterAI ai = c.GetComponent<MonsterAI>();
            Character target = ai.GetTargetCreature();
            // Each line shows the number, the name without "(Clone)", the state (dead wins over
            // tamed), the distance to the player to one decimal, both ranges and the current
            // target, or "-".
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3:F1} m, alert {4}, chase {5}, target {6}",
                i + 1, c.name.Replace("(Clone)", ""), c.IsDead() ? "dead" : c.IsTamed() ? "tamed" : "wild",
                (c.transform.position - Player.m_localPlayer.transform.position).magnitude,
                ai.m_alertRange, ai.m_maxChaseDistance, target == null ? "-" : target.name.Replace("(Clone)", "")));
        }
        // GUI.Drawn holds what the last frame's OnGUI drew, so it stays empty until a frame has
        // run.
        if (GUI.Drawn.Count == 0) Console.WriteLine("Calm panel: not drawn");
        foreach (KeyValuePair<Rect, string> drawn in GUI.Drawn)
        {
            // An entry with empty text is printed as the panel's rectangle; every other entry is
            // printed as its text.
            if (drawn.Value.Length > 0) Console.WriteLine(drawn.Value);
            else Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Calm panel at ({0:0.##}, {1:0.##}), {2} x {3}:", drawn.Key.x, drawn.Key.y, drawn.Key.width, drawn.Key.height));
        }
    }

    private static Character Creature(string number)
    {
        // A number that is not an integer throws FormatException, which Main reports.
        int n = int.Parse(number, CultureInfo.InvariantCulture);
        if (n < 1 || n > Creatures.Count) throw new ArgumentException("no creature " + number);
        return Creatures[n - 1];
    }

    /// <summary>
    /// Invariant culture makes "0.5" parse the same under any system locale.
    /// </summary>
    private static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }
}
