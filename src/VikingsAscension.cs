/*
 * Builds and animates the full-screen menu windows: AscensionScreen.Create places a window over
 * the inventory canvas, Decorate, Card, Panels, Navigation and Hint add the chrome, and every
 * element meant to cascade in and follow the UI scale goes into Cards. Show and Hide only set a
 * start time and put the screen into the static Moving list, and a static Tick, driven from
 * outside once per frame, advances those transitions on unscaled time. Swapping windows runs
 * through DeferOpen, which closes the current window and keeps the next opener until Tick sees the
 * old one deactivate. AscensionScroll replaces the instant mouse-wheel jump with a per-frame glide
 * toward a clamped target.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Collections.Concurrent;
using System.Globalization;
using UnityEngine.EventSystems;
[assembly: AssemblyVersion("1.0.4")]

namespace VikingsAscension
{
    internal sealed class AscensionScreen
    {
        /// <summary>
        /// The window's GameObject, which is deactivated when a close finishes.
        /// </summary>
        internal GameObject Root;
        /// <summary>
        /// Full-screen rect stretched over the root canvas; the open and close animations scale it,
        /// while Fit scales the cards inside it, so the two scales multiply instead of overwriting
        /// each other.
        /// </summary>
        internal RectTransform Window;
        /// <summary>
        /// Every element that cascades in on Show and is rescaled by Fit; Card, the title plaque,
        /// tabs, the close button and the hint each add themselves.
        /// </summary>
        internal readonly List<RectTransform> Cards = new List<RectTransform>();
        private string _subtitle = "";
        /// <summary>
        /// Invoked by the close button and by DeferOpen; it starts as a no-op and Create replaces
        /// it.
        /// </summary>
        private Action _closeAction = () => { };
        /// <summary>
        /// Sorting order given to the window's own override canvas so it draws above the other UI
        /// on that canvas.
        /// </summary>
        internal const int CanvasOrder = 605;
        internal const int EdgeInset = 2;
        /// <summary>
        /// Count of navigation tabs placed so far; each new tab is pushed one row further down.
        /// </summary>
        private int _switches;
        private const float OrnateScale = 0.16f;
        /// <summary>
        /// Plaque artwork is drawn at this width, and its height follows the sprite's aspect ratio.
        /// </summary>
        private const float PlaqueWidth = 900f;
        private const float PlaqueDrop = -48f;
        private static Color Alpha(Color color, float alpha) => new Color(color.r, color.g, color.b, alpha);

        // ── motion ────────────────────────────────────────────────────────
        // Every window composes in and sweeps back out so the UI feels like one
        // designed thing rather than panels snapping on.

        internal static AscensionScreen Create(string name, string subtitle, Action close)
        {
            // The window is parented to the root of the canvas that holds the inventory UI; with
            // no inventory instance there is nothing to attach to.
            Canvas canvas = InventoryGui.instance
                ? InventoryGui.instance.GetComponentInParent<Canvas>()
                : null;
            if (!canvas)
            {
                // Callers must handle null; nothing has been created at this point.
                return null;
            }

            AscensionArt.Create();
            AscensionKit.LoadFonts();
            AscensionScreen screen = new AscensionScreen();
            screen.Window = AscensionKit.Stretch(
                AscensionKit.Rect(canvas.rootCanvas.transform, name), 0f);
            screen.Root = screen.Window.gameObject;
            // A nested canvas with override sorting lets this window pick its own draw order, and
            // the GraphicRaycaster added next lets its graphics receive clicks.
            Canvas window = screen.Root.AddComponent<Canvas>();
            window.overrideSorting = true;
            window.sortingOrder = CanvasOrder;
            screen.Root.AddComponent<GraphicRaycaster>();
            // The panels are fixed pixels, so whenever the canvas layout changes
            // the cards are rescaled to the configured UI scale.
            screen.Root.AddComponent<AscensionCanvasLayout>()
                .Changed = screen.Fit;

            // Dim the game behind; the backdrop takes the clicks so they don't fall through.
            AscensionKit.Fill(screen.Window, "Backdrop", null,
                    new Color(0.05f, 0.038f, 0.028f, 1f))
                .raycastTarget = true;
            // Background layers are added in order, so each later one draws over the earlier ones.
            AscensionArt.Night(screen.Window, 0.2f);
            AscensionKit.Image(screen.Window, "Nebula", AscensionArt.Haze, Alpha(AscensionArt.Gold, 0.04f),
                new Vector2(3200, 3200), Vector2.zero);
            AscensionKit.Fill(screen.Window, "Vignette", AscensionArt.Vignette, new Color(0, 0, 0, 0.55f));

            // Subtitle and close action are stored only after the backdrop is built; BuildTitle
            // and BuildClose read them later, so Decorate must run after Create.
            screen._subtitle = subtitle;
            screen._closeAction = close;
            return screen;
        }

        private static CanvasGroup Group(GameObject target)
        {
            // Reuses an existing CanvasGroup so repeated Show calls never stack a second one on
            // the same object.
            return target.TryGetComponent(out CanvasGroup group)
                ? group
                : target.AddComponent<CanvasGroup>();
        }

        /// <summary>
        /// Cubic ease-out on a clamped progress value: for example t = 0.5 gives 1 - 0.5³ = 0.875,
        /// and negative t gives 0, which holds a delayed card hidden until its turn comes.
        /// </summary>
        private static float Out(float t) => 1f - Mathf.Pow(1f - Mathf.Clamp01(t), 3f);

        internal void Show()
        {
            AscensionAudio.Play("SkillTree_Tab", 0.15f);
            _active = this;
            // Finish first snaps any unfinished transition to its end and clears the cascade, so
            // each rest position recorded below is the card's true resting place and not a
            // position already lowered by an earlier open.
            Finish();
            _group ??= Group(Root);
            Closing = false;
            _group.alpha = 0f;
            _group.blocksRaycasts = true;
            // The open animation starts from 97% scale at zero alpha and grows to full size in
            // Step.
            Window.localScale = Vector3.one * 0.97f;
            foreach (RectTransform card in Cards)
            {
                if (!card)
                {
                    continue;
                }
                CanvasGroup fade = Group(card.gameObject);
                fade.alpha = 0f;
                // Stores the resting position before lowering the card by 14 units, so Step can
                // raise it back to exactly where it was laid out.
                _cascade.Add((card, fade, card.anchoredPosition));
                card.anchoredPosition += new Vector2(0f, -CardRise);
            }

            _start = Time.unscaledTime;
            if (!Moving.Contains(this))
            {
                Moving.Add(this);
            }
        }

        // A window being swapped for another closes first; the next one opens
        // once the old one has finished closing.

        internal static bool Switching => _nextWindow != null;

        /// <summary>
        /// Returns false when no window is visibly open, leaving the caller to open directly;
        /// otherwise it keeps the opener, and a later call before Tick runs replaces it.
        /// </summary>
        internal static bool DeferOpen(Action open)
        {
            if (_active == null || !_active.Root || !_active.Root.activeSelf)
            {
                return false;
            }
            _nextWindow = open;
            // A window already closing is not told to close again; its running fade simply ends
            // and Tick then runs the kept opener.
            if (!_active.Closing)
            {
                _active._closeAction();
            }
            return true;
        }

        internal static void CancelSwitch() => _nextWindow = null;

        internal bool Closing { get; private set; }
        /// <summary>
        /// Alpha the close fade starts from, so a close that interrupts an opening does not flash
        /// to full opacity first.
        /// </summary>
        private float _closeFrom = 1f;

        internal void Hide()
        {
            if (!Root || !Root.activeSelf)
            {
                return;
            }
            // Read before Finish, which forces alpha to 1; for example a window at alpha 0.4 fades
            // 0.4 → 0 over the close time.
            _closeFrom = _group ? _group.alpha : 1f;
            Finish();
            _group ??= Group(Root);
            _group.alpha = _closeFrom;
            Closing = true;
            // The window stops taking clicks as soon as the close begins.
            _group.blocksRaycasts = false;
            _start = Time.unscaledTime;
            if (!Moving.Contains(this))
            {
                Moving.Add(this);
            }
        }

        /// <summary>
        /// Jumps every transition to its end state: cards at rest and fully opaque, window at scale
        /// 1, alpha 1 and blocking raycasts.
        /// </summary>
        private void Finish()
        {
            foreach ((RectTransform card, CanvasGroup fade, Vector2 rest) in _cascade)
            {
                if (card)
                {
                    card.anchoredPosition = rest;
                    fade.alpha = 1f;
                }
            }
            _cascade.Clear();
            if (Window)
            {
                Window.localScale = Vector3.one;
            }
            if (_group)
            {
                _group.alpha = 1f;
                _group.blocksRaycasts = true;
            }
        }

        /// <summary>
        /// Advances one frame of the current transition and returns true once it is over, which
        /// takes the screen off Moving; it relies on _group, which Show and Hide assign before
        /// adding the screen to Moving.
        /// </summary>
        private bool Step(float now)
        {
            if (!Root)
            {
                // A destroyed root ends the transition at once.
                return true;
            }
            float elapsed = now - _start;
            if (Closing)
            {
                // Closing takes 0.12 s: alpha falls from _closeFrom to 0 while the window shrinks
                // to 98%, and at the end the root is deactivated, which is what lets Tick run a
                // pending window switch.
                float k = Out(elapsed / CloseTime);
                _group.alpha = _closeFrom * (1f - k);
                Window.localScale = Vector3.one * Mathf.Lerp(1f, 0.98f, k);
                if (k < 1f)
                {
                    return false;
                }
                Closing = false;
                Finish();
                Root.SetActive(false);
                return true;
            }

            // Opening takes 0.18 s for the window itself: alpha 0 → 1 and scale 0.97 → 1.
            float t = Out(elapsed / OpenTime);
            _group.alpha = t;
            Window.localScale = Vector3.one * Mathf.Lerp(0.97f, 1f, t);
            bool done = t >= 1f;
            for (int i = 0; i < _cascade.Count; ++i)
            {
                (RectTransform card, CanvasGroup fade, Vector2 rest) = _cascade[i];
                if (!card)
                {
                    continue;
                }
                // Card i starts i × 0.02 s late and takes 0.2 s, so with five cards the last one
                // (i = 4) starts at 0.08 s and settles at 0.28 s; before its start Out returns 0,
                // keeping it invisible and 14 units low.
                float u = Out((elapsed - i * CardDelay) / CardTime);
                fade.alpha = u;
                card.anchoredPosition = rest + new Vector2(0f, -CardRise * (1f - u));
                // The open counts as done only when the window and every live card have all
                // reached 1.
                done &= u >= 1f;
            }
            if (done)
            {
                Finish();
            }
            return done;
        }

        /// <summary>
        /// Must be called once per frame; it costs nothing when no screen is animating and no
        /// switch is waiting.
        /// </summary>
        internal static void Tick()
        {
            if (Moving.Count == 0 && !Switching)
            {
                return;
            }
            float now = Time.unscaledTime;
            Moving.RemoveAll(screen => screen.Step(now));
            // && binds tighter than ||, so a kept opener waits while the active window still
            // exists and is active; once it is destroyed or deactivated, the opener runs.
            if (_nextWindow == null || _active != null && _active.Root && _active.Root.activeSelf)
            {
                return;
            }
            Action open = _nextWindow;
            // Both statics are cleared before open() runs, so the new window's Show can set itself
            // as _active and a DeferOpen made during open() starts from a clean state.
            _nextWindow = null;
            _active = null;
            open();
        }

        /// <summary>
        /// Timings in seconds of unscaled time, so transitions still run when the game's time scale
        /// is zero.
        /// </summary>
        private const float OpenTime = 0.18f;
        private const float CloseTime = 0.12f;
        private const float CardTime = 0.2f;
        private const float CardDelay = 0.02f;
        private const float CardRise = 14f;
        /// <summary>
        /// The most recently shown screen, used by DeferOpen and Tick to know what a switch must
        /// close first.
        /// </summary>
        private static AscensionScreen _active;
        /// <summary>
        /// Opener of the window to show once the active one has finished closing.
        /// </summary>
        private static Action _nextWindow;
        private CanvasGroup _group;
        /// <summary>
        /// Cards mid-cascade with their fade group and resting position; the list order sets each
        /// card's stagger delay.
        /// </summary>
        private readonly List<(RectTransform card, CanvasGroup fade, Vector2 rest)> _cascade =
            new List<(RectTransform, CanvasGroup, Vector2)>();
        /// <summary>
        /// Time.unscaledTime at which the current open or close began.
        /// </summary>
        private float _start;

        // Only the windows actually mid-transition are stepped each frame.
        private static readonly List<AscensionScreen> Moving = new List<AscensionScreen>();

        // ── chrome ────────────────────────────────────────────────────────

        internal void Decorate()
        {
            // The top shade is anchored to the top edge, and the bottom one is anchored to the
            // bottom edge and turned 180° so its gradient points the other way.
            Shade(new Vector2(0f, 1f), 0f);
            Shade(new Vector2(0f, 0f), 180f);
            BuildTitle();
            BuildClose();
        }

        // A soft dark gradient along a window edge to lift cards off the nebula.

        private void Shade(Vector2 anchor, float rotation)
        {
            RectTransform shade = AscensionKit.Image(
                    Window, "Shade", AscensionArt.Sheen, new Color(0f, 0f, 0f, 0.6f))
                .rectTransform;
            shade.anchorMin = new Vector2(0f, anchor.y);
            shade.anchorMax = new Vector2(1f, anchor.y);
            // Anchored across the full width at one edge with the band's dark top side pivoted on
            // that edge, so the 220-unit band grows into the window once it is turned.
            shade.pivot = new Vector2(0.5f, 1f);
            shade.sizeDelta = new Vector2(0f, 220f);
            shade.localRotation = Quaternion.Euler(0f, 0f, rotation);
        }

        // A framed stone card with a drop shadow; its decorations are kept out
        // of any layout the card itself drives.

        internal RectTransform Card(string name, Vector2 anchor, Vector2 size, Vector2 position)
        {
            RectTransform card = AscensionKit.Rect(Window, name);
            // Anchor and pivot share one point, so position is an offset from that point of the
            // window.
            card.anchorMin = card.anchorMax = card.pivot = anchor;
            card.sizeDelta = size;
            card.anchoredPosition = position;
            Image shadow = AscensionKit.Image(card, "Shadow", AscensionArt.Rounded,
                new Color(0f, 0f, 0f, 0.5f), Vector2.zero, Vector2.zero);
            shadow.pixelsPerUnitMultiplier = 0.8f;
            // The shadow extends beyond the card and sits 4 units lower, which reads as a drop
            // shadow.
            AscensionKit.Stretch(shadow.rectTransform, -10f).anchoredPosition = new Vector2(0f, -4f);
            AscensionKit.Fill(card, "Body", AscensionArt.Panel, AscensionArt.Plate)
                .raycastTarget = true;
            AscensionKit.Surface(card, "va_tile_stone", new Color(0.5f, 0.48f, 0.46f, 1f), 2f, 420f,
                new Color(1f, 0.88f, 0.7f, 0.05f));
            AscensionKit.Fill(card, "Inner", AscensionArt.InnerShadow, new Color(0f, 0f, 0f, 0.8f));
            AscensionKit.Fill(card, "Sheen", AscensionArt.Sheen, new Color(1f, 0.9f, 0.7f, 0.045f), 3f);
            AscensionArt.Night(card, 1.6f);
            // The ornate frame is tried first; when that returns false, a plain iron frame, inner
            // border and corner accents are drawn instead.
            if (!AscensionKit.Ornate(card, OrnateScale))
            {
                AscensionKit.Fill(card, "Frame", AscensionArt.Frame, AscensionArt.Iron);
                AscensionKit.Fill(card, "Border", AscensionArt.FrameInner, Alpha(AscensionArt.GoldDim, 0.8f));
                AscensionKit.Corners(card, AscensionArt.GoldDim, 30f, 2f);
            }
            // Only children present now are excluded from layout; rows that callers add later
            // still take part in whatever layout group they put on the card.
            foreach (Transform child in card)
            {
                child.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            }
            // Registered for the open cascade and for Fit scaling.
            Cards.Add(card);
            return card;
        }

        // The title sits on the plaque artwork when it is present, otherwise on
        // a card of its own with gold accents.

        private void BuildTitle()
        {
            Sprite plaque = AscensionAssets.Optional("va_plaque");
            RectTransform header;
            if (plaque)
            {
                header = AscensionKit.Rect(Window, "Title");
                header.anchorMin = header.anchorMax = header.pivot = new Vector2(0.5f, 1f);
                // Text area is 660×100, 48 units below the top edge; the plaque image may be
                // larger than this rect.
                header.sizeDelta = new Vector2(660f, 100f);
                header.anchoredPosition = new Vector2(0f, PlaqueDrop);
                Vector2 size = new Vector2(PlaqueWidth,
                    PlaqueWidth * plaque.rect.height / plaque.rect.width);
                Image badge = AscensionKit.Image(header, "Plaque", plaque, Color.white, size, Vector2.zero);
                badge.type = Image.Type.Simple;
                badge.preserveAspect = true;
                // The plaque header is a bare rect and not a Card, so it is added to Cards here by
                // hand.
                Cards.Add(header);
            }
            else
            {
                header = Card("Title", new Vector2(0.5f, 1f), new Vector2(640f, 84f),
                    new Vector2(0f, -16f));
                AscensionKit.Image(header, "AccentTop", AscensionArt.Fade, AscensionArt.Gold,
                    new Vector2(560f, 2f), new Vector2(0f, 40f));
                AscensionKit.Rule(header, 460f, Alpha(AscensionArt.Gold, 0.7f),
                    new Vector2(0f, -38f));
                foreach (float side in new[] { -1f, 1f })
                {
                    AscensionKit.Image(header, "GemGlow", AscensionArt.Glow, Alpha(AscensionArt.Gold, 0.35f),
                        new Vector2(60f, 60f), new Vector2(side * 320f, 0f));
                    AscensionKit.Image(header, "Gem", AscensionArt.Diamond, AscensionArt.Gold,
                        new Vector2(18f, 18f), new Vector2(side * 320f, 0f));
                }
            }

            TMP_Text titleText = AscensionKit.Title(header, "Name",
                AscensionKit.L("$va_title").ToUpperInvariant(), 36f, AscensionArt.Gold, 12f);
            // Title places its text inside a container, so the container is the rect that is
            // repositioned.
            RectTransform name = (RectTransform)titleText.transform.parent;
            name.anchorMin = name.anchorMax = new Vector2(0.5f, 0.5f);
            name.sizeDelta = new Vector2(600f, 46f);
            // Title and subtitle offsets differ slightly between the plaque and card versions to
            // fit each background.
            name.anchoredPosition = new Vector2(0f, plaque ? 11f : 10f);
            TMP_Text subtitle = AscensionKit.Text(header, "Subtitle", _subtitle.ToUpperInvariant(), 13f,
                AscensionArt.Grey, TextAlignmentOptions.Center, new Vector2(600f, 20f),
                new Vector2(0f, plaque ? -27f : -22f));
            subtitle.characterSpacing = 8f;
        }

        // ── layout ────────────────────────────────────────────────────────
        // Two side-by-side columns in one window: navigation on the left,
        // the live list on the right. Returns the columns still empty so the
        // windows fill them with their own rows.

        internal (RectTransform sidebar, RectTransform content, TMP_Text heading, ScrollRect scroll)
            Panels(float sideWidth, float mainWidth, float height, float gap, float offset)
        {
            // Both cards are anchored to the window centre; the sidebar's pivot moves to its right
            // edge and the main card's to its left, so each x offset marks one edge of the gap.
            // With widths 300 and 700 and a gap of 20, the sidebar spans -510…-210 and the main
            // card -190…510, centred as one pair.
            RectTransform sidebar = Card("Sidebar", new Vector2(0.5f, 0.5f),
                new Vector2(sideWidth, height),
                new Vector2(-(sideWidth + mainWidth) / 2f - gap / 2f + sideWidth, offset));
            sidebar.pivot = new Vector2(1f, 0.5f);
            AscensionKit.Column(sidebar.gameObject, 22, 10f);

            RectTransform main = Card("Main", new Vector2(0.5f, 0.5f),
                new Vector2(mainWidth, height),
                new Vector2(-(sideWidth + mainWidth) / 2f + gap / 2f + sideWidth, offset));
            main.pivot = new Vector2(0f, 0.5f);
            TMP_Text heading = AscensionKit.Text(main, "Heading", "", 22f,
                AscensionArt.Gold, TextAlignmentOptions.MidlineLeft);
            heading.characterSpacing = 4f;
            heading.fontStyle = FontStyles.Bold;
            RectTransform headingRect = heading.rectTransform;
            headingRect.anchorMin = new Vector2(0f, 1f);
            headingRect.anchorMax = Vector2.one;
            headingRect.pivot = new Vector2(0.5f, 1f);
            // Heading stretches across the top with 28 units inset on each side, is 56 tall and
            // sits 12 below the top edge.
            headingRect.sizeDelta = new Vector2(-56f, 56f);
            headingRect.anchoredPosition = new Vector2(0f, -12f);

            // Hairline brass rule under the heading.
            RectTransform rule = AscensionKit.Rect(main, "Rule");
            rule.anchorMin = rule.anchorMax = new Vector2(0.5f, 1f);
            rule.sizeDelta = Vector2.zero;
            rule.anchoredPosition = new Vector2(0f, -70f);
            AscensionKit.Rule(rule, mainWidth - 56f, AscensionArt.GoldDim);

            // Scroll area clipped with RectMask2D.
            RectTransform area = AscensionKit.Stretch(AscensionKit.Rect(main, "Area"));
            // The list area is inset 28 at each side, 22 from the bottom and 78 from the top,
            // leaving room for the heading and the rule at -70.
            area.offsetMin = new Vector2(28f, 22f);
            area.offsetMax = new Vector2(-28f, -78f);
            RectTransform viewport = AscensionKit.Stretch(AscensionKit.Rect(area, "Viewport"));
            viewport.gameObject.AddComponent<RectMask2D>();
            // A fully transparent image gives the viewport a raycast target, so the wheel and
            // drags register over empty parts of the list.
            viewport.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);
            // Content is pinned to the top and spans the full width; the ContentSizeFitter sets
            // its height from the rows' preferred size, and that height drives the scroll range.
            RectTransform content = AscensionKit.Rect(viewport, "Content");
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            AscensionKit.Column(content.gameObject, 0, 10f).padding = new RectOffset(2, 8, 2, 2);
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;

            AscensionScroll scroll = area.gameObject.AddComponent<AscensionScroll>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // Units moved per wheel notch; AscensionScroll turns this into a glide target.
            scroll.scrollSensitivity = 240f;
            // The sidebar and content are returned empty for each window to fill with its own
            // rows.
            return (sidebar, content, heading, scroll);
        }

        // ── navigation ────────────────────────────────────────────────────

        internal void Navigation(AscensionWindow current)
        {
            // Passives, Exploration and Compendium always get tabs; Requirements and Guilds only
            // when their features are active.
            Switch(AscensionWindow.Passives, current, "$va_passives",
                () => AscensionTree.Open(TreeKind.Combat), true);
            Switch(AscensionWindow.Exploration, current, "$va_exploration",
                () => AscensionTree.Open(TreeKind.Exploration), true);
            Switch(AscensionWindow.Requirements, current, "$va_req_title",
                AscensionRequirementWindow.Open, AscensionPlugin.RequirementsActive);
            Switch(AscensionWindow.Guilds, current, "$va_g_title",
                AscensionGuildWindow.Open, AscensionPlugin.GuildsActive);
            Switch(AscensionWindow.Compendium, current, "$va_compendium_title",
                AscensionCompendium.Open, true);
        }

        private void Switch(AscensionWindow window, AscensionWindow current, string title, Action open,
            bool shown)
        {
            // A hidden tab does not advance _switches, so the visible tabs stack with no gaps.
            if (!shown)
            {
                return;
            }
            AscensionButton tab = AscensionButton.Create(Window,
                AscensionKit.L(title), 190f, 42f, () => open());
            RectTransform rect = (RectTransform)tab.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 0.5f);
            // Tabs hang from the top-right corner 52 apart: the first at -108, the third at -212.
            rect.anchoredPosition = new Vector2(-22f, -108f - _switches++ * 52f);
            tab.Label.fontSize = 16f;
            // The tab of the window already open is shown but cannot be clicked.
            tab.Interactable = window != current;
            // Tabs join Cards, so they cascade in and are scaled by Fit through BaseScale.
            Cards.Add(rect);
        }

        // ── close button ──────────────────────────────────────────────────

        private void BuildClose()
        {
            // Uses the medal artwork when present, otherwise a drawn circle with a ring and a ×
            // label.
            Sprite medal = AscensionAssets.Optional("va_close");
            if (medal)
            {
                Image image = AscensionKit.Image(Window, "Close", medal,
                    new Color(0.88f, 0.88f, 0.88f, 1f), new Vector2(36f, 36f), Vector2.zero);
                image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(1f, 1f);
                image.rectTransform.anchoredPosition = new Vector2(-40f, -38f);
                image.raycastTarget = true;
                Image shine = AscensionKit.Image(image.transform, "Glow", AscensionArt.Glow,
                    Color.clear, new Vector2(60f, 60f), Vector2.zero);
                // Moved to the first sibling so the glow draws behind the medal.
                shine.transform.SetAsFirstSibling();
                AscensionPointer medalPointer = image.gameObject.AddComponent<AscensionPointer>();
                medalPointer.Enter = () =>
                {
                    image.color = Color.white;
                    shine.color = Alpha(AscensionArt.Gold, 0.22f);
                    // Hover enlarges relative to the configured UI scale, and Exit restores
                    // exactly that scale, so hovering does not undo Fit.
                    image.rectTransform.localScale = Vector3.one * 1.06f * AscensionPlugin.UIScale.Value;
                };
                medalPointer.Exit = () =>
                {
                    image.color = new Color(0.88f, 0.88f, 0.88f, 1f);
                    shine.color = Color.clear;
                    image.rectTransform.localScale = Vector3.one * AscensionPlugin.UIScale.Value;
                };
                medalPointer.Click = () => _closeAction();
                // The medal was placed raw, so its scale joins the scaled cards.
                Cards.Add(image.rectTransform);
                return;
            }

            Image close = AscensionKit.Image(Window, "Close", AscensionAssets.Circle,
                new Color(0.08f, 0.06f, 0.05f, 1f), new Vector2(32f, 32f), Vector2.zero);
            close.rectTransform.anchorMin = new Vector2(1f, 1f);
            close.rectTransform.anchorMax = new Vector2(1f, 1f);
            close.rectTransform.anchoredPosition = new Vector2(-40f, -38f);
            close.raycastTarget = true;
            Image ring = AscensionKit.Image(close.transform, "Ring", AscensionAssets.Ring, AscensionArt.GoldDim,
                new Vector2(34f, 34f), Vector2.zero);
            // The glyph is nudged up 1 unit inside the circle.
            TMP_Text label = AscensionKit.Text(close.transform, "Label", "×", 26f,
                AscensionArt.Gold, TextAlignmentOptions.Center, new Vector2(32f, 32f),
                new Vector2(0f, 1f));
            AscensionPointer pointer = close.gameObject.AddComponent<AscensionPointer>();
            pointer.Enter = () =>
            {
                ring.color = AscensionArt.Gold;
                label.color = AscensionArt.Parchment;
            };
            pointer.Exit = () =>
            {
                ring.color = AscensionArt.GoldDim;
                label.color = AscensionArt.Gold;
            };
            pointer.Click = () => _closeAction();
            Cards.Add(close.rectTransform);
        }

        internal TMP_Text Hint(string text)
        {
            // Footer line centred 30 units above the bottom edge; NoWrap keeps it on one line even
            // when it is wider than 1200.
            TMP_Text hint = AscensionKit.Body(AscensionKit.Text(Window, "Hint", text, 14f,
                Alpha(AscensionArt.Parchment, 0.8f), TextAlignmentOptions.Center));
            RectTransform rect = hint.rectTransform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
            rect.sizeDelta = new Vector2(1200f, 24f);
            rect.anchoredPosition = new Vector2(0f, 30f);
            hint.textWrappingMode = TextWrappingModes.NoWrap;
            Cards.Add(rect);
            return hint;
        }

        /// <summary>
        /// Rich-text string: the localised key label in gold, then the localised action text.
        /// </summary>
        internal static string Key(string key, string action)
        {
            return $"<color={AscensionArt.Hex(AscensionArt.Gold)}>{AscensionKit.L(key)}</color> " +
                   AscensionKit.L(action);
        }

        // ── the UI scale ──────────────────────────────────────────────────

        internal void Fit()
        {
            // Applied to every registered element each time the canvas layout changes.
            foreach (RectTransform rect in Cards)
            {
                if (!rect)
                {
                    continue;
                }
                if (rect.TryGetComponent(out AscensionButton button))
                {
                    // Buttons take the scale through BaseScale rather than a direct localScale
                    // write.
                    button.BaseScale = AscensionPlugin.UIScale.Value;
                }
                else
                {
                    rect.localScale = Vector3.one * AscensionPlugin.UIScale.Value;
                }
            }
        }
    }

    // A wheel tap glides toward a target instead of jumping.
    internal sealed class AscensionScroll : ScrollRect
    {
        private float _target;
        private float _last;
        private bool _gliding;
        private static readonly HashSet<AscensionScroll> Moving = new HashSet<AscensionScroll>();

        /// <summary>
        /// Replaces ScrollRect's instant wheel jump: it only moves a target, and Tick glides the
        /// content toward it.
        /// </summary>
        public override void OnScroll(UnityEngine.EventSystems.PointerEventData data)
        {
            if (!IsActive() || !content)
            {
                return;
            }
            // The clamp keeps the list within its content instead of letting it
            // slide past either edge.
            RectTransform rect = viewport ? viewport : (RectTransform)transform;
            // Content y runs from 0 at the top to max at the bottom: content 1000 tall in a 600
            // viewport gives max 400, and one notch down (scrollDelta.y = -1) from 100 targets
            // 340.
            float max = Mathf.Max(0f, content.rect.height - rect.rect.height);
            // During a glide, further notches add onto the pending target rather than the current
            // position, so quick taps add up.
            float from = _gliding ? _target : content.anchoredPosition.y;
            _target = Mathf.Clamp(from - data.scrollDelta.y * scrollSensitivity, 0f, max);
            if (!_gliding)
            {
                // _last records the position this glide last set, which lets Tick notice when
                // something else has moved the content.
                _last = content.anchoredPosition.y;
            }
            _gliding = true;
            Moving.Add(this);
        }

        /// <summary>Cancel the glide when a drag begins so the drag takes over.</summary>
        public override void OnBeginDrag(UnityEngine.EventSystems.PointerEventData data)
        {
            _gliding = false;
            base.OnBeginDrag(data);
        }

        /// <summary>
        /// Called once per frame; each scroll leaves the set once it settles or is interrupted.
        /// </summary>
        internal static void Tick()
        {
            if (Moving.Count == 0)
            {
                return;
            }
            float step = AscensionKit.Ease(14f);
            Moving.RemoveWhere(scroll =>
            {
                // Destroyed, disabled or emptied scrolls drop out, and a surviving one has its
                // glide flag cleared.
                if (!scroll || !scroll._gliding || !scroll.content || !scroll.isActiveAndEnabled)
                {
                    if (scroll)
                    {
                        scroll._gliding = false;
                    }
                    return true;
                }
                // Stopping ScrollRect's inertia keeps the built-in velocity from fighting the
                // glide.
                scroll.StopMovement();
                Vector2 position = scroll.content.anchoredPosition;
                // A move of more than a pixel away from what the glide last set means a drag or
                // scrollbar has moved the content, so the glide gives way.
                if (Mathf.Abs(position.y - scroll._last) > 1f)
                {
                    scroll._gliding = false;
                    return true;
                }
                float next = Mathf.Lerp(position.y, scroll._target, step);
                // Within half a unit the content snaps exactly onto the target and the glide ends.
                bool settled = Mathf.Abs(next - scroll._target) < 0.5f;
                scroll._last = settled ? scroll._target : next;
                scroll.content.anchoredPosition = new Vector2(position.x, scroll._last);
                if (settled)
                {
                    scroll._gliding = false;
                }
                return settled;
            });
        }
    }
}

/*
 * Adds admin console commands that change a player's level or reset or recalculate their
 * character, running them on the server and the target's client over Valheim RPCs. A command typed
 * in the console is parsed by Send, then checked by ServerCommand, either directly on a listen
 * host or after the client sends it to the server. ServerCommand resolves the player name. For a
 * remote target it stores a pending request in AdminRequests and sends an apply RPC. The target
 * applies the change and returns its new level, which ServerResult matches to the request before a
 * reply goes back to the admin. Tick must be called regularly on the server so unanswered requests
 * or requests to departed peers expire and are reported as failed.
 */
namespace VikingsAscension{
/// <summary>
/// Registers the command RPCs on every new connection, so each peer's handlers exist before any
/// command can arrive.
/// </summary>
[HarmonyPatch(typeof(ZNet),"OnNewConnection")]
static class AscensionAdminConnection{[HarmonyPostfix]static void Postfix(ZNetPeer peer)=>AscensionAdmin.Register(peer);}
[HarmonyPatch(typeof(Terminal),"InitTerminal")]
static class AscensionAdminTerminal
{
/// <summary>
/// The description key drops the leading "va_", so "va_level_add" looks up
/// "$va_cmd_desc_level_add".
/// </summary>
[HarmonyPostfix]
static void Postfix(){foreach(string command in AscensionAdmin.Commands)new Terminal.ConsoleCommand(command,AscensionKit.L("$va_cmd_desc_"+command.Substring(3)),AscensionAdmin.Send);}
}
static class AscensionAdmin
{
const string RpcCommand="VAsc_Admin_Command";
const string RpcApply="VAsc_Admin_Apply_2";
const string RpcResult="VAsc_Admin_Result_2";
const string RpcMessage="VAsc_Admin_Message";
static readonly AdminRequests Requests=new AdminRequests();
internal static readonly string[] Commands=["va_level_add","va_level_remove","va_level_set","va_character_reset","va_character_recalculate"];
/// <summary>
/// Admin id meaning the host's own console, so replies are printed locally instead of sent to a
/// peer.
/// </summary>
const long Local=0;
static string L(string key,params string[] words)=>AscensionKit.L(key,words);
internal static void Register(ZNetPeer peer)
{
if(ZNet.instance.IsServer()){
// Admin rights are checked on each call from the socket's host name, not once at connection time.
peer.m_rpc.Register<ZPackage>(RpcCommand,(rpc,package)=>ServerCommand(peer.m_uid,IsAdmin(rpc),package));
peer.m_rpc.Register<ZPackage>(RpcResult,(rpc,package)=>ServerResult(peer,package));
}
else
{
peer.m_rpc.Register<ZPackage>(RpcApply,(rpc,package)=>ClientApply(rpc,package));
// Messages are only shown when they come over the server's own RPC.
peer.m_rpc.Register<ZPackage>(RpcMessage,(rpc,package)=>{if(ZNet.instance.GetServerRPC()==rpc)ClientMessage(package);});
}
}
static bool IsAdmin(ZRpc rpc)=>ZNet.instance&&ZNet.instance.ListContainsId(ZNet.instance.m_adminList,rpc.GetSocket().GetHostName());
internal static void Send(Terminal.ConsoleEventArgs args)
{
ZNet world=ZNet.instance;
if(!world){Print(L("$va_cmd_noworld"));return;}
if(!TryParseCommand(args.Args,out string mode,out string targetName,out int amount))
{Print(L(IsCharacterMode(Mode(args[0]))?"$va_cmd_character_usage":"$va_cmd_usage",args[0]));return;}
ZPackage package=new ZPackage();package.Write(mode);package.Write(targetName);package.Write(amount);
// The package is rewound after writing so ServerCommand reads it from the start, as a received
// package would be read.
if(world.IsServer()){package.SetPos(0);ServerCommand(Local,true,package);}
else world.GetServerRPC()?.Invoke(RpcCommand,[package]);
}
static string Mode(string command)=>command switch
{
"va_level_add"=>"add",
"va_level_remove"=>"remove",
"va_level_set"=>"set",
"va_character_reset"=>"reset",
"va_character_recalculate"=>"recalculate",
_=>""
};
static bool IsCharacterMode(string mode)=>mode=="reset"||mode=="recalculate";
/// <summary>
/// For example "va_level_add Big Erik 5" gives mode "add", name "Big Erik" and amount 5. Character
/// modes take every word after the command as the name and leave amount at 0, which
/// IsValidOperation requires for them.
/// </summary>
static bool TryParseCommand(string[] arguments,out string mode,out string name,out int amount)
{
mode=arguments.Length==0?"":Mode(arguments[0]);name="";amount=0;
if(mode.Length==0||arguments.Length<2)return false;
if(IsCharacterMode(mode)){name=string.Join(" ",arguments.Skip(1));return !string.IsNullOrWhiteSpace(name);}
if(arguments.Length<3||!int.TryParse(arguments[arguments.Length-1],out amount))return false;
name=string.Join(" ",arguments.Skip(1).Take(arguments.Length-2));return !string.IsNullOrWhiteSpace(name);
}
static bool IsValidOperation(string mode,int amount,int maximumLevel)=>mode switch
{
"add" or "remove"=>amount>=1&&amount<=1000,
"set"=>amount>=1&&amount<=maximumLevel,
"reset" or "recalculate"=>amount==0,
_=>false
};
static void ServerCommand(long admin,bool isAdmin,ZPackage package)
{
if(!isAdmin){Reply(admin,"$va_cmd_notadmin");return;}
// Oversized packages or packages with trailing bytes are dropped without any reply.
if(package.Size()>1024)return;
string mode=package.ReadString(),name=package.ReadString().Trim();int amount=package.ReadInt();
if(package.GetPos()!=package.Size())return;
// Used only to show the allowed upper bound in the error message: the level cap for "set", 1000
// for add and remove.
int maximumLevel=mode=="set"?AscensionPlugin.Experience.MaxLevel:1000;
if(!IsValidOperation(mode,amount,AscensionPlugin.Experience.MaxLevel)||name.Length==0||name.Length>64)
{
if(IsCharacterMode(mode))ReplyFailed(admin,name,mode);
else Reply(admin,"$va_cmd_invalid",maximumLevel.ToString());
return;
}
List<KeyValuePair<string,ZNetPeer>> targets=Targets();
// An exact case-insensitive name wins first. Otherwise names are matched by prefix, so "er"
// matching both "Erik" and "Eric" is reported as ambiguous rather than guessed.
List<KeyValuePair<string,ZNetPeer>> matches=targets.Where(target=>string.Equals(target.Key,name,StringComparison.OrdinalIgnoreCase)).ToList();
if(matches.Count==0)matches=targets.Where(target=>target.Key.StartsWith(name,StringComparison.OrdinalIgnoreCase)).ToList();
if(matches.Count==0){Reply(admin,"$va_cmd_notfound",name);return;}
if(matches.Count>1){Reply(admin,"$va_cmd_ambiguous",string.Join(", ",matches.Select(match=>match.Key)));return;}
KeyValuePair<string,ZNetPeer> target=matches[0];
// A null peer marks the host's own player, which is changed in place with no request round trip.
if(target.Value==null){int level=Apply(mode,amount);ReplyResult(admin,target.Key,mode,level);return;}
string id=Requests.Add(admin,target.Value,target.Key,mode,DateTime.UtcNow);
// An empty id means the pending table is full at 256 entries.
if(id.Length==0){ReplyFailed(admin,target.Key,mode);return;}
ZPackage apply=new ZPackage();apply.Write(id);apply.Write(mode);apply.Write(amount);
target.Value.m_rpc.Invoke(RpcApply,[apply]);Reply(admin,"$va_cmd_sent",target.Key);
}
static List<KeyValuePair<string,ZNetPeer>> Targets()
{
List<KeyValuePair<string,ZNetPeer>> values=new List<KeyValuePair<string,ZNetPeer>>();
foreach(ZNetPeer peer in ZNet.instance.GetConnectedPeers())if(!string.IsNullOrEmpty(peer.m_playerName))values.Add(new KeyValuePair<string,ZNetPeer>(peer.m_playerName,peer));
Player local=Player.m_localPlayer;
// On a listen host the local player is not among connected peers, so it is added with a null peer.
if(!ZNet.instance.IsDedicated()&&local)values.Add(new KeyValuePair<string,ZNetPeer>(local.GetPlayerName(),null));
return values;
}
static void ServerResult(ZNetPeer peer,ZPackage package)
{
// The result is accepted only while this peer is still the registered peer for its uid. The
// reported level must also fall within 0 to the level cap.
if(ZNet.instance.GetPeer(peer.m_uid)!=peer||package.Size()>128)return;
string id=package.ReadString();int level=package.ReadInt();
if(package.GetPos()!=package.Size()||level<0||level>AscensionPlugin.Experience.MaxLevel||!Requests.Complete(id,peer,DateTime.UtcNow,out AdminRequest request))return;
ReplyResult(request.Admin,request.Name,request.Mode,level);
}
internal static void Tick()
{
if(!ZNet.instance||!ZNet.instance.IsServer()){Requests.Clear();return;}
// A request is reported as failed once it passes its deadline or its peer is no longer ready or no
// longer the current peer for its uid.
foreach(AdminRequest request in Requests.Expire(DateTime.UtcNow,value=>value is ZNetPeer peer&&peer.IsReady()&&ZNet.instance.GetPeer(peer.m_uid)==peer))ReplyFailed(request.Admin,request.Name,request.Mode);
}
internal static void Clear()=>Requests.Clear();
static void ClientApply(ZRpc rpc,ZPackage package)
{
if(ZNet.instance.GetServerRPC()!=rpc||package.Size()>128)return;
string id=package.ReadString(),mode=package.ReadString();int amount=package.ReadInt();
// A valid id is exactly 32 characters, the length of the GUID "N" format produced by
// AdminRequests.Add.
if(package.GetPos()!=package.Size()||id.Length!=32||!IsValidOperation(mode,amount,AscensionPlugin.Experience.MaxLevel))return;
int level=Apply(mode,amount);ZPackage reply=new ZPackage();reply.Write(id);reply.Write(level);rpc.Invoke(RpcResult,[reply]);
}
/// <summary>
/// Returns the resulting level, or 0 when a reset or recalculate cannot run. For example, a current
/// level of 10 with "remove 3" calls SetLevel(7).
/// </summary>
static int Apply(string mode,int amount)
{
if(mode=="reset"){if(!AscensionProgression.ResetCharacter())return 0;Print(L("$va_cmd_character_reset_applied"));return AscensionProgression.Level;}
if(mode=="recalculate"){if(!AscensionProgression.Ready)return 0;AscensionProgression.Reload();AscensionUI.Rebuild();Print(L("$va_cmd_character_recalculate_applied"));return AscensionProgression.Level;}
int current=AscensionProgression.Level;
int result=AscensionProgression.SetLevel(mode=="add"?current+amount:mode=="remove"?current-amount:amount);
if(result>0&&MessageHud.instance)MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,L("$va_cmd_changed",result.ToString()),0,null,false,true);
return result;
}
static void ReplyResult(long admin,string name,string mode,int level)
{
// A level of zero or below is treated as failure, covering Apply returning 0 and any non-positive
// SetLevel result.
if(level<=0){ReplyFailed(admin,name,mode);return;}
if(mode=="reset")Reply(admin,"$va_cmd_character_reset_done",name);
else if(mode=="recalculate")Reply(admin,"$va_cmd_character_recalculate_done",name,level.ToString());
else Reply(admin,"$va_cmd_done",name,level.ToString());
}
static void ReplyFailed(long admin,string name,string mode)=>Reply(admin,IsCharacterMode(mode)?"$va_cmd_character_failed":"$va_cmd_failed",name);
static void Reply(long admin,string key,params string[] words)
{
if(admin==Local){Print(L(key,words));return;}
ZNetPeer peer=ZNet.instance.GetPeer(admin);if(peer==null)return;
// Sent as key, word count and words, the layout ClientMessage reads back. A reply to a peer that
// has disconnected is dropped.
ZPackage package=new ZPackage();package.Write(key);package.Write(words.Length);foreach(string word in words)package.Write(word);
peer.m_rpc.Invoke(RpcMessage,[package]);
}
static void ClientMessage(ZPackage package)
{
// Only this mod's command keys with at most four words are printed, so a message cannot trigger
// arbitrary localisation keys.
string key=package.ReadString();int count=package.ReadInt();if(!key.StartsWith("$va_cmd_")||count<0||count>4)return;
string[] words=new string[count];for(int index=0;index<count;index++)words[index]=package.ReadString();
Print(L(key,words));
}
static void Print(string text){if(Console.instance)Console.instance.Print(text);}
}
sealed class AdminRequests
{
readonly Dictionary<string,AdminRequest> _pending=new Dictionary<string,AdminRequest>();
/// <summary>
/// Each request expires 30 seconds after it is added. At most 256 can be pending, and an empty id
/// is returned when full.
/// </summary>
internal string Add(long admin,object peer,string name,string mode,DateTime now){if(_pending.Count>=256)return "";string id=Guid.NewGuid().ToString("N");_pending.Add(id,new AdminRequest{Admin=admin,Peer=peer,Name=name,Mode=mode,Expires=now.AddSeconds(30)});return id;}
/// <summary>
/// A mismatched peer or an expired entry is rejected but left in place, and Expire removes it
/// later.
/// </summary>
internal bool Complete(string id,object peer,DateTime now,out AdminRequest request){if(!_pending.TryGetValue(id,out request)||request.Peer!=peer){request=null;return false;}if(request.Expires<=now){request=null;return false;}_pending.Remove(id);return true;}
/// <summary>
/// Stale entries are collected into a list before removal so the dictionary is not changed while it
/// is being enumerated.
/// </summary>
internal List<AdminRequest> Expire(DateTime now,Func<object,bool> online){List<KeyValuePair<string,AdminRequest>> stale=_pending.Where(pair=>pair.Value.Expires<=now||!online(pair.Value.Peer)).ToList();foreach(KeyValuePair<string,AdminRequest> pair in stale)_pending.Remove(pair.Key);return stale.Select(pair=>pair.Value).ToList();}
internal void Clear()=>_pending.Clear();
}
sealed class AdminRequest
{
/// <summary>
/// Admin peer uid, or 0 for the host console.
/// </summary>
internal long Admin;
/// <summary>
/// Compared by reference against the peer that answers, so a result from any other peer is
/// rejected.
/// </summary>
internal object Peer;
internal string Name="",Mode="";
internal DateTime Expires;
}
}

/*
 * Adds rune effects to the local player's equipment through Harmony patches on game methods, plus
 * evolution stone tiers and glow effects on dropped items. A per-frame hook on the player drives
 * the wear logic, which every quarter second refunds part of the durability lost, adds
 * self-repair, and records each item's durability for the next pass. A prefix on durability drain
 * can restore an item that would break, limited by a cooldown stored on the item. Other patches
 * scale max durability and weight, keep some items on death, and attach a ground glow when a drop
 * starts.
 */
namespace VikingsAscension
{
/// <summary>
/// Runs after every player update but acts only for the local player, so wear and challenge logic
/// tick once per frame on this client.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.Update))]
internal static class AscensionRuneWearTick
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        AscensionRuneWear.Tick();
        AscensionRuneChallenge.Tick(__instance);
    }
}

internal static class AscensionRuneWear
{
    /// <summary>
    /// Durability each rune-bearing item had at the end of the previous pass, used to measure what
    /// was lost since then.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData, float> Last = new();
    private const float Interval = .25f;
    private static float _elapsed;

    internal static void Tick()
    {
        var player = Player.m_localPlayer;
        // Clearing on death or when the add-on is disabled stops old durability values from
        // counting as losses later.
        if (!player || player.IsDead() || !AscensionPlugin.Enabled.Value) {
            Last.Clear();
            return;
        }
        // Runs every frame, before the quarter-second gate below.
        AscensionRunePowers.ResetAirJump(player);
        _elapsed += Time.deltaTime;
        if (_elapsed < Interval) return;
        // Uses the real elapsed time, not the interval constant, so repair follows time even when
        // a frame overshoots the gate.
        var interval = _elapsed;
        _elapsed = 0;
        var items = player.GetInventory().GetEquippedItems();
        // Past 32 entries the whole history is dropped, so items get no resilience refund for one
        // pass.
        if (Last.Count > 32) Last.Clear();
        foreach (var item in items) {
            var runes = AscensionRunes.Read(item);
            if (!item.m_shared.m_useDurability || runes.Count == 0) {
                Last.Remove(item);
                continue;
            }

            var max = item.GetMaxDurability();
            // Refunds a percentage of the loss since the last pass, e.g. 100 before, 90 now, value
            // 30 gives +3, so 93.
            if (Last.TryGetValue(item, out var before) && item.m_durability < before &&
                AscensionRunes.Enabled(AscensionRunes.Resilience) && runes.TryGetValue(AscensionRunes.Resilience, out var resilience))
                item.m_durability += (before - item.m_durability) * AscensionRunes.Value(AscensionRunes.Resilience, resilience) / 100;
            // Repairs a percentage of max durability per minute, scaled by elapsed seconds: max
            // 200, value 6, 0.25 s gives 200*6/100*0.25/60 = 0.05.
            if (AscensionRunes.Enabled(AscensionRunes.SelfRepair) && runes.TryGetValue(AscensionRunes.SelfRepair, out var repair))
                item.m_durability += max * AscensionRunes.Value(AscensionRunes.SelfRepair, repair) / 100 * interval / 60;
            item.m_durability = Mathf.Clamp(item.m_durability, 0, max);
            // Records the value after the refund and repair, so the next pass counts only new
            // loss.
            Last[item] = item.m_durability;
        }
    }

    /// <summary>
    /// Returns true only when the item has a last stand rune, this drain would take it to zero or
    /// below, the restore amount is positive, and the cooldown has passed. It then sets durability
    /// to a share of max, stores the network time in ticks on the item, and shows a message.
    /// </summary>
    internal static bool PreventBreak(Player player, ItemDrop.ItemData item, float drain)
    {
        var level = AscensionRunes.Level(item, AscensionRunes.LastStand);
        if (level == 0 || !ZNet.instance || item.m_durability - drain > 0) return false;
        var restored = item.GetMaxDurability() * AscensionRunes.Value(AscensionRunes.LastStand, level) / 100;
        if (restored <= 0) return false;
        var now = ZNet.instance.GetTime().Ticks;
        // A missing or unreadable timestamp, or one ahead of this world's clock, counts as no
        // earlier use, so the rune can fire.
        if (item.m_customData.TryGetValue(AscensionRunes.LastStandKey, out var text) &&
            long.TryParse(text, out var last) && last <= now &&
            TimeSpan.FromTicks(now - last).TotalMinutes < AscensionRunes.LastStandCooldownMinutes(level)) return false;
        item.m_durability = restored;
        item.m_customData[AscensionRunes.LastStandKey] = now.ToString(CultureInfo.InvariantCulture);
        // Updates the wear record so the next pass does not count the jump back up.
        Last[item] = restored;
        player.Message(MessageHud.MessageType.TopLeft, AscensionKit.L("$va_rune_laststand_used", AscensionKit.L(item.m_shared.m_name)));
        return true;
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DrainEquipedItemDurability))]
internal static class AscensionRuneBreakProtection
{
    /// <summary>
    /// Returning false skips the game's drain for this call, which is how a rescued item avoids
    /// breaking.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, float dt)
    {
        if (__instance != Player.m_localPlayer || item == null) return true;
        // Computes the amount this call would drain, so PreventBreak can test whether it reaches
        // zero.
        var drain = item.m_shared.m_durabilityDrain * dt * Game.m_durabilityRate;
        return !AscensionRuneWear.PreventBreak((Player)__instance, item, drain);
    }
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability),
    new[] { typeof(int) })]
internal static class AscensionRuneDurability
{
    [HarmonyPostfix]
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
    {
        var level = AscensionRunes.Level(__instance, AscensionRunes.Durability);
        // A durability rune value of 25 multiplies max durability by 1.25.
        if (level > 0) __result *= 1 + AscensionRunes.Value(AscensionRunes.Durability, level) / 100;
    }
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight))]
internal static class AscensionRuneWeight
{
    internal static float Factor(ItemDrop.ItemData item)
    {
        var level = AscensionRunes.Level(item, AscensionRunes.Lightness);
        // Value 40 gives a factor of 0.6; Clamp01 keeps values over 100 at zero weight, not
        // negative.
        return level <= 0 ? 1 : Mathf.Clamp01(1 - AscensionRunes.Value(AscensionRunes.Lightness, level) / 100);
    }

    [HarmonyPostfix]
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result) =>
        __result *= Factor(__instance);
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetNonStackedWeight))]
internal static class AscensionRuneSingleWeight
{
    [HarmonyPostfix]
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result) =>
        __result *= AscensionRuneWeight.Factor(__instance);
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveInventoryToGrave))]
internal static class AscensionRuneSoulbound
{
    /// <summary>
    /// Before the grave gets the inventory, each soulbound item rolls once; Random.value*100 below
    /// the rune value keeps it, so value 25 gives a 25% chance. Kept items are taken out so they
    /// stay out of the grave.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(Inventory original, out List<ItemDrop.ItemData> __state)
    {
        __state = null;
        if (!Player.m_localPlayer || original != Player.m_localPlayer.GetInventory()) return;
        // Iterates a copy because items are removed from the list inside the loop.
        foreach (var item in original.m_inventory.ToList()) {
            var level = AscensionRunes.Level(item, AscensionRunes.Soulbound);
            if (level <= 0 || UnityEngine.Random.value * 100 >= AscensionRunes.Value(AscensionRunes.Soulbound, level)) continue;
            (__state ??= []).Add(item);
            original.m_inventory.Remove(item);
        }
    }

    [HarmonyPostfix]
    private static void Postfix(Inventory original, List<ItemDrop.ItemData> __state)
    {
        if (__state == null) return;
        // Puts the kept items back after the transfer, then raises the inventory change so the UI
        // and listeners refresh.
        original.m_inventory.AddRange(__state);
        original.Changed(partial: false, force: false);
        if (Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                AscensionKit.L("$va_rune_soulbound_kept", __state.Count.ToString()));
    }
}

/// <summary>
/// Evolution stone tiers 1 to 8: prefab, id and effect names, parsing a tier from text, enable
/// flags, and refine costs read from config and cached per ObjectDB instance.
/// </summary>
internal static class AscensionEvolutionStones
{
    internal const int Count = 8;
    private const string Prefix = "va_evolution_stone_";
    private const string IdPrefix = "stone_";
    private static ObjectDB _costDatabase;
    /// <summary>
    /// One cost slot per tier that can be refined, 1 to 7; tier 8 has no entry and RefineCost
    /// returns null for it.
    /// </summary>
    private static readonly Piece.Requirement[][] Costs = new Piece.Requirement[Count - 1][];
    /// <summary>
    /// Only used as the upper limit in StonesLost.
    /// </summary>
    internal const int Refined = 3;
    internal static readonly string[] DefaultBiomes =
        ["Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth"];

    internal static string Prefab(int tier) => Prefix + tier.ToString(CultureInfo.InvariantCulture);
    internal static string Id(int tier) => IdPrefix + tier.ToString(CultureInfo.InvariantCulture);
    internal static string Effect(int tier) => "va_evolution_fx_" + tier.ToString(CultureInfo.InvariantCulture);
    internal static string Name(int tier) => "Evolution Stone +" + tier.ToString(CultureInfo.InvariantCulture);
    internal static int TierOfId(string id) => Parse(id, IdPrefix);

    internal static int Tier(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null) return 0;
        // Prefers the drop prefab name and falls back to the item's name without its leading $,
        // e.g. va_evolution_stone_3 gives tier 3.
        var text = item.m_dropPrefab
            ? item.m_dropPrefab.name
            : item.m_shared.m_name.TrimStart('$');
        return Parse(text, Prefix);
    }

    internal static void ResetCosts()
    {
        // Clearing the cached database makes the next RefineCost call parse every cost entry
        // again.
        _costDatabase = null;
        AscensionRunes.Invalidate();
    }

    internal static float RefineChance(int tier) =>
        AscensionPlugin.StoneRefineChance.TryGetValue(tier, out var value) ? value.Value : 0;

    internal static int StonesLost() =>
        Math.Min(AscensionPlugin.StonesLostOnFailure.Value, Refined);

    internal static Piece.Requirement[] RefineCost(int tier)
    {
        if (tier < 1 || tier >= Count || !ObjectDB.instance) return null;
        // Costs are parsed again whenever the ObjectDB instance changes, because the parsed
        // requirements depend on that database.
        if (_costDatabase != ObjectDB.instance) {
            _costDatabase = ObjectDB.instance;
            for (var i = 0; i < Costs.Length; i++) {
                var entry = AscensionPlugin.StoneRefineCost[i + 1];
                var text = entry.Value.Trim();
                // An empty entry or "disabled" stores null, which callers receive as no refine
                // cost for that tier.
                Costs[i] = text.Length == 0 || text.Equals("disabled", StringComparison.OrdinalIgnoreCase) ? null :
                    AscensionCosts.Parse(_costDatabase, text, "EvolutionStone" + (i + 1) + "Cost");
            }
        }

        // Tier 1 maps to slot 0, built from config entry 1.
        return Costs[tier - 1];
    }

    internal static bool Enabled(int tier) =>
        AscensionPlugin.Enabled.Value && tier is >= 1 and <= Count &&
        AscensionPlugin.StoneEnabled.TryGetValue(tier, out var value) && value.Value;

    private static int Parse(string text, string prefix)
    {
        // NumberStyles.None rejects signs and spaces, so "stone_+3" or "stone_ 3" give 0, the same
        // as a missing prefix.
        if (!text.StartsWith(prefix) || !int.TryParse(text.Substring(prefix.Length), NumberStyles.None,
                CultureInfo.InvariantCulture, out var value)) return 0;
        // Values outside 1 to 8 also give 0, e.g. "stone_9".
        return value is < 1 or > Count ? 0 : value;
    }
}

/// <summary>
/// Moves the glow to its dropped item's position every frame with no rotation, and destroys itself
/// once the item is gone.
/// </summary>
internal sealed class AscensionRuneGlow : MonoBehaviour
{
    internal Transform Target;

    private void LateUpdate()
    {
        if (!Target) {
            Destroy(gameObject);
            return;
        }
        transform.SetPositionAndRotation(Target.position, Quaternion.identity);
    }
}

internal static class AscensionRuneGround
{
    private const string GlowName = "VAsc_GroundGlow";

    internal static void Attach(ItemDrop drop)
    {
        // Skips batch mode and drops whose network view is no longer valid.
        if (Application.isBatchMode || !drop || drop.m_itemData == null) return;
        if (drop.m_nview && !drop.m_nview.IsValid()) return;
        var effect = Effect(drop.m_itemData);
        if (effect == null) return;
        var prefab = AscensionAssets.Prefab(effect);
        if (!prefab) return;
        // The instance is not parented to the drop, so the AscensionRuneGlow component makes it
        // follow the drop.
        var instance = UnityEngine.Object.Instantiate(prefab, drop.transform.position, Quaternion.identity);
        instance.name = GlowName;
        instance.AddComponent<AscensionRuneGlow>().Target = drop.transform;
    }

    /// <summary>
    /// Picks one effect by priority: a rune item's own effect, then a stone tier effect, then a
    /// rarity effect, else null for no glow.
    /// </summary>
    private static string Effect(ItemDrop.ItemData item)
    {
        var name = item.m_shared.m_name;
        // Strips the leading $ from the item name before looking up the rune key.
        if (name.StartsWith("$va_rune_") && AscensionRunes.ByPrefab.TryGetValue(name.Substring(1), out var key))
            return "va_rune_fx_" + key;
        var tier = AscensionEvolutionStones.Tier(item);
        if (tier > 0) return AscensionEvolutionStones.Effect(tier);
        var rarity = AscensionRunes.Grade(item);
        return rarity <= 0 ? null : "va_rarity_fx_" + rarity;
    }
}

[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Start))]
internal static class AscensionRuneGroundStart
{
    [HarmonyPostfix]
    private static void Postfix(ItemDrop __instance) => AscensionRuneGround.Attach(__instance);
}
}
