/*
 * The small value types of the passive trees: which tree, a road node's chosen attribute, a
 * node's state and why it can't be picked, why a refund is refused, and the class flags used
 * for affinities.
 */
using System;

namespace VikingsAscension;

internal enum TreeKind { Combat, Exploration }

/// <summary>
/// Stored as its number; Resistance is the Dexterity road (stamina).
/// </summary>
public enum PassiveAttribute { None, Strength, Resistance, Intelligence }

public enum PassiveState { Locked, Available, Pending, Learned }

public enum PassiveBlock { None, Connection, Points, Class }

internal enum RespecBlock { None, Nothing, Busy, Item, Amount }

/// <summary>
/// Flag names are the class keys in lower case.
/// </summary>
[Flags]
internal enum ClassMask { None = 0, Hunter = 1, Warrior = 2, Guardian = 4, Blood = 8, Elemental = 16 }
