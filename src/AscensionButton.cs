/*
 * The stone button every window uses: a plaque with an iron frame and a coloured border, a glow
 * behind it and a centred bold label in the accent colour. AscensionPointer forwards hover and
 * left clicks; a click plays the interface click and runs the action, unless the button is not
 * interactable, in which case it is dimmed and ignores the pointer. The static Tick, driven from
 * the Hud once per frame, eases each live button's hover glow and scale and pulses the ones marked
 * Pulse. BaseScale is the configured UI scale that the hover growth multiplies.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VikingsAscension;

internal sealed class AscensionButton : MonoBehaviour
{
    internal TMP_Text Label = null!;
    /// <summary>
    /// Coloured border drawn over the frame. Create gives it the dim gold; callers may recolour it
    /// (a selected tab turns it parchment) and the button never overwrites it.
    /// </summary>
    internal Image Border = null!;
    /// <summary>
    /// While set and interactable, the glow breathes to draw the eye to the button.
    /// </summary>
    internal bool Pulse;
    /// <summary>
    /// Resting scale; Tick sets localScale to this times the hover growth, so the UI scale and the
    /// hover never overwrite each other.
    /// </summary>
    internal float BaseScale = 1f;

    private static readonly List<AscensionButton> Live = new List<AscensionButton>();
    private Image _glow = null!;
    private CanvasGroup _group = null!;
    private Action _click = () => { };
    private Color _accent;
    private bool _interactable = true;
    private bool _hover;
    /// <summary>
    /// Eased hover amount from 0 to 1.
    /// </summary>
    private float _lift;

    internal bool Interactable
    {
        get => _interactable;
        set { _interactable = value; Paint(); }
    }

    /// <summary>
    /// Width and height are also the button's preferred layout size, so it keeps them in rows and
    /// columns. The accent colours the label and the glow and defaults to gold.
    /// </summary>
    internal static AscensionButton Create(
        Transform parent, string text, float width, float height, Action click, Color? accent = null)
    {
        RectTransform rect = AscensionKit.Rect(parent, "Button", new Vector2(width, height), Vector2.zero);
        AscensionKit.Layout(rect, height, width);
        AscensionButton button = rect.gameObject.AddComponent<AscensionButton>();
        button._click = click;
        button._accent = accent ?? AscensionArt.Gold;
        button._group = rect.gameObject.AddComponent<CanvasGroup>();
        // The glow spills 14 units past the plaque and stays clear until hovered or pulsing.
        button._glow = AscensionKit.Fill(rect, "Glow", AscensionArt.Glow, Color.clear, -14f);
        (Image fill, Image border) = AscensionKit.Plaque(rect, new Color(0.1f, 0.08f, 0.06f, 0.96f),
            AscensionArt.GoldDim, false, 2f);
        // The base is the only raycast target, so the whole plaque takes the pointer.
        fill.raycastTarget = true;
        button.Border = border;
        button.Label = AscensionKit.Text(rect, "Label", text, 18f, button._accent, TextAlignmentOptions.Center);
        AscensionKit.Stretch(button.Label.rectTransform, 6f);
        button.Label.fontStyle = FontStyles.Bold;
        button.Label.textWrappingMode = TextWrappingModes.NoWrap;
        AscensionPointer pointer = rect.gameObject.AddComponent<AscensionPointer>();
        pointer.Enter = () => button._hover = true;
        pointer.Exit = () => button._hover = false;
        pointer.Click = button.Press;
        button.Paint();
        return button;
    }

    internal void SetText(string text) => Label.text = text;

    /// <summary>
    /// Sets both whether the button can be pressed and its accent, which recolours the label.
    /// </summary>
    internal void SetState(bool interactable, Color accent)
    {
        _accent = accent;
        Interactable = interactable;
    }

    private void Press()
    {
        if (!_interactable) return;
        AscensionAudio.Play("SkillTree_Click");
        _click();
    }

    private void Paint()
    {
        if (!Label) return;
        Label.color = _accent;
        // A disabled button is dimmed as a whole and lets the pointer through.
        _group.alpha = _interactable ? 1f : 0.45f;
        _group.interactable = _group.blocksRaycasts = _interactable;
        if (!_interactable) _hover = false;
    }

    private void Awake() => Live.Add(this);

    private void OnDestroy() => Live.Remove(this);

    private void OnDisable()
    {
        // A hidden button starts unhovered and at rest when it shows again.
        _hover = false;
        _lift = 0f;
        transform.localScale = Vector3.one * BaseScale;
    }

    /// <summary>
    /// Must be called once per frame; only buttons active in the hierarchy are animated.
    /// </summary>
    internal static void Tick()
    {
        if (Live.Count == 0) return;
        float step = AscensionKit.Ease(14f);
        // The pulse swings from 0 to 1 and back about every 1.6 seconds.
        float pulse = (Mathf.Sin(Time.unscaledTime * 4f) + 1f) * 0.5f;
        for (int i = Live.Count - 1; i >= 0; i--)
        {
            AscensionButton button = Live[i];
            if (!button)
            {
                Live.RemoveAt(i);
                continue;
            }
            if (!button.gameObject.activeInHierarchy) continue;
            button._lift = Mathf.Lerp(button._lift, button._hover && button._interactable ? 1f : 0f, step);
            // Hover grows the button by up to 4%.
            button.transform.localScale = Vector3.one * button.BaseScale * (1f + 0.04f * button._lift);
            float glow = 0.28f * button._lift;
            if (button.Pulse && button._interactable) glow = Mathf.Max(glow, 0.1f + 0.2f * pulse);
            Color accent = button._accent;
            button._glow.color = new Color(accent.r, accent.g, accent.b, glow);
            button.Label.color = Color.Lerp(accent, AscensionArt.Parchment, 0.35f * button._lift);
        }
    }
}
