// Stand-in for the game's own classes: only what the plug-in, its patches, the example and the tests
// call. Creatures pick the nearest enemy in their alert range and tames follow the local player.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates the game's creatures: each Character joins a static list, and MonsterAI each frame
/// drops a dead or too distant target, takes the nearest enemy within alert range, and, if tamed
/// and without a target, follows the local player through BaseAI.Follow.
/// </summary>
public class Character : MonoBehaviour
{
    private static readonly List<Character> All = new List<Character>();
    public string m_name = "";
    public bool m_tamed;
    public bool m_dead;

    public Character() { All.Add(this); }

    public static List<Character> GetAllCharacters()
    {
        All.RemoveAll(c => c == null);
        return new List<Character>(All);
    }

    public bool IsTamed() { return m_tamed; }
    public bool IsDead() { return m_dead; }
    public virtual bool IsPlayer() { return false; }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public override bool IsPlayer() { return true; }
    public void Message(MessageHud.MessageType type, string msg) { Console.WriteLine("[" + type + "] " + msg); }
}

public class MessageHud
{
    public enum MessageType { Center }
}

public class Tameable : MonoBehaviour { }

public class BaseAI : MonoBehaviour
{
    // The player's side (the player and tamed creatures) and wild creatures are enemies.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a.IsDead() || b.IsDead()) return false;
        // Only player or tamed status decides enmity here, unlike the game, which compares
        // factions.
        return (a.IsPlayer() || a.IsTamed()) != (b.IsPlayer() || b.IsTamed());
    }

    // Walks toward go at 2 m/s and stands still while closer than 3 m.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Follow(GameObject go, float dt)
    {
        Vector3 delta = go.transform.position - transform.position;
        float distance = delta.magnitude;
        if (distance < 3f) return;
        transform.position = transform.position + delta * (Math.Min(2f * dt, distance) / distance);
    }
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 20f;
    public float m_maxChaseDistance = 30f;
    private Character m_targetCreature;
#pragma warning disable 0169 // read and cleared by the plug-in through reflection
    private Component m_targetStatic;
#pragma warning restore 0169

    public Character GetTargetCreature() { return m_targetCreature; }

    private void Update()
    {
        Character self = GetComponent<Character>();
        if (self == null || self.IsDead()) return;
        if (m_targetCreature != null && (m_targetCreature.IsDead()
            || (m_targetCreature.transform.position - transform.position).magnitude > m_maxChaseDistance)) m_targetCreature = null;
        if (m_targetCreature == null)
        {
            float best = m_alertRange;
            foreach (Character other in Character.GetAllCharacters())
            {
                float distance = (other.transform.position - transform.position).magnitude;
                if (distance < best && IsEnemy(self, other)) { best = distance; m_targetCreature = other; }
            }
        }
        if (m_targetCreature == null && self.IsTamed() && Player.m_localPlayer != null) Follow(Player.m_localPlayer.gameObject, Time.deltaTime);
    }
}

public class Localization
{
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();
    public static Localization instance { get; } = new Localization();

    public void AddWord(string key, string text) { _words[key] = text; }

    public string Localize(string text)
    {
        string word;
        if (text.StartsWith("$") && _words.TryGetValue(text.Substring(1), out word)) return word;
        return text;
    }
}
