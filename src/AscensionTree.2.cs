/*
 * Turns pointer input on the star map into calls on AscensionTree, and moves and scales the map
 * content under its viewport. Each star's input component forwards enter, exit and left or right
 * clicks with its Node. The origin's component forwards only hover, passing its own RectTransform
 * as the anchor. In the view, a drag shifts Content at once, while a wheel turn only records a
 * target zoom and the map point under the cursor. Tick, called each frame from outside, eases
 * toward that target, Recenter resets zoom and position, and every move ends in Clamp.
 */
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VikingsAscension;

/// <summary>Lower seal: places one point in the shared constellation.</summary>
internal sealed class AscensionNodeInput : MonoBehaviour, IPointerEnterHandler,
    IPointerExitHandler, IPointerClickHandler
{
    /// <summary>
    /// Each forwarded event passes this exact node to AscensionTree.
    /// </summary>
    internal PassiveNode Node;

    public void OnPointerEnter(PointerEventData data) => AscensionTree.Enter(Node);
    public void OnPointerExit(PointerEventData data) => AscensionTree.Exit(Node);

    public void OnPointerClick(PointerEventData data)
    {
        // Left maps to false and right to true; middle and other buttons are ignored.
        if (data.button == PointerEventData.InputButton.Left) AscensionTree.Click(Node, false);
        else if (data.button == PointerEventData.InputButton.Right)
            AscensionTree.Click(Node, true);
    }
}

/// <summary>Hover only — no click, so the seat's origin seal can never be stood up.</summary>
internal sealed class AscensionOriginInput : MonoBehaviour, IPointerEnterHandler,
    IPointerExitHandler
{
    public void OnPointerEnter(PointerEventData data) =>
        AscensionTree.EnterOrigin((RectTransform)transform);

    public void OnPointerExit(PointerEventData data) => AscensionTree.ExitOrigin();
}

/// <summary>
/// Pan and zoom: drag to move, scroll the wheel to zoom toward the cursor.
/// </summary>
internal sealed class AscensionTreeView : MonoBehaviour, IDragHandler, IScrollHandler
{
    internal RectTransform Content;
    /// <summary>
    /// Half-extent of the map in content units: Recenter fits twice this into the viewport's
    /// shorter side, and Clamp bounds panning by it.
    /// </summary>
    internal float Radius = 400f;
    /// <summary>
    /// _zoom is the scale applied now and _target the scale it eases toward. _pointer is the cursor
    /// in viewport space, and _anchor is the map point under it at scale 1.
    /// </summary>
    private float _zoom = 1f, _minZoom = 0.5f, _target = 1f;
    private Vector2 _pointer, _anchor;
    private bool _zooming;

    // Deliberately close to the fit zoom: this grid is meant to be read at a glance.
    private const float MaxZoom = 2.2f;

    private RectTransform Viewport => (RectTransform)transform;

    public void OnDrag(PointerEventData data)
    {
        Camera cam = data.pressEventCamera;
        // Both the current and the previous cursor positions are converted into viewport space, so
        // the move is in viewport units; if either conversion fails, the drag is dropped.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(Viewport, data.position, cam,
                out Vector2 now) ||
            !RectTransformUtility.ScreenPointToLocalPointInRectangle(Viewport, data.position -
                data.delta, cam, out Vector2 then))
            return;
        Content.anchoredPosition += now - then;
        Clamp();
        // A drag during a zoom ease must refresh the anchor from the new position, or the next
        // Tick would rebuild the position from the old anchor and undo the drag.
        if (_zooming) _anchor = (_pointer - Content.anchoredPosition) / _zoom;
    }

    public void OnScroll(PointerEventData data)
    {
        if (Mathf.Approximately(data.scrollDelta.y, 0f)) return;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(Viewport, data.position,
                data.enterEventCamera, out Vector2 at)) return;
        // Zoom toward point under the cursor: the map point beneath it stays beneath it.
        _pointer = at;
        // Example: cursor at (100, 0), content at (20, 0) and zoom 2 give anchor (40, 0); at zoom
        // 4, Tick puts content at 100 - 160 = -60 before Clamp, so map point 40 stays at 100.
        _anchor = (at - Content.anchoredPosition) / _zoom;
        float before = _target;
        // Mid-ease steps multiply the pending target, so quick wheel turns compound; from rest
        // they start from the current zoom. Each step is ×1.15 or ÷1.15.
        _target = Mathf.Clamp((_zooming ? _target : _zoom) *
            (data.scrollDelta.y > 0f ? 1.15f : 1f / 1.15f), _minZoom, MaxZoom);
        // Only a click when the wheel actually turned — stops at either end are silent.
        if (!Mathf.Approximately(before, _target))
            AscensionAudio.Play("SkillTree_Zoom", 0.20f);
        _zooming = true;
    }

    /// <summary>Eases content toward its target. Driven by the apply pass, not Update:
    /// UpdateWindow is the one caller that already owns a frame on the map.</summary>
    internal void Tick()
    {
        if (!_zooming) return;
        // Each call closes the gap by AscensionKit.Ease(8f). Within 0.2% of the target it snaps
        // there and clears _zooming, so Tick stops working.
        _zoom = Mathf.Lerp(_zoom, _target, AscensionKit.Ease(8f));
        if (Mathf.Abs(_zoom - _target) < _target * 0.002f) { _zoom = _target; _zooming = false; }
        Content.localScale = Vector3.one * _zoom;
        Content.anchoredPosition = _pointer - _anchor * _zoom;
        Clamp();
    }

    /// <summary>Fit the whole tree, centred — what every open starts from.</summary>
    internal void Recenter()
    {
        _zooming = false;
        Vector2 area = Viewport.rect.size;
        // Example: a 600×800 viewport with Radius 400 gives fit 0.75 and minimum zoom 0.6; a
        // zero-sized viewport falls back to 1.
        float fit = area.x > 0f && area.y > 0f ? Mathf.Min(area.x, area.y) / (Radius * 2f) : 1f;
        _minZoom = fit * 0.8f;
        _zoom = _target = Mathf.Clamp(fit, _minZoom, MaxZoom);
        Content.localScale = Vector3.one * _zoom;
        Content.anchoredPosition = Vector2.zero;
    }

    private void Clamp()
    {
        // Bounded by the star map itself, so it can never be panned off out of sight.
        float limit = Radius * _zoom * 0.85f;
        Vector2 p = Content.anchoredPosition;
        Content.anchoredPosition = new Vector2(Mathf.Clamp(p.x, -limit, limit),
            Mathf.Clamp(p.y, -limit, limit));
    }
}
