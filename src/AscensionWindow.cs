/*
 * Names the full-screen windows that share the navigation tabs, so a window can tell the tab row
 * which of them is its own: that tab is shown but cannot be clicked.
 */
namespace VikingsAscension;

internal enum AscensionWindow { Passives, Exploration, Requirements, Guilds, Compendium }
