/*
 * Lets the player move the socket window: the begin step records where the panel sits relative to
 * the pointer, each drag moves it and clamps it to the screen, and the end step saves the spot as
 * a setting.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VikingsAscension;

/// <summary>Drags the window by its title strip, clamped to the screen, and saves where it was dropped.</summary>
internal sealed class AscensionSocketWindowDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    /// <summary>
    /// Must be assigned before any drag; pointer positions are read in its parent's local space.
    /// </summary>
    internal RectTransform Panel = null!;

    private Vector2 _offset;
    private bool _dragging;

    public void OnBeginDrag(PointerEventData data)
    {
        if (data.button != PointerEventData.InputButton.Left ||
            !TryPosition(data, out var position)) return;

        // Offset between panel and grab point, so the panel keeps the same point under the cursor
        // instead of jumping its pivot there.
        _offset = Panel.localPosition - (Vector3)position;
        _dragging = true;
        UITooltip.HideTooltip();
    }

    public void OnDrag(PointerEventData data)
    {
        if (!_dragging || !TryPosition(data, out var position)) return;

        var target = position + _offset;
        Panel.localPosition = new Vector3(target.x, target.y, Panel.localPosition.z);
        Utils.ClampUIToScreen(Panel);
    }

    public void OnEndDrag(PointerEventData data)
    {
        if (!_dragging) return;
        _dragging = false;

        if (Panel.parent is not RectTransform container) return;

        // Saved as a fraction of the container's rect.
        var bounds = container.rect;
        var local = Panel.localPosition;
        // InverseLerp clamps to 0..1: with xMin -960 and xMax 960, a local x of 480 saves 0.75.
        AscensionPlugin.SocketWindowPosition.Value = new Vector2(
            Mathf.InverseLerp(bounds.xMin, bounds.xMax, local.x),
            Mathf.InverseLerp(bounds.yMin, bounds.yMax, local.y));
    }

    private bool TryPosition(PointerEventData data, out Vector2 position) =>
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            Panel.parent as RectTransform, data.position, data.pressEventCamera, out position);
}
