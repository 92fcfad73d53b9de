/*
 * Forwards pointer enter, exit and left clicks on its object to three replaceable callbacks. Each
 * callback defaults to a no-op, so callers assign only the ones they need.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace VikingsAscension;

internal sealed class AscensionPointer :
    MonoBehaviour,
    IPointerEnterHandler,
    IPointerExitHandler,
    IPointerClickHandler
{
    internal Action Enter = () => { };
    internal Action Exit = () => { };
    internal Action Click = () => { };

    public void OnPointerEnter(PointerEventData data) => Enter();
    public void OnPointerExit(PointerEventData data) => Exit();
    public void OnPointerClick(PointerEventData data)
    {
        if (data.button != PointerEventData.InputButton.Left)
        {
            return;
        }
        // Hover ends before the click action runs.
        Exit();
        Click();
    }
    private void OnDisable() => Exit();
}
