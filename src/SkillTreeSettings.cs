/*
 * Holds the list of passive nodes that makes up a skill tree.
 */
using System.Collections.Generic;

namespace VikingsAscension
{
    public sealed class SkillTreeSettings
    {
        public List<PassiveNode> Nodes { get; set; } = new List<PassiveNode>();
    }
}
