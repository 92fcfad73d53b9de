/*
 * Adds the mod's progression surfaces to the game HUD and manages them as a group. A static facade
 * passes refresh, rebuild, enable and dispose calls on to each screen. A Harmony postfix on the
 * enemy HUD puts a coloured level label on each visible creature plate, reusing labels through a
 * per-plate cache. An experience bar is built lazily under the health panel and, on every Tick, is
 * placed and then animated from the last progression values it saw. A badge class shows counts
 * with a pulsing colour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VikingsAscension
{
    // Every Ascension surface, refreshed, rebuilt and disposed together.
    internal static class AscensionUI
    {
        /// <summary>
        /// True while a screen switch is running or while any of the tree, guild, requirement or
        /// compendium windows is open.
        /// </summary>
        internal static bool IsOpen => AscensionScreen.Switching || AscensionTree.IsOpen ||
            AscensionGuildWindow.IsOpen || AscensionRequirementWindow.IsOpen || AscensionCompendium.IsOpen;

        /// <summary>
        /// Only the bar and the tree are refreshed; the other surfaces update themselves on their
        /// own ticks or when they are opened.
        /// </summary>
        internal static void Refresh()
        {
            AscensionBar.Refresh();
            AscensionTree.Refresh();
        }

        // Reconstruct every surface.
        internal static void Rebuild()
        {
            // The bar and tree are rebuilt, the windows and guild HUD are only disposed, and the
            // experience bar is destroyed so that its next Tick builds it again.
            AscensionScreen.CancelSwitch();
            AscensionBar.Rebuild();
            AscensionTree.Rebuild();
            AscensionGuildWindow.Dispose();
            AscensionCompendium.Dispose();
            AscensionRequirementWindow.Dispose();
            AscensionExperienceBar.Rebuild();
            AscensionGuildHud.Dispose();
        }

        internal static void ApplyBarPosition() => AscensionBar.ApplyPosition();

        /// <summary>
        /// Does nothing when the plugin is being enabled. Disabling cancels any switch and closes
        /// the windows. The experience bar and enemy labels hide themselves on their next update
        /// because they check the same setting.
        /// </summary>
        internal static void SetEnabled()
        {
            if (AscensionPlugin.Enabled.Value) return;
            AscensionScreen.CancelSwitch();
            AscensionTree.Close();
            AscensionGuildWindow.Close();
            AscensionCompendium.Close();
            AscensionRequirementWindow.Close();
        }

        /// <summary>
        /// Tree ambience is stopped and any switch is cancelled before the surfaces that might use
        /// them are torn down.
        /// </summary>
        internal static void Dispose()
        {
            AscensionAudio.StopTreeAmbience();
            AscensionScreen.CancelSwitch();
            AscensionGuildWindow.Dispose();
            AscensionCompendium.Dispose();
            AscensionRequirementWindow.Dispose();
            AscensionGuildHud.Dispose();
            AscensionRuneVisuals.Dispose();
            AscensionRuneInterface.Dispose();
            AscensionRuneStation.Dispose();
            AscensionGuildChat.Dispose();
            AscensionTree.Dispose();
            AscensionBar.Dispose();
            AscensionExperienceBar.Dispose();
            AscensionArt.Dispose();
        }
    }

    /// <summary>
    /// Unity calls OnRectTransformDimensionsChange when this object's rect changes size. Changed
    /// starts as an empty delegate, so invoking it works with no subscribers, and listeners attach
    /// with +=.
    /// </summary>
    internal sealed class AscensionCanvasLayout : MonoBehaviour
    {
        internal Action Changed = delegate { };

        private void OnRectTransformDimensionsChange() => Changed();
    }
}

// Enemy levels, shown on the native nameplate. The label is cloned from the plate's name text so its font,
// material and canvas match, and it is refreshed after UpdateHuds for each visible plate.
namespace VikingsAscension
{
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    internal static class AscensionEnemyLevelHud
    {
        [HarmonyPostfix]
        private static void Postfix(EnemyHud __instance) => AscensionEnemyLevel.Refresh(__instance);
    }

    internal static class AscensionEnemyLevel
    {
        private const string LabelName = "VAsc_Level";

        internal static readonly Color Above = new Color(1f, 0.32f, 0.28f);
        internal static readonly Color Even  = new Color(0.95f, 0.93f, 0.88f);
        internal static readonly Color Below = new Color(0.45f, 0.9f, 1f);

        /// <summary>
        /// Above only when the creature is more than the allowed difference over the player. For
        /// example, with player 10 and allowed 3, level 14 is Above, 10 to 13 are Even and 9 is
        /// Below.
        /// </summary>
        internal static Color Tint(int creature, int player, int allowed)
        {
            if (creature > player + allowed) return Above;
            return creature < player ? Below : Even;
        }

        internal static void Refresh(EnemyHud hud)
        {
            // When the plugin is off or there is no local player, every creature counts as level
            // 0, so existing labels are hidden rather than destroyed.
            var enabled = AscensionPlugin.Enabled.Value && Player.m_localPlayer;
            var level = AscensionProgression.Level;
            var allowed = AscensionPlugin.Experience.DamageCap.AllowedLevelDifference;
            Labels.Prune(hud.m_huds.Count);
            // The level cache is keyed by Character objects that can be destroyed, so it is
            // dropped entirely once it grows past twice the plate count plus 16. With 10 plates,
            // that limit is 36 entries.
            if (Levels.Count > hud.m_huds.Count * 2 + 16) Levels.Clear();
            foreach (var data in hud.m_huds.Values)
            {
                // Skips hidden or missing plates, players, mounts and plates without a name text,
                // since the label is cloned from that text.
                if (!data.m_gui || !data.m_gui.activeSelf || !data.m_character || data.m_character.IsPlayer() ||
                    data.m_isMount || !data.m_name)
                    continue;
                var creature = enabled ? Level(data.m_character) : 0;
                var label = Labels.Find(data.m_gui);
                // A level of 0 or below means no level to show, so any label already on the plate
                // is hidden.
                if (creature <= 0)
                {
                    if (label) label.gameObject.SetActive(false);
                    continue;
                }
                // A label is created only when neither the cache nor a child lookup by name finds
                // one. Without a slow health bar, Create falls back to placing it under the name.
                if (label is null)
                    label = Labels.Remember(data.m_gui, Create(data.m_name,
                        data.m_healthSlow ? (RectTransform)data.m_healthSlow.transform : null));
                label.gameObject.SetActive(true);
                var text = Text(creature);
                // The string is compared first, so an unchanged level is not assigned to the text
                // component again every frame.
                if (label.text != text) label.text = text;
                label.color = Tint(creature, level, allowed);
            }
        }

        /// <summary>
        /// Maps each creature to (GetLevel result, computed level). The computed level is worked
        /// out again only when GetLevel returns something different.
        /// </summary>
        private static readonly Dictionary<Character, (int GameLevel, int Level)> Levels = new Dictionary<Character, (int, int)>();
        /// <summary>
        /// Holds one "[n]" string per level, so refreshing each frame does not build new strings;
        /// entries are never removed.
        /// </summary>
        private static readonly Dictionary<int, string> Texts = new Dictionary<int, string>();

        private static int Level(Character character)
        {
            var gameLevel = character.GetLevel();
            if (!Levels.TryGetValue(character, out var cached) || cached.GameLevel != gameLevel)
                Levels[character] = cached = (gameLevel, AscensionExperience.CreatureLevel(character));
            return cached.Level;
        }

        private static string Text(int level)
        {
            // Level 7, for example, yields and caches "[7]".
            return Texts.TryGetValue(level, out var text) ? text : Texts[level] = "[" + level + "]";
        }

        /// <summary>
        /// Forces every creature's level to be worked out again on the next refresh.
        /// </summary>
        internal static void Clear() => Levels.Clear();

        // The level lives below the bar, flush with its right edge.
        private static TMP_Text Create(TextMeshProUGUI name, RectTransform bar)
        {
            // The clone is placed next to the name text under the same parent, then restyled.
            var label = UnityEngine.Object.Instantiate(name.gameObject, name.transform.parent)
                .GetComponent<TMP_Text>();
            label.name = LabelName;
            label.fontSize = name.fontSize * 0.8f;
            label.fontStyle = FontStyles.Bold;
            label.richText = false;
            label.alignment = TextAlignmentOptions.TopRight;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.margin = Vector4.zero;
            var rect = label.rectTransform;
            // With a top-right pivot, setting position places the label's top-right corner.
            rect.pivot = new Vector2(1f, 1f);
            // For a name font of 20, the label uses 16 and its box is 80 by 20.8 units.
            rect.sizeDelta = new Vector2(80f, label.fontSize * 1.3f);
            if (bar)
            {
                var corners = new Vector3[4];
                bar.GetWorldCorners(corners);
                // GetWorldCorners fills the array as bottom-left, top-left, top-right,
                // bottom-right, so index 3 puts the label's corner at the bar's bottom-right, then
                // 2 units lower.
                rect.position = corners[3];
                rect.localPosition += Vector3.down * 2f;
            }
            else
            {
                // Without a bar, the label goes 1.75 of its font sizes below the name, which is 28
                // units at size 16.
                rect.localPosition = name.rectTransform.localPosition + Vector3.down * (label.fontSize * 1.75f);
            }
            return label;
        }
        private static readonly AscensionHudLabels Labels = new AscensionHudLabels(LabelName);
    }
}

// The experience track, anchored directly under the game's health bar so it reads as part of the same column.
namespace VikingsAscension
{
    internal static class AscensionExperienceBar
    {
        private static readonly Vector3[] HealthCorners = new Vector3[4];
        private const float Height = 16f;
        private const float Badge = 34f;
        private const float WidthFraction = 0.24f;
        private const float Gap = 10f;
        private static RectTransform _root;
        private static RectTransform _fill;
        private static RectTransform _gain;
        private static RectTransform _tip;
        private static Image _gainImage;
        private static Image _tipGlow;
        private static TMP_Text _level;
        private static TMP_Text _text;
        private static TMP_Text _textShadow;
        /// <summary>
        /// A value of -1 means nothing has been shown yet. This forces the first Animate to write
        /// the labels and skip the gain flash.
        /// </summary>
        private static long _total = -1;
        private static long _current = -1;
        private static long _needed = -1;
        /// <summary>
        /// Fill fraction currently drawn, from 0 to 1, eased toward the target each frame.
        /// </summary>
        private static float _shown;
        /// <summary>
        /// Left edge of the highlighted segment showing the most recent gain.
        /// </summary>
        private static float _gainFrom;
        /// <summary>
        /// Brightness of the gain flash; set to 1 on a gain and fading to 0.
        /// </summary>
        private static float _flash;
        private static int _lastLevel;

        private static Color Alpha(Color color, float alpha)
        {
            return new Color(color.r, color.g, color.b, alpha);
        }

        internal static void Tick(Hud hud)
        {
            var player = Player.m_localPlayer;
            // The bar is hidden, not destroyed, when the plugin or bar setting is off, the player
            // is missing or dead, a HUD part is missing, or no level thresholds exist.
            if (!AscensionPlugin.Enabled.Value || !AscensionPlugin.ShowExperienceBar.Value
                || !player || player.IsDead() || !hud.m_healthPanel || !hud.m_rootObject
                || !InventoryGui.instance || AscensionPlugin.Thresholds.Length == 0)
            {
                if (_root) _root.gameObject.SetActive(false);
                return;
            }
            // Unity's null check also catches a root that was destroyed, for example by Rebuild,
            // so the bar is rebuilt on demand.
            if (!_root) Build(hud);
            _root.gameObject.SetActive(true);
            // The bar is placed every frame so it follows the health panel if that panel moves or
            // the canvas resizes.
            Place(hud);
            Animate();
        }

        private static void Build(Hud hud)
        {
            AscensionArt.Create();
            AscensionKit.LoadFonts();
            var root = AscensionKit.Rect(hud.m_rootObject.transform, "VAsc_ExperienceBar");
            // Anchored to the parent's bottom-left with a top-left pivot, so Place sets the bar's
            // top-left corner in local units. The 600 width is replaced there.
            root.anchorMin = root.anchorMax = Vector2.zero;
            root.pivot = new Vector2(0f, 1f);
            root.sizeDelta = new Vector2(600f, Badge);
            _root = root;
            var track = AscensionKit.Rect(root, "Track");
            track.anchorMin = new Vector2(0f, 0.5f);
            track.anchorMax = new Vector2(1f, 0.5f);
            // The track starts half a badge in, so the 34-unit badge sits over its left end. The
            // track is 16 units tall, from -8 to +8 around the centre.
            track.offsetMin = new Vector2(Badge / 2f, -Height / 2f);
            track.offsetMax = new Vector2(0f, Height / 2f);
            AscensionKit.Fill(track, "Shadow", AscensionArt.Rounded, new Color(0, 0, 0, 0.55f), -5f).pixelsPerUnitMultiplier = 2f;
            AscensionKit.Fill(track, "Back", AscensionArt.Panel, new Color(0.04f, 0.035f, 0.03f, 0.92f)).pixelsPerUnitMultiplier = 2f;
            AscensionKit.Fill(track, "Inner", AscensionArt.InnerShadow, new Color(0, 0, 0, 0.7f)).pixelsPerUnitMultiplier = 4f;
            var trough = AscensionKit.Stretch(AscensionKit.Rect(track, "Inner"), 3f);
            // The trough's left edge is 19 units in, so the fill starts clear of the badge.
            trough.offsetMin = new Vector2(Badge / 2f + 2f, 3f);
            // Nine faint ticks mark each tenth of the bar, from 0.1 to 0.9.
            for (var i = 1; i < 10; i++)
            {
                var tick = AscensionKit.Image(trough, "Tick", null, new Color(1, 0.85f, 0.5f, 0.12f)).rectTransform;
                tick.anchorMin = new Vector2(i / 10f, 0f);
                tick.anchorMax = new Vector2(i / 10f, 1f);
                tick.sizeDelta = new Vector2(1f, 0f);
            }
            // The gain image is created before the fill, so it draws beneath it. It starts fully
            // transparent, and only the flash makes it visible.
            _gainImage = AscensionKit.Fill(trough, "Gain", AscensionArt.Rounded, Alpha(Color.white, 0f));
            _gainImage.pixelsPerUnitMultiplier = 5f;
            _gain = _gainImage.rectTransform;
            var fill = AscensionKit.Fill(trough, "Fill", AscensionArt.Rounded, AscensionArt.Gold);
            fill.pixelsPerUnitMultiplier = 5f;
            _fill = fill.rectTransform;
            // A fill anchorMax x of 0 means zero width; Animate widens it by setting anchorMax to
            // the shown fraction.
            _fill.anchorMax = new Vector2(0f, 1f);
            AscensionKit.Fill(fill.transform, "Ember", AscensionArt.Fade, new Color(1, 0.55f, 0.15f, 0.35f));
            AscensionKit.Fill(fill.transform, "Shine", AscensionArt.Sheen, new Color(1, 1, 1, 0.45f));
            _tip = AscensionKit.Rect(trough, "Tip", new Vector2(10f, 10f), Vector2.zero);
            _tip.anchorMin = _tip.anchorMax = new Vector2(0f, 0.5f);
            _tipGlow = AscensionKit.Image(_tip, "Glow", AscensionArt.Glow, Alpha(AscensionArt.Gold, 0.6f), new Vector2(46f, 46f));
            AscensionKit.Image(_tip, "Spark", AscensionArt.Diamond, new Color(1, 0.95f, 0.8f, 0.95f), new Vector2(8f, 8f));
            AscensionKit.Fill(track, "Frame", AscensionArt.Frame, AscensionArt.Iron, 0f).pixelsPerUnitMultiplier = 2f;
            AscensionKit.Fill(track, "Border", AscensionArt.FrameInner, AscensionArt.GoldDim).pixelsPerUnitMultiplier = 2f;
            var accent = AscensionKit.Image(track, "Accent", AscensionArt.Fade, Alpha(AscensionArt.Gold, 0.7f)).rectTransform;
            accent.anchorMin = new Vector2(0.15f, 1f);
            accent.anchorMax = new Vector2(0.85f, 1f);
            accent.sizeDelta = new Vector2(0f, 1.5f);
            // The shadow copy is offset by one unit from the main text to form a drop shadow.
            _textShadow = AscensionKit.Body(AscensionKit.Text(track, "TextShadow", "", 11f,
                new Color(0, 0, 0, 0.85f), TextAlignmentOptions.Right));
            AscensionKit.Stretch(_textShadow.rectTransform).offsetMax = new Vector2(-8f, -1f);
            _text = AscensionKit.Body(AscensionKit.Text(track, "Text", "", 11f,
                AscensionArt.Parchment, TextAlignmentOptions.Right));
            AscensionKit.Stretch(_text.rectTransform).offsetMax = new Vector2(-9f, 0f);
            _textShadow.textWrappingMode = _text.textWrappingMode = TextWrappingModes.NoWrap;
            _textShadow.fontStyle = _text.fontStyle = FontStyles.Bold;
            var badge = AscensionKit.Rect(root, "Badge", new Vector2(Badge, Badge), Vector2.zero);
            badge.anchorMin = badge.anchorMax = new Vector2(0f, 0.5f);
            badge.anchoredPosition = new Vector2(Badge / 2f, 0f);
            AscensionKit.Image(badge, "Glow", AscensionArt.Glow, Alpha(AscensionArt.Gold, 0.35f), new Vector2(Badge * 2.4f, Badge * 2.4f));
            AscensionKit.Image(badge, "Frame", AscensionArt.Diamond, AscensionArt.Gold, new Vector2(38f, 38f));
            AscensionKit.Image(badge, "Body", AscensionArt.Diamond, new Color(0.08f, 0.06f, 0.045f, 1f), new Vector2(32f, 32f));
            _level = AscensionKit.Text(badge, "Level", "", 14f, AscensionArt.Parchment,
                TextAlignmentOptions.Center, new Vector2(Badge, Badge), new Vector2(0f, 1f));
            _level.fontStyle = FontStyles.Bold;
            _level.textWrappingMode = TextWrappingModes.NoWrap;
            // Resetting the sentinel makes the next Animate write labels into the new text
            // objects.
            _total = -1;
        }

        private static void Place(Hud hud)
        {
            var parent = (RectTransform)_root.parent;
            hud.m_healthPanel.GetWorldCorners(HealthCorners);
            // HealthCorners[0] is the health panel's bottom-left corner, converted into the bar
            // parent's local space.
            var corner = parent.InverseTransformPoint(HealthCorners[0]);
            // The width is 24% of the parent with a floor of 220 units. A 1920-unit-wide canvas
            // gives 460.8.
            var width = Mathf.Max(220f, parent.rect.width * WidthFraction);
            // The bar sits 10 units below the health panel but never lower than 40 units above the
            // parent's bottom, so the badge stays in view.
            var y = Mathf.Max(corner.y - Gap, parent.rect.yMin + Badge + 6f);
            _root.sizeDelta = new Vector2(width, Badge);
            _root.localPosition = new Vector3(corner.x, y, 0f);
        }

        private static void Animate()
        {
            var dt = Time.unscaledDeltaTime;
            var time = Time.unscaledTime;
            var level = AscensionProgression.Level;
            // Needing zero experience means the level is capped. The bar then shows full with the
            // max label, and there is no division by zero.
            var capped = AscensionProgression.NeededExperience == 0;
            var target = capped ? 1f :
                Mathf.Clamp01((float)AscensionProgression.CurrentExperience / AscensionProgression.NeededExperience);
            // Labels and animation state change only when a progression value or the level differs
            // from what was last shown.
            if (_total != AscensionProgression.TotalExperience || _lastLevel != level
                || _current != AscensionProgression.CurrentExperience || _needed != AscensionProgression.NeededExperience)
            {
                // A flash fires only when total experience rose after a first display. A rebuild
                // or first show resets _total to -1, so neither one flashes.
                if (_total >= 0 && AscensionProgression.TotalExperience > _total)
                {
                    _flash = 1f;
                    // A level-up resets the bar to zero and counts up there, instead of sweeping across empty space.
                    _gainFrom = level != _lastLevel ? 0f : _shown;
                }
                // On the first display the fill jumps straight to the target. After a level-up it
                // restarts from 0 and climbs.
                if (level != _lastLevel) _shown = _total < 0 ? target : 0f;
                _total = AscensionProgression.TotalExperience;
                _lastLevel = level;
                _current = AscensionProgression.CurrentExperience;
                _needed = AscensionProgression.NeededExperience;
                _level.text = level.ToString();
                var label = capped
                    ? AscensionKit.L("$va_max")
                    : AscensionKit.L("$va_xp", AscensionProgression.CurrentExperience.ToString("N0"),
                        AscensionProgression.NeededExperience.ToString("N0"));
                _text.text = _textShadow.text = label;
            }
            // The fill moves at least 0.15 per second, or 2.5 times the remaining distance per
            // second. A gap of 0.4 moves at 1.0 per second.
            _shown = Mathf.MoveTowards(_shown, target, dt * Mathf.Max(0.15f, Mathf.Abs(target - _shown) * 2.5f));
            _fill.anchorMax = new Vector2(_shown, 1f);
            // The gain segment spans from where the fill was to the target. When the target lies
            // below that point, the segment has zero width.
            _gain.anchorMin = new Vector2(Mathf.Min(_gainFrom, target), 0f);
            _gain.anchorMax = new Vector2(target, 1f);
            // The flash fades from full to nothing in about 0.83 seconds.
            _flash = Mathf.Max(0f, _flash - dt * 1.2f);
            _gainImage.color = new Color(1f, 0.95f, 0.75f, 0.55f * _flash);
            _tip.anchorMin = _tip.anchorMax = new Vector2(_shown, 0.5f);
            // The tip marker is hidden when the bar is essentially empty or full.
            _tip.gameObject.SetActive(_shown > 0.005f && _shown < 0.999f);
            // The glow alpha swings between 0.1 and 0.6 about every 2.1 seconds, plus up to 0.4
            // from the flash.
            _tipGlow.color = Alpha(AscensionArt.Gold, 0.35f + 0.25f * Mathf.Sin(time * 3f) + 0.4f * _flash);
        }

        /// <summary>
        /// _shown and _lastLevel are kept, so at the same level the rebuilt bar resumes from its
        /// previous fill.
        /// </summary>
        internal static void Rebuild()
        {
            if (_root) UnityEngine.Object.Destroy(_root.gameObject);
            _root = null;
            _total = _current = _needed = -1;
        }

        /// <summary>
        /// Destroys the bar; the next Tick builds a fresh one if the HUD is still there.
        /// </summary>
        internal static void Dispose()
        {
            Rebuild();
        }
    }
}

// A counter badge: pending applications with a plus sign, or available points as a round dot.
namespace VikingsAscension
{
    internal sealed class AscensionGuildBadge
    {
        private const float Dot = 20f;
        private const float Round = 1.6f;
        private RectTransform _root;
        private Image _glow;
        private Image _border;
        private TMP_Text _text;
        private Color _color;
        private bool _showPlus;
        private int _count = -1;

        /// <summary>
        /// The badge is pinned by its top-right corner to the parent's top-right, and offset moves
        /// it from there. The plus style is 28 by 22 with a glow; the dot style is 20 square with
        /// its glow hidden.
        /// </summary>
        internal static AscensionGuildBadge Create(Transform parent, Vector2 offset, Color? color = null, bool showPlus = true)
        {
            var badge = new AscensionGuildBadge { _color = color ?? AscensionArt.Gold, _showPlus = showPlus };
            badge._root = AscensionKit.Rect(parent, showPlus ? "Applications" : "AvailablePoints",
                showPlus ? new Vector2(28f, 22f) : Vector2.one * Dot, offset);
            badge._root.anchorMin = badge._root.anchorMax = badge._root.pivot = Vector2.one;
            badge._root.anchoredPosition = offset;
            badge._glow = AscensionKit.Image(badge._root, "Glow", AscensionArt.Glow, badge._color, new Vector2(46f, 38f));
            badge._glow.raycastTarget = false;
            badge._glow.gameObject.SetActive(showPlus);
            var body = AscensionKit.Fill(badge._root, "Body", AscensionArt.Rounded, new Color(0.07f, 0.05f, 0.025f, 1f));
            body.raycastTarget = false;
            badge._border = AscensionKit.Fill(badge._root, "Border", AscensionArt.RoundedBorder, badge._color);
            badge._border.raycastTarget = false;
            // The dot style draws its rounded sprites with a 1.6 pixels-per-unit multiplier.
            if (!showPlus) body.pixelsPerUnitMultiplier = badge._border.pixelsPerUnitMultiplier = Round;
            badge._text = AscensionKit.Body(AscensionKit.Text(badge._root, "Count", "", showPlus ? 13f : 11f,
                badge._color, TextAlignmentOptions.Center));
            AscensionKit.Stretch(badge._text.rectTransform, 1f);
            badge._text.fontStyle = FontStyles.Bold;
            badge._text.textWrappingMode = TextWrappingModes.NoWrap;
            // _count starts at -1, so this call always runs through and hides the new badge until
            // a count above zero arrives.
            badge.SetCount(0);
            return badge;
        }

        internal void SetCount(int count)
        {
            // Negative counts are treated as 0, and a repeated count returns early without
            // touching the UI.
            count = Mathf.Max(0, count);
            if (count == _count) return;
            _count = count;
            _root.gameObject.SetActive(count > 0);
            _text.text = _showPlus ? "+" + count : count.ToString();
            // Each character adds 7 units of width, with a minimum size. "+12" gives 31 units,
            // past the 28-unit minimum, while a dot showing "5" stays at 20.
            _root.sizeDelta = _showPlus
                ? new Vector2(Mathf.Max(28, _text.text.Length * 7 + 10), 22f)
                : new Vector2(Mathf.Max(Dot, _text.text.Length * 7 + 6), Dot);
        }

        internal void Tick()
        {
            if (!_root || !_root.gameObject.activeInHierarchy) return;
            // The pulse runs from 0 to 1 and back every 2 seconds.
            var pulse = (Mathf.Sin(Time.unscaledTime * Mathf.PI) + 1f) * 0.5f;
            _glow.color = new Color(_color.r, _color.g, _color.b, Mathf.Lerp(0.12f, 0.22f, pulse));
            // The border moves at most 18% toward parchment and the text at most 10%.
            _border.color = Color.Lerp(_color, AscensionArt.Parchment, pulse * 0.18f);
            _text.color = Color.Lerp(_color, AscensionArt.Parchment, pulse * 0.1f);
        }
    }
}

// Labels added to native HUD elements, found by name and cached per element.
namespace VikingsAscension
{
    internal sealed class AscensionHudLabels
    {
        private readonly string _name;
        private readonly Dictionary<GameObject, TMP_Text> _labels = new Dictionary<GameObject, TMP_Text>();

        internal AscensionHudLabels(string name)
        {
            _name = name;
        }

        internal TMP_Text Find(GameObject gui)
        {
            // A cached label is used only while it still exists; otherwise the label is looked up
            // again under the HUD object by name.
            if (_labels.TryGetValue(gui, out var label) && label) return label;
            // Looking up by child name reuses a label that already exists on the object, so a lost
            // cache entry does not lead to a duplicate label.
            var found = gui.transform.Find(_name);
            if (!found) return null;
            label = found.GetComponent<TMP_Text>();
            _labels[gui] = label;
            return label;
        }

        internal TMP_Text Remember(GameObject gui, TMP_Text label)
        {
            _labels[gui] = label;
            return label;
        }

        internal void Prune(int huds)
        {
            // Pruning runs only when the cache exceeds twice the HUD count plus 16. It then drops
            // entries whose GameObject was destroyed, copying the keys first because the
            // dictionary cannot be changed while it is being enumerated.
            if (_labels.Count <= huds * 2 + 16) return;
            foreach (var gui in _labels.Keys.Where(gui => !gui).ToList()) _labels.Remove(gui);
        }
    }
}
