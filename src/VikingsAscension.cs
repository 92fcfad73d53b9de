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
        private string Subtitle = "";
        /// <summary>
        /// Invoked by the close button and by DeferOpen; it starts as a no-op and Create replaces
        /// it.
        /// </summary>
        private Action CloseAction = () => { };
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
            screen.Subtitle = subtitle;
            screen.CloseAction = close;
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
                card.anchoredPosition += new Vector2(0f, -14f);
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
                _active.CloseAction();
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
                card.anchoredPosition = rest + new Vector2(0f, -14f * (1f - u));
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
            // Anchored across the full width at one edge with the pivot on that edge, so the
            // 220-unit band grows into the window.
            shade.pivot = new Vector2(0.5f, anchor.y);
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
            TMP_Text subtitle = AscensionKit.Text(header, "Subtitle", Subtitle.ToUpperInvariant(), 13f,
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
                AscensionPointer pointer = image.gameObject.AddComponent<AscensionPointer>();
                pointer.Enter = () =>
                {
                    image.color = Color.white;
                    shine.color = Alpha(AscensionArt.Gold, 0.22f);
                    // Hover enlarges relative to the configured UI scale, and Exit restores
                    // exactly that scale, so hovering does not undo Fit.
                    image.rectTransform.localScale = Vector3.one * 1.06f * AscensionPlugin.UIScale.Value;
                };
                pointer.Exit = () =>
                {
                    image.color = new Color(0.88f, 0.88f, 0.88f, 1f);
                    shine.color = Color.clear;
                    image.rectTransform.localScale = Vector3.one * AscensionPlugin.UIScale.Value;
                };
                pointer.Click = () => CloseAction();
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
            pointer.Click = () => CloseAction();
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
