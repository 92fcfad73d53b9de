/*
 * Shows the sockets of one item from the player's inventory as a one-row Inventory, with one rune
 * item per socket, inside a copy of the game's container panel. Tick runs before each
 * InventoryGui.Update: it redraws the open window and opens or closes it on a click or gamepad
 * chord over a socketed item in the player grid. Drop and Select catch grid drops and clicks that
 * touch the socket row, turn them into rune actions, then call Rebuild to refill the row from the
 * item's socket list. The other patches keep the drag alive, refuse throwing socket runes, close
 * the window when the inventory hides, and swap in a socket tooltip for socketed items.
 */
using System; using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static VikingsAscension.AscensionPlugin;

namespace VikingsAscension;
internal static class AscensionSocketPanel
{
    /// <summary>
    /// CanvasOrder sits just below the orders Draw gives the tooltip (32766) and the drag cursor
    /// (32767), so both render over the window; TitleOffset moves the centered grid 12 units down,
    /// below the title.
    /// </summary>
    private const int CanvasOrder = 32765; private const float TitleOffset = 12f;
    /// <summary>
    /// Buffer that Center reuses for GetWorldCorners on every element.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    private static RectTransform _window; private static Canvas _layer; private static InventoryGrid _grid;
    private static TMP_Text _title; private static TMP_Text _weight; private static ItemDrop.ItemData _item;
    /// <summary>
    /// _shown is the socket list Rebuild last used, which Draw compares by reference; _center asks
    /// Draw to recenter the grid after a rebuild.
    /// </summary>
    private static Inventory _inventory; private static IReadOnlyList<RuneSocket> _shown; private static bool _center;
    private static readonly Overlay CursorOverlay = new(); private static readonly Overlay TooltipOverlay = new();
    /// <summary>
    /// The window counts too, since a destroyed Unity object tests false.
    /// </summary>
    internal static bool IsOpen => _item != null && _inventory != null && _window;
    internal static bool Owns(Inventory inventory) => inventory != null && ReferenceEquals(inventory, _inventory);
    internal static void Open(InventoryGui gui, ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        // Items without sockets are ignored silently, while a missing station is reported to the
        // player.
        if (!player || AscensionSockets.Read(item).Count == 0) return;
        if (!AscensionRuneActions.SocketingAllowed(player)) { AscensionRuneActions.Report(player, "$va_socket_station_required"); return; }
        // Close drops any drag and overlay left from the previous item; Build makes the window
        // only once and nothing opens if it fails.
        Close(gui); if (!Build(gui)) return;
        // _item must be set before Rebuild, which reads it.
        _item = item; Rebuild(); _window.gameObject.SetActive(true); _window.SetAsLastSibling();
        Place(); Draw(gui);
    }
    internal static void Close(InventoryGui gui)
    {
        TooltipOverlay.Clear(); CursorOverlay.Clear();
        if (_inventory != null && gui.m_dragInventory == _inventory) gui.SetupDragItem(null, null, 1);
        _item = null; _inventory = null; _shown = null;
        if (_window) _window.gameObject.SetActive(false);
    }
    private static void Rebuild()
    {
        ItemDrop.ItemData item = _item; if (item == null) return;
        IReadOnlyList<RuneSocket> sockets = AscensionSockets.Read(item); _shown = sockets;
        Player player = Player.m_localPlayer; _center = true;
        // The inventory is reused only when its width still equals the socket count; otherwise a
        // new sockets.Count by 1 grid is made with the player's background, e.g. 3 sockets give a
        // 3x1 row.
        if (_inventory == null || _inventory.GetWidth() != sockets.Count)
            _inventory = new Inventory("$va_socket_container", player ? player.GetInventory().GetBkg() : null, sockets.Count, 1);
        else _inventory.m_inventory.Clear();
        // Socket i goes to cell (i, 0); when CreateRune returns null that cell stays empty.
        for (int i = 0; i < sockets.Count; i++)
        {
            ItemDrop.ItemData rune = AscensionSockets.CreateRune(sockets[i]);
            if (rune != null) { rune.m_gridPos = new Vector2i(i, 0); _inventory.m_inventory.Add(rune); }
        }
    }
    internal static void Tick(InventoryGui gui)
    {
        // Draws before the input guards, so an open window keeps updating, or closes itself, even
        // on frames where toggling is ignored.
        if (IsOpen) Draw(gui);
        if (!Player.m_localPlayer || !Enabled.Value || !InventoryGui.IsVisible() || gui.m_dragItem != null ||
            gui.m_splitDialog.IsActive || Menu.IsVisible() || Console.IsVisible() ||
            (Chat.instance && Chat.instance.HasFocus())) return;
        ItemDrop.ItemData item;
        if (ZInput.GetButtonDown("Use"))
        {
            Vector2 pointer = ZInput.pointerPosition;
            // A click inside the window is consumed so it does not fall through to the grids
            // behind it.
            if (_window && _window.gameObject.activeSelf &&
                RectTransformUtility.RectangleContainsScreenPoint(_window, pointer)) { ZInput.ResetButtonStatus("Use"); return; }
            if (!RectTransformUtility.RectangleContainsScreenPoint(gui.m_playerGrid.m_gridRoot, pointer)) return;
            // GetItem is given the pointer's screen position rounded to whole pixels.
            item = gui.m_playerGrid.GetItem(new Vector2i(Mathf.RoundToInt(pointer.x), Mathf.RoundToInt(pointer.y)));
            if (item == null || AscensionSockets.Read(item).Count == 0) return;
            // Resetting Use keeps the game from also acting on this click.
            ZInput.ResetButtonStatus("Use");
        }
        else if (ZInput.GetButton("JoyRTrigger") && ZInput.GetButtonDown("JoyButtonX"))
        {
            // Gamepad chord: X pressed while the right trigger is held, on the gamepad-selected
            // item; X and JoyUse are both reset.
            item = gui.m_playerGrid.GetGamepadSelectedItem();
            if (item == null || AscensionSockets.Read(item).Count == 0) return;
            ZInput.ResetButtonStatus("JoyButtonX"); ZInput.ResetButtonStatus("JoyUse");
        }
        else return;
        // The same item again toggles the window shut; any other socketed item reopens it for that
        // item.
        if (ReferenceEquals(_item, item) && IsOpen) Close(gui); else Open(gui, item);
    }
    private static void Draw(InventoryGui gui)
    {
        Player player = Player.m_localPlayer; ItemDrop.ItemData item = _item;
        // Closes when the plugin is disabled, the inventory is hidden, the item has left the
        // player's inventory, it has no sockets, or socketing is no longer allowed.
        if (!player || !Enabled.Value || !InventoryGui.IsVisible() || !player.GetInventory().ContainsItem(item) ||
            AscensionSockets.Read(item).Count == 0 || !AscensionRuneActions.SocketingAllowed(player))
        { Close(gui); return; }
        // A different list instance from Read than the one last shown triggers a rebuild.
        if (!ReferenceEquals(_shown, AscensionSockets.Read(item))) Rebuild();
        _grid.UpdateInventory(_inventory, null, gui.m_dragItem);
        if (_center) _grid.ResetView();
        // Center fails until the grid has one element per socket, so centering, title and weight
        // are retried on later frames.
        if (_center && Center())
        {
            _center = false;
            if (_title) _title.text = AscensionKit.L("$va_socket_container", AscensionKit.L(item.m_shared.m_name));
            // Weight is rounded up, e.g. 2.1 shows as 3.
            if (_weight) _weight.text = Mathf.CeilToInt(_inventory.GetTotalWeight()).ToString();
        }
        TooltipOverlay.Show(UITooltip.m_tooltip, _layer.sortingLayerID, CanvasOrder + 1);
        CursorOverlay.Show(gui.m_dragGo, _layer.sortingLayerID, CanvasOrder + 2);
    }
    /// <summary>
    /// Moves an open window to a newly given item if it has sockets, closes it otherwise, and does
    /// nothing when the window is closed or the item is unchanged.
    /// </summary>
    internal static void Follow(InventoryGui gui, ItemDrop.ItemData item)
    {
        if (!IsOpen || ReferenceEquals(item, _item)) return;
        if (item != null && AscensionSockets.Read(item).Count > 0) Open(gui, item); else Close(gui);
    }
    /// <summary>
    /// Returning true lets the game's DropItem run; returning false skips it, with result as the
    /// outcome. Only drops whose target or source is the socket row are handled here.
    /// </summary>
    internal static bool Drop(InventoryGrid grid, Inventory from, ItemDrop.ItemData item, Vector2i pos, ref bool result)
    {
        InventoryGui gui = InventoryGui.instance; Player player = Player.m_localPlayer;
        if (!IsOpen || !gui || !player) return true;
        bool target = ReferenceEquals(grid.m_inventory, _inventory), source = ReferenceEquals(from, _inventory);
        if (!target && !source) return true;
        string message;
        // Within the row, the rune moves from its socket column to the target column.
        if (target && source) message = AscensionRuneActions.Move(player, _item, item.m_gridPos.x, pos.x);
        else if (target) message = ReferenceEquals(from, player.GetInventory()) ? AscensionRuneActions.Insert(player, _item, pos.x, item) : AscensionRuneActions.Unavailable;
        else
        {
            // Leaving the row: the item already in the target cell, if any, decides between swap
            // and extract.
            ItemDrop.ItemData slot = grid.m_inventory.GetItemAt(pos.x, pos.y);
            if (!ReferenceEquals(grid.m_inventory, player.GetInventory())) message = AscensionRuneActions.Unavailable;
            else if (slot != null && !AscensionRuneActions.Accepts(grid.m_inventory, item, pos))
            {
                // An occupied cell that refuses the rune is a swap only when its item is itself a
                // rune, which goes into the vacated socket; otherwise the drop fails with no
                // message.
                if (!AscensionSockets.TryRune(slot, out _)) { result = false; return false; }
                message = AscensionRuneActions.Insert(player, _item, item.m_gridPos.x, slot);
            }
            else message = AscensionRuneActions.Extract(player, _item, item.m_gridPos.x, pos);
        }
        // The row is rebuilt before reporting; an empty message or a success key counts as
        // success.
        Rebuild(); result = message.Length == 0 || IsSuccess(message);
        AscensionRuneActions.Report(player, message); return false;
    }
    /// <summary>
    /// Handles clicks with a modifier. Drop and Split are blocked on the socket row and passed
    /// through elsewhere; Move extracts a clicked socket rune, or puts a clicked rune from the
    /// player's inventory into the first socket InsertFirst picks.
    /// </summary>
    internal static bool Select(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        // While something is being dragged, clicks go to the game unchanged.
        if (!IsOpen || !player || gui.m_dragGo || item == null) return true;
        bool target = ReferenceEquals(grid.m_inventory, _inventory);
        if (mod == InventoryGrid.Modifier.Drop || mod == InventoryGrid.Modifier.Split) return !target;
        if (mod != InventoryGrid.Modifier.Move) return true;
        string message;
        if (target) message = AscensionRuneActions.Extract(player, _item, item.m_gridPos.x);
        else if (ReferenceEquals(grid.m_inventory, player.GetInventory()) && AscensionSockets.TryRune(item, out _)) message = AscensionRuneActions.InsertFirst(player, _item, item);
        else return true;
        Rebuild(); AscensionRuneActions.Report(player, message); return false;
    }
    /// <summary>
    /// A broken rune still counts as a completed action.
    /// </summary>
    private static bool IsSuccess(string message) => message == AscensionRuneActions.Inserted || message == AscensionRuneActions.Extracted || message == AscensionRuneActions.Swapped || message == AscensionRuneActions.RuneBroken;
    /// <summary>
    /// Clears all window references, so the next Open builds a fresh copy.
    /// </summary>
    internal static void Dispose()
    {
        if (InventoryGui.instance) Close(InventoryGui.instance);
        if (_window) UnityEngine.Object.Destroy(_window.gameObject);
        _window = null; _layer = null; _grid = null; _weight = null; _title = null;
    }
    /// <summary>
    /// Clones the game's container panel under the root canvas and adapts it; it returns true at
    /// once if the window exists, and otherwise whether an InventoryGrid was found.
    /// </summary>
    private static bool Build(InventoryGui gui)
    {
        if (_window) return true;
        RectTransform container = gui.m_container; Canvas root = gui.GetComponentInParent<Canvas>(); Canvas canvas = root ? root.rootCanvas : null;
        if (!canvas) return false;
        GameObject copy = UnityEngine.Object.Instantiate(container.gameObject, canvas.transform, false);
        copy.name = "VAsc_SocketWindow"; copy.SetActive(false);
        // Every UIGroupHandler in the clone is switched off and its CanvasGroup removed.
        foreach (UIGroupHandler group in copy.GetComponentsInChildren<UIGroupHandler>(true))
        { CanvasGroup canvasGroup = group.GetComponent<CanvasGroup>(); if (canvasGroup) UnityEngine.Object.DestroyImmediate(canvasGroup); group.SetActive(false); }
        _window = (RectTransform)copy.transform;
        _window.anchorMin = _window.anchorMax = _window.pivot = new Vector2(.5f, .5f); _window.anchoredPosition = Vector2.zero;
        // Its own override-sorting Canvas on the root's layer puts the window above the inventory,
        // and the GraphicRaycaster lets it take pointer input.
        _layer = copy.AddComponent<Canvas>(); _layer.overrideSorting = true; _layer.sortingLayerID = canvas.sortingLayerID; _layer.sortingOrder = CanvasOrder;
        copy.AddComponent<GraphicRaycaster>();
        _grid = copy.GetComponentInChildren<InventoryGrid>(true);
        if (_grid)
        {
            // Cloned cells are removed and the size zeroed, so the next UpdateInventory starts
            // from an empty grid.
            for (int i = _grid.m_gridRoot.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(_grid.m_gridRoot.GetChild(i).gameObject);
            _grid.m_elements.Clear(); _grid.m_width = _grid.m_height = 0;
            InventoryGrid source = gui.m_containerGrid;
            // Uses the container grid's callbacks, so socket clicks and drops reach the same
            // InventoryGui handlers the Select and Drop prefixes catch; a null drop filter becomes
            // accept-all.
            _grid.m_onSelected = source.m_onSelected; _grid.m_onRightClick = source.m_onRightClick; _grid.m_onReleased = source.m_onReleased;
            _grid.m_onEnter = source.m_onEnter; _grid.CanDropDragOntoItem = source.CanDropDragOntoItem ?? (_ => true);
            _grid.OnSetTouchSelection = source.OnSetTouchSelection;
            _grid.OnMoveToUpperInventoryGrid = _grid.OnMoveToLowerInventoryGrid = null;
        }
        // The single socket row never scrolls, so scroll views and bars are switched off.
        foreach (ScrollRect scroll in copy.GetComponentsInChildren<ScrollRect>(true)) { scroll.StopMovement(); scroll.enabled = false; }
        foreach (Scrollbar scroll in copy.GetComponentsInChildren<Scrollbar>(true)) scroll.gameObject.SetActive(false);
        // Twin finds the clone's copies of the name, weight and buttons; stack-all is hidden and
        // take-all becomes the close button.
        _title = Twin(container, copy.transform, gui.m_containerName.transform)?.GetComponent<TMP_Text>();
        _weight = Twin(container, copy.transform, gui.m_containerWeight.transform)?.GetComponent<TMP_Text>();
        Transform stack = Twin(container, copy.transform, gui.m_stackAllButton.transform); if (stack) stack.gameObject.SetActive(false);
        Transform take = Twin(container, copy.transform, gui.m_takeAllButton.transform); if (take) CloseButton(gui, (RectTransform)take);
        // Invisible drag strip across the top, 44 high and 70 narrower than the window, placed at
        // the title's sibling index so it draws behind the title.
        RectTransform drag = AscensionKit.Rect(copy.transform, "VAsc_DragHandle");
        drag.anchorMin = new Vector2(0f, 1f); drag.anchorMax = Vector2.one; drag.pivot = new Vector2(.5f, 1f);
        drag.sizeDelta = new Vector2(-70f, 44f); drag.anchoredPosition = Vector2.zero;
        if (_title) drag.SetSiblingIndex(_title.transform.GetSiblingIndex());
        AscensionKit.Fill(drag, "Grip", null, Color.clear).raycastTarget = true;
        drag.gameObject.AddComponent<AscensionSocketWindowDrag>().Panel = _window;
        return _grid;
    }
    /// <summary>
    /// Collects child names from target up to, but not including, source and looks up the same path
    /// under copy, e.g. source/Header/Name becomes "Header/Name"; target equal to source gives
    /// null.
    /// </summary>
    private static Transform Twin(Transform source, Transform copy, Transform target)
    {
        var path = new List<string>();
        for (Transform t = target; t && t != source; t = t.parent) path.Insert(0, t.name);
        return path.Count == 0 ? null : copy.Find(string.Join("/", path));
    }
    /// <summary>
    /// Pins the button 36x36 at the top-right corner, labels it X, hides its gamepad hint and
    /// replaces all click listeners with Close.
    /// </summary>
    private static void CloseButton(InventoryGui gui, RectTransform rect)
    {
        rect.name = "VAsc_SocketClose"; rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one;
        rect.sizeDelta = new Vector2(36f, 36f); rect.anchoredPosition = new Vector2(-10f, -8f);
        TMP_Text label = rect.GetComponentInChildren<TMP_Text>(true); if (label) label.text = "X";
        Transform hint = rect.Find("gamepad_hint"); if (hint) hint.gameObject.SetActive(false);
        Button button = rect.GetComponent<Button>(); button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => Close(gui));
    }
    /// <summary>
    /// The saved position is a 0 to 1 fraction of the parent rect, e.g. (0.5, 0.5) is its center;
    /// any value outside that range leaves the window centered. The result is then kept on screen.
    /// </summary>
    private static void Place()
    {
        RectTransform rect = _window; rect.anchoredPosition = Vector2.zero;
        Vector2 saved = SocketWindowPosition.Value;
        if (saved.x >= 0f && saved.x <= 1f && saved.y >= 0f && saved.y <= 1f && rect.parent is RectTransform parent)
            rect.localPosition = new Vector3(Mathf.Lerp(parent.rect.xMin, parent.rect.xMax, saved.x), Mathf.Lerp(parent.rect.yMin, parent.rect.yMax, saved.y), rect.localPosition.z);
        Utils.ClampUIToScreen(rect);
    }
    /// <summary>
    /// Takes the bounding box of all grid cells in window space and moves the grid so the box
    /// centre sits TitleOffset below the window's centre; shifts under half a unit (sqrMagnitude
    /// 0.25) are skipped.
    /// </summary>
    private static bool Center()
    {
        InventoryGrid grid = _grid; RectTransform rect = _window;
        if (!grid || !rect || _inventory == null || grid.m_elements.Count != _inventory.GetWidth()) return false;
        Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
        foreach (InventoryElement element in grid.m_elements)
        {
            if (!element) continue;
            ((RectTransform)element.transform).GetWorldCorners(Corners);
            foreach (Vector3 corner in Corners)
            {
                Vector2 point = rect.InverseTransformPoint(corner);
                min = Vector2.Min(min, point); max = Vector2.Max(max, point);
            }
        }
        // No live element was found, so min is still at float.MaxValue.
        if (min.x > max.x) return false;
        Vector2 offset = rect.rect.center + new Vector2(0f, -TitleOffset) - (min + max) / 2f;
        if (offset.sqrMagnitude >= .25f) grid.transform.position += rect.TransformVector(offset);
        return true;
    }
    /// <summary>
    /// Lifts one GameObject's Canvas to a given sorting layer and order, remembering its previous
    /// settings; Clear restores them and removes a Canvas that Show added.
    /// </summary>
    private sealed class Overlay
    {
        private Canvas _canvas; private bool _created, _override; private int _layer, _order;
        internal void Show(GameObject target, int layer, int order)
        {
            // The same target is left as is; a new target first restores the previous one.
            if (_canvas && ReferenceEquals(_canvas.gameObject, target)) return;
            Clear(); if (!target) return;
            _canvas = target.GetComponent<Canvas>(); _created = !_canvas;
            if (_created) _canvas = target.AddComponent<Canvas>();
            _override = _canvas.overrideSorting; _layer = _canvas.sortingLayerID; _order = _canvas.sortingOrder;
            _canvas.overrideSorting = true; _canvas.sortingLayerID = layer; _canvas.sortingOrder = order;
        }
        internal void Clear()
        {
            if (_canvas)
            {
                _canvas.overrideSorting = _override; _canvas.sortingLayerID = _layer; _canvas.sortingOrder = _order;
                if (_created) UnityEngine.Object.Destroy(_canvas);
            }
            _canvas = null;
        }
    }
}
/// <summary>
/// Runs Tick before each inventory update.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
internal static class AscensionSocketPanelInput { [HarmonyPrefix] private static void Prefix(InventoryGui __instance) => AscensionSocketPanel.Tick(__instance); }
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
internal static class AscensionSocketPanelKeepDrag
{
    [HarmonyPrefix] private static bool Prefix(InventoryGui __instance)
    {
        // When no real container is open and the drag came from the socket row, the game's
        // container panel is hidden and UpdateContainer skipped, which keeps the drag going.
        if (__instance.m_currentContainer || !AscensionSocketPanel.Owns(__instance.m_dragInventory)) return true;
        __instance.m_container.gameObject.SetActive(false); return false;
    }
}
/// <summary>
/// Hiding the inventory always closes the socket window first.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
internal static class AscensionSocketPanelHide { [HarmonyPrefix] private static void Prefix(InventoryGui __instance) => AscensionSocketPanel.Close(__instance); }
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
internal static class AscensionSocketPanelDrop
{
    /// <summary>
    /// Priority 600 runs this ahead of default-priority prefixes on DropItem.
    /// </summary>
    [HarmonyPrefix] [HarmonyPriority(Priority.High)] private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result) => AscensionSocketPanel.Drop(__instance, fromInventory, item, pos, ref __result);
}
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
internal static class AscensionSocketPanelSelect
{
    [HarmonyPrefix] [HarmonyPriority(Priority.High)] private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod) => AscensionSocketPanel.Select(__instance, grid, item, mod);
}
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
internal static class AscensionSocketPanelNoThrow
{
    [HarmonyPrefix] private static bool Prefix(Inventory inventory, ref bool __result)
    {
        // Items in the socket row can never be thrown out; the drop reports false.
        if (!AscensionSocketPanel.Owns(inventory)) return true; __result = false; return false;
    }
}
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.CreateItemTooltip))]
internal static class AscensionSocketTooltipBinding
{
    /// <summary>
    /// One entry per tooltip, held only as long as that tooltip exists.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<UITooltip, Entry>
        Items = new();
    private sealed class Entry { internal ItemDrop.ItemData Item; internal bool PlayerInventory; internal GameObject Original; }
    /// <summary>
    /// Records the item and whether the tooltip belongs to the player's grid before the game builds
    /// it.
    /// </summary>
    [HarmonyPrefix] private static void Prefix(InventoryGrid __instance, ItemDrop.ItemData item, UITooltip tooltip)
    {
        var entry = Items.GetValue(tooltip, _ => new Entry());
        entry.Item = item;
        entry.PlayerInventory = InventoryGui.instance && ReferenceEquals(InventoryGui.instance.m_playerGrid, __instance);
    }
    /// <summary>
    /// Swaps in the socket tooltip prefab for socketed items and restores the remembered one
    /// otherwise; a tooltip showing now is hidden and hovered again so the new prefab takes effect.
    /// </summary>
    [HarmonyPostfix] private static void Postfix(ItemDrop.ItemData item, UITooltip tooltip)
    {
        GameObject prefab = AscensionSocketTooltip.Prefab(); if (!prefab || !Items.TryGetValue(tooltip, out Entry entry)) return;
        bool wanted = AscensionSockets.Read(item).Count > 0; bool changed = false;
        if (wanted && !ReferenceEquals(tooltip.m_tooltipPrefab, prefab))
            { entry.Original = tooltip.m_tooltipPrefab; tooltip.m_tooltipPrefab = prefab; changed = true; }
        else if (!wanted && ReferenceEquals(tooltip.m_tooltipPrefab, prefab) && entry.Original)
            { tooltip.m_tooltipPrefab = entry.Original; changed = true; }
        if (!changed || !ReferenceEquals(UITooltip.m_current, tooltip)) return;
        GameObject hovered = UITooltip.m_hovered; UITooltip.HideTooltip(); tooltip.OnHoverStart(hovered);
    }
    internal static bool InPlayerInventory(UITooltip tooltip) => Items.TryGetValue(tooltip, out Entry entry) && entry.PlayerInventory;
    internal static ItemDrop.ItemData Item(UITooltip tooltip) => Items.TryGetValue(tooltip, out Entry entry) ? entry.Item : null;
}
