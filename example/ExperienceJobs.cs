// The host's part for experience: creatures, resources and pieces the game builds, hit and used
// through the game's own methods (the ones the mod patches), the admin console commands typed in
// the game's console, and config/YAML edits picked up as the running game would.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using VikingsAscension;

internal static class ExperienceJobs
{
    static string State() => $"level {AscensionProgression.Level}, experience {AscensionProgression.TotalExperience}";

    internal static void Run(Player player)
    {
        System.Console.WriteLine("== Experience: sources, requirements, admin commands, settings ==");
        // 1. Kills: a Greydwarf (creatures.yml: 25-35 XP) hit by the player until it dies.
        string before = State();
        var greydwarf = Creature("Greydwarf", player.transform.position + new Vector3(3f, 0f, 0f), 40f);
        Hit(greydwarf, player, 25f);
        string middle = State();
        Hit(greydwarf, player, 25f);
        System.Console.WriteLine($"Kill Greydwarf: {before} -> after 1st hit {middle} -> dead {greydwarf.IsDead()}: {State()}");
    }

    static Character Creature(string prefab, Vector3 at, float health)
    {
        var body = new GameObject(prefab);
        body.transform.position = at;
        body.AddComponent<ZNetView>();
        var creature = body.AddComponent<Humanoid>();
        creature.m_name = prefab;
        creature.m_health = health;
        return creature;
    }

    static void Hit(Character target, Character attacker, float slash)
    {
        var hit = new HitData { m_attacker = attacker.GetZDOID(), m_point = target.transform.position };
        hit.m_damage.m_slash = slash;
        target.Damage(hit);
    }
}
