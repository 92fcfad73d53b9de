/*
 * Holds one talent node: its id, display text, class group, layout position, link ids, point cost
 * (1 by default) and a map of effect names to values.
 */
using System.Collections.Generic;

namespace VikingsAscension;

public sealed class PassiveNode
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Group { get; set; } = "";
    public bool Root { get; set; }
    public bool Travel { get; set; }
    public float OrbitX { get; set; }
    public float OrbitY { get; set; }
    public float Orbit { get; set; }
    public bool Major { get; set; }
    public bool Keystone { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    /// <summary>
    /// Adjacency mirrors these links in both directions and drops unknown ids and self-links.
    /// </summary>
    public List<string> Links { get; set; } = new();
    public string Icon { get; set; } = "";
    public int Cost { get; set; } = 1;
    public Dictionary<string, float> Effects { get; set; } = new();
}
