/*
 * Takes over the game's crafting panel while the local player stands at the rune station. It
 * rebuilds the recipe list from inventory items and draws one of three screens into a prefab area
 * laid over the recipe description. Panel fills the list and reselects a row. Draw redraws the
 * current screen only when a tuple of its inputs changes, then advances the craft timer. Press
 * snapshots the item, mode, material and stones before the timer starts, and Timer runs the action
 * with that snapshot. All state is static and shared across screens, and Restore and Dispose undo
 * the tab changes and destroy what was created.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VikingsAscension
{
    /// <summary>
    /// The rune station's crafting panel: three screens that share the game's
    /// own recipe list. The first opens sockets on equipment, the second
    /// raises a rune's rank, the third refines evolution stones.
    /// </summary>
    internal static class AscensionRuneStation
    {
        /// <summary>
        /// Used both as the asset name to load and as the name given to the created instance.
        /// </summary>
        private const string AreaPrefab = "va_station_area";
        /// <summary>
        /// Ten socket cells laid out in rows of RowCells; index / RowCells picks the row, so index
        /// 7 lands in Row_2 as Slot_8.
        /// </summary>
        private const int SocketCells = 10;
        private const int RowCells = 5;

        /// <summary>
        /// Grey tint for the frame of a socket that reports itself inactive; other frames stay
        /// white.
        /// </summary>
        private static readonly Color DimFrame = new Color(0.55f, 0.55f, 0.55f, 0.8f);
        /// <summary>
        /// Every throwaway Recipe that Fill creates is kept here so ClearRecipes can destroy them
        /// on the next fill or on Dispose.
        /// </summary>
        private static readonly List<Recipe> Recipes = new List<Recipe>();
        /// <summary>
        /// The three slots of the refining screen. One inventory item may fill several slots when
        /// its stack holds several stones.
        /// </summary>
        private static readonly ItemDrop.ItemData?[] Stones = new ItemDrop.ItemData?[AscensionEvolutionStones.Refined];
        /// <summary>
        /// Copy of Stones taken when the craft button is pressed; an empty array for the other
        /// modes.
        /// </summary>
        private static ItemDrop.ItemData?[] _craftStones = new ItemDrop.ItemData?[0];
        /// <summary>
        /// Key of what the area currently shows. Clearing it forces the next Show* call to rebuild
        /// the area instead of returning early.
        /// </summary>
        private static string _shown = "";
        /// <summary>
        /// Risk or limit text set through Notice and later written into the area. It is part of
        /// each screen's key, so a changed notice causes a rebuild.
        /// </summary>
        private static string _notice = "";

        private enum Mode { Sockets, Evolve, Refine }

        /// <summary>
        /// Set after the first failed prefab load so the warning is logged only once, although Area
        /// keeps returning null.
        /// </summary>
        private static bool _missing;
        /// <summary>
        /// Original captions of the game's two tabs, captured before relabeling so Restore can put
        /// them back; null means not captured yet.
        /// </summary>
        private static string? _craftLabel;
        private static string? _upgradeLabel;
        /// <summary>
        /// True from the moment Panel takes over until Restore. Draw, Press, EnterRefine and
        /// LeaveRefine do nothing while it is false.
        /// </summary>
        private static bool _active;
        /// <summary>
        /// Chosen by the third tab; the other two modes follow the game's upgrade-tab state (see
        /// Current).
        /// </summary>
        private static bool _refine;
        private static Mode _craftMode;
        private static Button? _refineTab;
        /// <summary>
        /// The gui whose tab buttons already carry the LeaveRefine listeners, so those listeners
        /// are added once per gui instance.
        /// </summary>
        private static InventoryGui? _hooked;
        /// <summary>
        /// Item and material captured by Press, read by Timer when the craft completes.
        /// </summary>
        private static ItemDrop.ItemData? _craftItem;
        private static ItemDrop.ItemData? _craftMaterial;
        /// <summary>
        /// Stone placed in the evolution screen's material slot.
        /// </summary>
        private static ItemDrop.ItemData? _material;
        /// <summary>
        /// Last selection seen by Draw, so AscensionSocketPanel.Follow runs only when the selection
        /// changes.
        /// </summary>
        private static ItemDrop.ItemData? _lastSelected;
        /// <summary>
        /// Item that Stones were auto-filled for; setting it to null makes ShowRefine refill the
        /// slots.
        /// </summary>
        private static ItemDrop.ItemData? _stonesFor;

        private static RectTransform? _area;

        /// <summary>
        /// Last key Draw rendered: mode, selected id, recipe presence, inventory version, rune
        /// revision, material id, stones key, limit, no-cost flag and the length of _shown.
        /// </summary>
        private static (Mode Mode, int Selected, bool HasRecipe, int Inventory, int Revision, int Material, int Stones,
            int Limit, bool NoCost, int Shown) _drawn;

        /// <summary>
        /// Activates the screen of the area that belongs to the mode and hides
        /// the others.
        /// </summary>
        private static Transform? Show(InventoryGui gui, Mode mode)
        {
            // With no area (prefab missing) there is nothing to show, and callers skip drawing.
            RectTransform? area = Area(gui);
            if (!area)
            {
                return null;
            }
            // Each mode maps to a child of the area with a fixed name.
            string screen = mode == Mode.Refine ? "Refine" :
                mode == Mode.Evolve ? "Rune" : "Sockets";
            Transform? shown = null;
            // Only the matching child stays active. If no child matches, every child is hidden and
            // null is returned.
            foreach (Transform child in area!)
            {
                bool active = child.name == screen;
                child.gameObject.SetActive(active);
                if (active)
                {
                    shown = child;
                }
            }
            return shown;
        }

        /// <summary>
        /// Built once from the bundled prefab and placed over the rectangle of
        /// the recipe description; its texts take the panel's own fonts.
        /// </summary>
        private static RectTransform? Area(InventoryGui gui)
        {
            // Unity's null check is also true once the area has been destroyed, so the area is
            // rebuilt after Dispose.
            if (!_area)
            {
                GameObject prefab = AscensionAssets.Asset<GameObject>(AreaPrefab);
                if (!prefab)
                {
                    if (!_missing)
                    {
                        AscensionPlugin.Warn("Rune station area prefab missing from the AssetBundle.");
                    }
                    _missing = true;
                    return null;
                }
                // The area copies the description's anchors, pivot, size and position, so it
                // covers exactly the same rectangle.
                RectTransform source = gui.m_recipeDecription.rectTransform;
                GameObject created = UnityEngine.Object.Instantiate(prefab, source.parent, false);
                created.name = AreaPrefab;
                _area = (RectTransform)created.transform;
                _area.anchorMin = source.anchorMin;
                _area.anchorMax = source.anchorMax;
                _area.pivot = source.pivot;
                _area.sizeDelta = source.sizeDelta;
                _area.anchoredPosition = source.anchoredPosition;
                // Placing the area right after the description makes it draw on top of it.
                _area.SetSiblingIndex(source.GetSiblingIndex() + 1);
                Fonts(gui, _area);
                // The listener is added once, at creation, and reads the selection only when
                // clicked, so it follows whatever row is current.
                Transform manage = _area.Find("Sockets/Manage");
                if (manage && manage.TryGetComponent(out Button removeAll))
                {
                    removeAll.onClick.AddListener(() =>
                    {
                        ItemDrop.ItemData selected = gui.m_selectedRecipe.ItemData;
                        if (selected != null)
                        {
                            AscensionSocketPanel.Open(gui, selected);
                        }
                    });
                }
            }
            // Reactivated on every call because HideArea turns the area off.
            _area!.gameObject.SetActive(true);
            return _area;
        }

        private static void Fonts(InventoryGui gui, Transform area)
        {
            // The take-all button's text supplies the font for captions. It is null when that
            // button is absent.
            TMP_Text? tab = gui.m_takeAllButton ? gui.m_takeAllButton.GetComponentInChildren<TMP_Text>(true) : null;
            foreach (TMP_Text text in area.GetComponentsInChildren<TMP_Text>(true))
            {
                // The three descriptive blocks take the recipe description's style; every other
                // text takes the button text's style.
                AscensionKit.Match(text, text.name == "Effects" || text.name == "Values" || text.name == "Info"
                    ? gui.m_recipeDecription : tab);
            }
        }

        /// <summary>
        /// Returns null when the child or its text component is missing. Empty content hides the
        /// child, so Write(panel, "Hint", "") removes the hint.
        /// </summary>
        private static TMP_Text? Write(Transform panel, string name, string content)
        {
            Transform child = panel.Find(name);
            if (!child || !child.TryGetComponent(out TMP_Text text))
            {
                return null;
            }
            child.gameObject.SetActive(content.Length > 0);
            text.text = content;
            return text;
        }

        /// <summary>
        /// The alpha fades placeholders (0.35) and previews (0.55). The inactive flag dims the
        /// frame; click is bound to the cell's pointer.
        /// </summary>
        private static void Put(Transform panel, string path, Sprite? icon, int rank,
            float alpha, bool inactive, Action? click)
        {
            Transform cell = panel.Find(path);
            if (!cell)
            {
                return;
            }
            cell.gameObject.SetActive(true);
            if (cell.TryGetComponent(out Image frame))
            {
                frame.color = inactive ? DimFrame : Color.white;
            }
            Transform iconRoot = cell.Find("Icon");
            if (iconRoot && iconRoot.TryGetComponent(out Image image))
            {
                image.sprite = icon;
                image.color = new Color(1f, 1f, 1f, alpha);
                // A null sprite converts to false, so an empty cell hides its icon.
                iconRoot.gameObject.SetActive(icon);
            }
            Transform badge = cell.Find("Rank");
            if (badge && badge.TryGetComponent(out TMP_Text text))
            {
                // Rank 0 hides the badge, although its text is still set to "+0".
                badge.gameObject.SetActive(rank > 0);
                text.text = "+" + rank;
            }
            // The pointer component is reused across draws. Click is replaced every time, and null
            // becomes a no-op, so a handler from an earlier screen cannot fire.
            if (!cell.TryGetComponent(out AscensionPointer pointer))
            {
                pointer = cell.gameObject.AddComponent<AscensionPointer>();
            }
            pointer.Click = click ?? (() => { });
        }

        private static void PutItem(Transform panel, string path, ItemDrop.ItemData? item, float alpha, Action? click)
        {
            // A rune shows its rank. Any other item shows its evolution-stone tier, and an empty
            // cell shows rank 0.
            int rank = item == null ? 0 : AscensionSockets.TryRune(item, out _) ? AscensionSockets.Rank(item) :
                AscensionEvolutionStones.Tier(item);
            Put(panel, path, item?.GetIcon(), rank, alpha, false, click);
        }

        /// <summary>
        /// Every cell the count reaches is shown, empty or not, so the open
        /// slots read at a glance; cells past the count stay off, and the
        /// second row only shows once the count passes the first.
        /// </summary>
        private static void PutSockets(Transform panel, IReadOnlyList<RuneSocket>? slots, int count, Action? click)
        {
            for (int index = 0; index < SocketCells; index++)
            {
                // For example, index 6 gives "Slots/Row_2/Slot_7".
                string path = "Slots/Row_" + (index / RowCells + 1) + "/Slot_" + (index + 1);
                if (index >= count)
                {
                    Transform extra = panel.Find(path);
                    if (extra)
                    {
                        extra.gameObject.SetActive(false);
                    }
                    continue;
                }
                // When slots is null (the empty screen) or shorter than count, the cell shows a
                // default socket.
                RuneSocket slot = slots != null && index < slots.Count ? slots[index] : new RuneSocket();
                Put(panel, path, AscensionSockets.Icon(slot), slot.Occupied ? slot.Rank : 0, 1f, slot.IsInactive, click);
            }
            // With count 5 the second row is hidden; with count 6 it shows with only Slot_6
            // active.
            Transform row = panel.Find("Slots/Row_2");
            if (row)
            {
                row.gameObject.SetActive(count > RowCells);
            }
        }

        /// <summary>
        /// The button is relabeled every time it is shown or hidden.
        /// </summary>
        private static void Manage(Transform panel, bool visible)
        {
            Transform manage = panel.Find("Manage");
            if (!manage)
            {
                return;
            }
            manage.gameObject.SetActive(visible);
            TMP_Text text = manage.GetComponentInChildren<TMP_Text>(true);
            if (text)
            {
                text.text = AscensionKit.L("$va_socket_manage");
            }
        }

        /// <summary>
        /// Clearing _shown makes the next screen rebuild the area once it is shown again.
        /// </summary>
        private static void HideArea()
        {
            _shown = "";
            if (_area)
            {
                _area!.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The station is recognized by its name token alone.
        /// </summary>
        internal static bool AtStation(Player? player)
        {
            CraftingStation? station = player ? player!.GetCurrentCraftingStation() : null;
            return station && station!.m_name == "$va_rune_station";
        }

        /// <summary>
        /// Replaces the crafting panel's update at the rune station: shows the
        /// two game tabs and the refining tab, relabels them and fills the
        /// list for the current screen. Returns true to let the game's own
        /// update run when the player is elsewhere.
        /// </summary>
        internal static bool Panel(InventoryGui gui, bool focusView)
        {
            // Anywhere other than the rune station, or with the plugin disabled, Restore undoes
            // any takeover (it returns early if there is nothing to undo).
            Player player = Player.m_localPlayer;
            if (!player || !AscensionPlugin.Enabled.Value || !AtStation(player))
            {
                Restore(gui);
                return true;
            }
            _active = true;
            gui.m_tabCraft.gameObject.SetActive(true);
            gui.m_tabUpgrade.gameObject.SetActive(true);
            Button stonesTab = RefineTab(gui);
            stonesTab.gameObject.SetActive(true);
            // A non-interactable game tab marks the current one. In refine mode both game tabs are
            // clickable. When the two tabs match, the sockets tab is made current.
            if (_refine)
            {
                gui.m_tabCraft.interactable = true;
                gui.m_tabUpgrade.interactable = true;
            }
            else if (gui.m_tabCraft.interactable == gui.m_tabUpgrade.interactable)
            {
                gui.m_tabCraft.interactable = false;
                gui.m_tabUpgrade.interactable = true;
            }
            // The refine tab is not clickable while its own screen is showing.
            stonesTab.interactable = !_refine;
            TMP_Text craft = gui.m_tabCraft.GetComponentInChildren<TMP_Text>(true);
            TMP_Text upgrade = gui.m_tabUpgrade.GetComponentInChildren<TMP_Text>(true);
            // Captions are captured only once, before Labels overwrites them, so Restore gets the
            // game's text rather than the relabeled one.
            if (craft && _craftLabel == null)
            {
                _craftLabel = craft.text;
            }
            if (upgrade && _upgradeLabel == null)
            {
                _upgradeLabel = upgrade.text;
            }
            Labels(gui);
            // The selection is read before Fill destroys the rows, so the same item can be
            // reselected. An index of -1 falls back to the first row, and an empty list passes -1.
            ItemDrop.ItemData selected = gui.m_selectedRecipe.ItemData;
            Fill(gui, player, Current(gui));
            int found = gui.m_availableRecipes.FindIndex(pair => pair.ItemData == selected);
            gui.SetRecipe(gui.m_availableRecipes.Count == 0 ? -1 : Math.Max(0, found), focusView);
            // The list was rebuilt, so the area must redraw.
            _shown = "";
            return false;
        }

        private static Mode Current(InventoryGui gui)
        {
            // Refine wins over the game tabs; otherwise the game's upgrade tab means the rune-rank
            // screen.
            return _refine ? Mode.Refine : gui.InUpradeTab() ? Mode.Evolve : Mode.Sockets;
        }

        /// <summary>
        /// A third tab, beside the two the base game has, cloned from the
        /// upgrade tab and placed one step further along. The game's own two
        /// tabs stay where they are; a listener on each leaves the refining
        /// screen when they are pressed.
        /// </summary>
        private static Button RefineTab(InventoryGui gui)
        {
            // Listeners go on once per gui instance; a new InventoryGui gets its own pair.
            if (_hooked != gui)
            {
                _hooked = gui;
                gui.m_tabCraft.onClick.AddListener(() => LeaveRefine(gui, true));
                gui.m_tabUpgrade.onClick.AddListener(() => LeaveRefine(gui, false));
            }
            if (_refineTab)
            {
                return _refineTab!;
            }
            Transform tab = gui.m_tabUpgrade.transform;
            GameObject created = UnityEngine.Object.Instantiate(tab.gameObject, tab.parent, false);
            created.name = "VAsc_RefineTab";
            created.transform.SetSiblingIndex(tab.GetSiblingIndex() + 1);
            // The tab is shifted by the craft-to-upgrade gap: with the craft tab at x 0 and the
            // upgrade tab at x 120, the refine tab sits at x 240.
            created.transform.localPosition = tab.localPosition + (tab.localPosition - gui.m_tabCraft.transform.localPosition);
            _refineTab = created.GetComponent<Button>();
            // A fresh event replaces the cloned one, so the clone carries only the refine
            // listener.
            _refineTab.onClick = new Button.ButtonClickedEvent();
            _refineTab.onClick.AddListener(() => EnterRefine(gui));
            return _refineTab;
        }

        private static void EnterRefine(InventoryGui gui)
        {
            // Ignored outside the station or when already refining.
            if (!_active || _refine)
            {
                return;
            }
            _refine = true;
            // Forgetting _stonesFor makes the next ShowRefine refill the slots from the inventory.
            _stonesFor = null;
            gui.m_tabCraft.interactable = true;
            gui.m_tabUpgrade.interactable = true;
            // Re-running the panel update goes through Panel, which rebuilds the list for the new
            // mode.
            gui.UpdateCraftingPanel(false);
        }

        private static void LeaveRefine(InventoryGui gui, bool sockets)
        {
            if (!_active || !_refine)
            {
                return;
            }
            _refine = false;
            // The pressed tab becomes current: leaving through the craft tab leaves it
            // non-interactable, so Current reports Sockets.
            gui.m_tabCraft.interactable = !sockets;
            gui.m_tabUpgrade.interactable = sockets;
            gui.UpdateCraftingPanel(false);
        }

        /// <summary>
        /// The three screens over one list. Sockets lists single equipment
        /// pieces that are eligible or already have sockets; Rune lists the
        /// runes; Refine lists the evolution stones.
        /// </summary>
        private static void Fill(InventoryGui gui, Player player, Mode mode)
        {
            // The old rows are destroyed before the list is cleared, because the list holds their
            // only references here.
            foreach (InventoryGui.RecipeDataPair pair in gui.m_availableRecipes)
            {
                UnityEngine.Object.Destroy(pair.InterfaceElement);
            }
            gui.m_availableRecipes.Clear();
            // The recipes made by the previous fill are destroyed before new ones are made.
            ClearRecipes();
            // Rows follow the inventory grid, row by row and then column by column. ToList takes a
            // snapshot before rows are added.
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x).ToList())
            {
                bool canCraft;
                if (mode == Mode.Refine)
                {
                    int tier = AscensionEvolutionStones.Tier(item);
                    if (tier == 0)
                    {
                        continue;
                    }
                    // An empty blocker string means the action is currently possible, which sets
                    // the row's craftable state.
                    canCraft = AscensionRuneActions.RefineBlocker(player, tier).Length == 0;
                }
                else if (mode == Mode.Evolve)
                {
                    if (!AscensionSockets.TryRune(item, out _))
                    {
                        continue;
                    }
                    canCraft = AscensionRuneActions.UpgradeBlocker(player, item).Length == 0;
                }
                else
                {
                    // Only single items qualify. An item already holding sockets still appears
                    // even if it is no longer eligible.
                    if (item.m_stack != 1 || (!AscensionRunes.Eligible(item) && AscensionSockets.Read(item).Count <= 0))
                    {
                        continue;
                    }
                    canCraft = AscensionRuneActions.OpenBlocker(player, item).Length == 0;
                }
                // Items without an ItemDrop on their drop prefab are skipped, since the recipe
                // must point at one.
                ItemDrop? drop = item.m_dropPrefab ? item.m_dropPrefab.GetComponent<ItemDrop>() : null;
                if (!drop)
                {
                    continue;
                }
                // Each row gets a throwaway recipe with no resources. Several items of the same
                // prefab get separate recipes, and the row carries the actual item.
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "VAsc_RuneStation_" + drop!.name;
                recipe.m_item = drop;
                recipe.m_resources = Array.Empty<Piece.Requirement>();
                Recipes.Add(recipe);
                gui.AddRecipeToList(player, recipe, item, canCraft);
                // The row icon is replaced with the icon of this item instance.
                Image? image = gui.m_availableRecipes[gui.m_availableRecipes.Count - 1].InterfaceElement.transform.Find("icon")?.GetComponent<Image>();
                if (image)
                {
                    image!.sprite = item.GetIcon();
                }
            }
            // The list is never shorter than its base size; otherwise the height is row count
            // times row spacing.
            gui.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                Mathf.Max(gui.m_recipeListBaseSize, gui.m_availableRecipes.Count * gui.m_recipeListSpace));
        }

        internal static bool Draw(InventoryGui gui, Player player, float dt)
        {
            // Returning true leaves the frame to the game when the station has not taken over.
            if (!_active)
            {
                return true;
            }
            // If the player leaves the station or the plugin is switched off with the panel open,
            // the takeover is undone and the panel closes.
            if (!AscensionPlugin.Enabled.Value || !AtStation(player))
            {
                Restore(gui);
                gui.Hide();
                return true;
            }
            Labels(gui);
            CraftingStation station = player.GetCurrentCraftingStation();
            gui.m_craftingStationName.text = AscensionKit.L(station.m_name);
            gui.m_craftingStationIcon.gameObject.SetActive(true);
            gui.m_craftingStationIcon.sprite = station.m_icon;
            gui.m_craftingStationLevel.text = station.GetLevel().ToString();
            gui.m_craftingStationLevelRoot.gameObject.SetActive(true);
            gui.m_variantButton.gameObject.SetActive(false);
            gui.m_minStationLevelIcon.gameObject.SetActive(false);
            // The game's description text is switched off because the area covers its rectangle.
            gui.m_recipeDecription.enabled = false;
            ItemDrop.ItemData selected = gui.m_selectedRecipe.ItemData;
            Mode mode = Current(gui);
            // Follow is called only on a change of selection, not every frame.
            if (selected != _lastSelected)
            {
                _lastSelected = selected;
                AscensionSocketPanel.Follow(gui, selected);
            }
            (Mode, int, bool, int, int, int, int, int, bool, int) key =
                (mode,
                 selected == null ? 0 : Id(selected),
                 gui.m_selectedRecipe.Recipe,
                 AscensionRuneInterface.Version(player.GetInventory()),
                 AscensionRunes.Revision,
                 _material == null ? 0 : Id(_material),
                 StonesKey(),
                 AscensionRuneActions.Limit(player), AscensionRuneActions.NoCost(player), _shown.Length);
            // The screen is redrawn only when some part of the key differs from the last drawn
            // one.
            if (!_drawn.Equals(key))
            {
                _drawn = key;
                // The empty screen shows when there is no recipe, no selection, or the selected
                // item has left the inventory.
                if (!gui.m_selectedRecipe.Recipe || selected == null || !player.GetInventory().ContainsItem(selected))
                {
                    ShowEmpty(gui, player, mode);
                }
                else if (mode == Mode.Refine)
                {
                    ShowRefine(gui, player, selected);
                }
                else if (mode == Mode.Evolve)
                {
                    ShowEvolution(gui, player, selected);
                }
                else
                {
                    ShowSockets(gui, player, selected);
                }
                // Drawing can change the material, the stones and _shown. Storing their post-draw
                // values stops the next frame from redrawing just because this draw changed them.
                // The selection, recipe, limit and no-cost parts keep their earlier values.
                _drawn = (mode, _drawn.Selected, _drawn.HasRecipe, AscensionRuneInterface.Version(player.GetInventory()), AscensionRunes.Revision,
                    _material == null ? 0 : Id(_material), StonesKey(),
                    _drawn.Limit, _drawn.NoCost, _shown.Length);
            }
            // The timer advances every frame, whether or not a redraw happened.
            Timer(gui, player, dt);
            return false;
        }

        /// <summary>A combined identity of the stones currently placed in the
        /// three slots; the key only has to notice a change.</summary>
        private static int StonesKey()
        {
            // Combines the three ids in order. With all three slots empty the result is 17 → 527 →
            // 16337 → 506447.
            int key = 17;
            foreach (ItemDrop.ItemData? stone in Stones)
            {
                key = key * 31 + (stone == null ? 0 : Id(stone));
            }
            return key;
        }

        /// <summary>Clears the header, the requirement placards, the button
        /// and its tooltip, and hides the area.</summary>
        private static void Empty(InventoryGui gui)
        {
            // Used when the selected item does not fit its screen, for example a tier-0 item on
            // the refine screen.
            gui.m_recipeIcon.enabled = false;
            gui.m_recipeName.enabled = false;
            gui.m_itemCraftType.gameObject.SetActive(false);
            gui.m_craftButton.GetComponent<UITooltip>().m_text = "";
            gui.m_craftButton.interactable = false;
            foreach (GameObject box in gui.m_recipeRequirementList)
            {
                InventoryGui.HideRequirement(box.transform);
            }
            HideArea();
        }

        private static void ShowEmpty(InventoryGui gui, Player player, Mode mode)
        {
            gui.m_recipeIcon.enabled = false;
            gui.m_recipeName.enabled = false;
            Notice(gui, "");
            foreach (GameObject box in gui.m_recipeRequirementList)
            {
                InventoryGui.HideRequirement(box.transform);
            }
            // The label doubles as the message shown in the area and as the button's blocker, so
            // the button is disabled with that text as its tooltip.
            string label = mode == Mode.Refine ? "$va_station_no_stones" :
                mode == Mode.Evolve ? "$va_station_no_runes" : "$va_station_no_equipment";
            Craft(gui, mode == Mode.Refine ? "$va_stone_refine" :
                mode == Mode.Evolve ? "$va_socket_upgrade" : "$va_socket_open", label);
            int limit = AscensionRuneActions.Limit(player);
            // The key carries the limit because the sockets screen draws that many empty cells.
            string key = "X|" + mode + "|" + limit + "|" + AscensionRunes.Revision;
            if (_shown == key && _area)
            {
                return;
            }
            Transform? panel = Show(gui, mode);
            if (!panel)
            {
                return;
            }
            _shown = key;
            if (mode == Mode.Sockets)
            {
                Write(panel!, "Count", "");
                // For example, a limit of 3 shows three empty socket cells and hides the rest.
                PutSockets(panel!, null, limit, null);
                Write(panel!, "Effects", "");
                Write(panel!, "Hint", "");
                Manage(panel!, false);
            }
            else if (mode == Mode.Evolve)
            {
                PutItem(panel!, "Principal", null, 1f, null);
                Write(panel!, "PrincipalCaption", AscensionKit.L("$va_socket_primary_slot"));
                PutItem(panel!, "Material", null, 1f, null);
                Write(panel!, "MaterialCaption", "");
                PutItem(panel!, "Result", null, 1f, null);
                Write(panel!, "ResultCaption", AscensionKit.L("$va_socket_result_slot"));
                Write(panel!, "Values", "");
                Write(panel!, "Hint", "");
            }
            else
            {
                for (int index = 0; index < Stones.Length; index++)
                {
                    PutItem(panel!, "Stone_" + (index + 1), null, 1f, null);
                }
                Write(panel!, "StonesCaption", "");
                PutItem(panel!, "Result", null, 1f, null);
                Write(panel!, "ResultCaption", AscensionKit.L("$va_socket_result_slot"));
                Write(panel!, "Hint", "");
            }
            Write(panel!, "Notice", "");
            Write(panel!, "Info", AscensionKit.L(label));
        }

        private static void Header(InventoryGui gui, ItemDrop.ItemData item, string name)
        {
            gui.m_recipeIcon.enabled = true;
            gui.m_recipeName.enabled = true;
            gui.m_recipeIcon.sprite = item.GetIcon();
            gui.m_recipeName.text = name;
        }

        /// <summary>
        /// A tab caption: the localized text in capitals.
        /// </summary>
        private static string Tab(string key)
        {
            return AscensionKit.L(key).ToUpperInvariant();
        }

        private static void Labels(InventoryGui gui)
        {
            // Reapplied on every Panel and Draw call, so the tabs keep the station's captions.
            AscensionRuneWidgets.Label(gui.m_tabCraft, Tab("$va_socket_tab"));
            AscensionRuneWidgets.Label(gui.m_tabUpgrade, Tab("$va_socket_upgrade_tab"));
            if (_refineTab)
            {
                AscensionRuneWidgets.Label(_refineTab!, Tab("$va_stone_tab"));
            }
        }

        private static void Notice(InventoryGui gui, string text)
        {
            // The game's craft-type line is hidden; the text is stored and written into the area
            // by each screen.
            gui.m_itemCraftType.gameObject.SetActive(false);
            _notice = text;
        }

        private static void Craft(InventoryGui gui, string label, string blocker)
        {
            // An empty blocker enables the button with no tooltip. Otherwise the button is
            // disabled and the localized blocker becomes its tooltip.
            gui.m_craftButton.interactable = blocker.Length == 0;
            gui.m_craftButton.GetComponentInChildren<TMP_Text>(true).text = AscensionKit.L(label);
            gui.m_craftButton.GetComponent<UITooltip>().m_text = blocker.Length == 0 ? "" : AscensionKit.L(blocker);
        }

        /// <summary>A copy of the stone of the given rank, used only for its
        /// name and icon in a slot that asks for one.</summary>
        private static ItemDrop.ItemData? Required(int rank)
        {
            // Returns null when ObjectDB is not ready or no prefab exists for that rank.
            GameObject? prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(AscensionEvolutionStones.Prefab(rank)) : null;
            if (!prefab || !prefab!.TryGetComponent(out ItemDrop drop))
            {
                return null;
            }
            // The clone receives the stone's prefab as its drop prefab, which the slot uses to
            // draw the placeholder.
            ItemDrop.ItemData result = drop.m_itemData.Clone();
            result.m_dropPrefab = prefab;
            return result;
        }

        private static int Id(ItemDrop.ItemData item)
        {
            // An identity hash of the object, so two identical items in different slots still get
            // different ids.
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(item);
        }

        /// <summary>
        /// Runs the panel's craft timer and, once it is due, performs the
        /// action. The item and the material chosen at press time are used,
        /// not whatever is selected or inserted when the timer runs out.
        /// </summary>
        private static void Timer(InventoryGui gui, Player player, float dt)
        {
            // A negative timer means no craft is running; the button is shown again.
            if (gui.m_craftTimer < 0f)
            {
                gui.m_craftProgressPanel.gameObject.SetActive(false);
                gui.m_craftButton.gameObject.SetActive(true);
                return;
            }
            // If the captured item leaves the inventory mid-craft, the craft is cancelled without
            // an action.
            if (_craftItem == null || !player.GetInventory().ContainsItem(_craftItem))
            {
                gui.m_craftTimer = -1f;
                _craftMaterial = null;
                _craftItem = null;
                return;
            }
            gui.m_craftButton.gameObject.SetActive(false);
            gui.m_craftProgressPanel.gameObject.SetActive(true);
            gui.m_craftProgressBar.SetMaxValue(gui.m_craftDuration);
            gui.m_craftProgressBar.SetValue(gui.m_craftTimer);
            // The timer counts up by frame time. A duration of 2 s at 60 frames per second
            // completes after about 120 frames.
            gui.m_craftTimer += dt;
            if (gui.m_craftTimer < gui.m_craftDuration)
            {
                return;
            }
            // Reset before the action, so the action runs only once per press.
            gui.m_craftTimer = -1f;
            ItemDrop.ItemData target = _craftItem;
            ItemDrop.ItemData? material = _craftMaterial;
            _craftMaterial = null;
            _craftItem = null;
            // The mode captured at press time picks the action, which returns a status key that is
            // then reported.
            string status = _craftMode == Mode.Refine ? AscensionRuneActions.Refine(player, _craftStones) :
                _craftMode == Mode.Evolve ? AscensionRuneActions.Upgrade(player, target, material) :
                AscensionRuneActions.Open(player, target);
            // The evolution material is cleared after the attempt. Clearing _stonesFor makes
            // refining refill its slots.
            if (_craftMode == Mode.Evolve)
            {
                _material = null;
            }
            if (_craftMode == Mode.Refine)
            {
                _stonesFor = null;
            }
            _craftStones = new ItemDrop.ItemData?[0];
            // The refine failure message also receives the number of stones lost.
            if (status == AscensionRuneActions.RefineFailed)
            {
                AscensionRuneActions.Report(player, status, [ AscensionEvolutionStones.StonesLost().ToString() ]);
            }
            else
            {
                AscensionRuneActions.Report(player, status);
            }
            // The list is rebuilt, since the action may have consumed or replaced items.
            gui.UpdateCraftingPanel();
            // After a successful upgrade the rune object may be gone. The row with the same prefab
            // one rank higher is selected instead: a +3 rune leads to the +4 row.
            if (_craftMode == Mode.Evolve && status == AscensionRuneActions.Upgraded && !player.GetInventory().ContainsItem(target))
            {
                int found = gui.m_availableRecipes.FindIndex(pair =>
                    pair.ItemData != null && pair.ItemData.m_dropPrefab == target.m_dropPrefab &&
                    AscensionSockets.Rank(pair.ItemData) == AscensionSockets.Rank(target) + 1);
                if (found >= 0)
                {
                    gui.SetRecipe(found, true);
                }
            }
            // Forces the area to redraw with the new inventory.
            _shown = "";
        }

        internal static bool Press(InventoryGui gui)
        {
            // True hands the press back to the game when the station has not taken over.
            if (!_active)
            {
                return true;
            }
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData selected = gui.m_selectedRecipe.ItemData;
            // A disabled button or a running timer makes the press do nothing, but the game's own
            // handling is still blocked.
            if (!player || selected == null || !gui.m_craftButton.interactable || gui.m_craftTimer >= 0f)
            {
                return false;
            }
            _craftItem = selected;
            _craftMode = Current(gui);
            _craftMaterial = _craftMode == Mode.Evolve ? _material : null;
            // The clone keeps the craft's stones fixed even if the slots are edited while the
            // timer runs.
            _craftStones = _craftMode == Mode.Refine ? (ItemDrop.ItemData?[]) Stones.Clone() : new ItemDrop.ItemData?[0];
            // Starting at zero hands control to Timer on the next Draw.
            gui.m_craftTimer = 0f;
            if (gui.CraftingVibration)
            {
                UnityEngine.Object.Instantiate(gui.CraftingVibration);
            }
            return false;
        }

        /// <summary>
        /// Drops the remembered insert; a different rune or a fresh panel
        /// carries no stone, so one cannot leak from one to the next.
        /// </summary>
        internal static void Selected()
        {
            _material = null;
        }

        private static void Restore(InventoryGui gui)
        {
            // Nothing to undo when the station never took over and no captions were captured.
            if (!_active && _craftLabel == null && _upgradeLabel == null)
            {
                return;
            }
            _active = false;
            _stonesFor = null;
            _lastSelected = null;
            _material = null;
            _craftMaterial = null;
            _craftItem = null;
            // Leaving from refine makes the sockets tab current, matching Panel's default.
            if (_refine)
            {
                _refine = false;
                gui.m_tabCraft.interactable = false;
                gui.m_tabUpgrade.interactable = true;
            }
            // The refine tab is hidden, not destroyed; Panel reuses and reactivates it.
            if (_refineTab)
            {
                _refineTab!.gameObject.SetActive(false);
            }
            if (_craftLabel != null)
            {
                AscensionRuneWidgets.Label(gui.m_tabCraft, _craftLabel);
            }
            if (_upgradeLabel != null)
            {
                AscensionRuneWidgets.Label(gui.m_tabUpgrade, _upgradeLabel);
            }
            // Cleared so the next Panel captures the game's captions afresh.
            _upgradeLabel = null;
            _craftLabel = null;
            HideArea();
        }

        private static void ClearRecipes()
        {
            foreach (Recipe recipe in Recipes)
            {
                // Entries destroyed elsewhere read as false and are skipped.
                if (recipe)
                {
                    UnityEngine.Object.Destroy(recipe);
                }
            }
            Recipes.Clear();
        }

        internal static void Dispose()
        {
            // Restore runs only while an InventoryGui instance exists.
            if (InventoryGui.instance)
            {
                Restore(InventoryGui.instance);
            }
            ClearRecipes();
            if (_area)
            {
                UnityEngine.Object.Destroy(_area!.gameObject);
            }
            _area = null;
            if (_refineTab)
            {
                UnityEngine.Object.Destroy(_refineTab!.gameObject);
            }
            _refineTab = null;
            _hooked = null;
            AscensionSocketPanel.Dispose();
        }

        /// <summary>
        /// The refining screen: three stones of the selected tier combine into
        /// one of the next tier. The placards show the cost, the notice the
        /// risk, and the slots the stones taken from the inventory.
        /// </summary>
        private static void ShowRefine(InventoryGui gui, Player player, ItemDrop.ItemData selected)
        {
            int tier = AscensionEvolutionStones.Tier(selected);
            if (tier == 0)
            {
                Empty(gui);
                return;
            }
            // Auto-fill runs only when the selected stone changes, so slots the player edited
            // survive redraws.
            if (_stonesFor != selected)
            {
                _stonesFor = selected;
                FillStones(player, tier);
            }
            // Stones that left the inventory or no longer match the tier are removed from their
            // slots.
            foreach (int index in Enumerable.Range(0, Stones.Length))
            {
                if (Stones[index] != null && (!player.GetInventory().ContainsItem(Stones[index]) ||
                                              AscensionEvolutionStones.Tier(Stones[index]!) != tier))
                {
                    Stones[index] = null;
                }
            }
            Header(gui, selected, AscensionKit.L(selected.m_shared.m_name));
            // Tier 8 is the top: no cost is shown, no placeholder is drawn and no result is
            // previewed.
            bool maxed = tier >= AscensionEvolutionStones.Count;
            Piece.Requirement[]? cost = maxed ? null : AscensionEvolutionStones.RefineCost(tier);
            int drawn = 0;
            if (cost != null)
            {
                foreach (Piece.Requirement requirement in cost)
                {
                    if (drawn >= gui.m_recipeRequirementList.Length)
                    {
                        break;
                    }
                    // SetupRequirement reports whether it used the placard; only used placards
                    // advance the index.
                    if (InventoryGui.SetupRequirement(gui.m_recipeRequirementList[drawn].transform, requirement, player, true, 1, 1))
                    {
                        drawn++;
                    }
                }
            }
            // Placards past the drawn ones are hidden, so leftovers from an earlier screen cannot
            // stay visible.
            for (int index = drawn; index < gui.m_recipeRequirementList.Length; index++)
            {
                InventoryGui.HideRequirement(gui.m_recipeRequirementList[index].transform);
            }
            // A chance of 100 or more shows no notice. Below that, the notice gives the chance and
            // the number of stones lost.
            float chance = AscensionEvolutionStones.RefineChance(tier);
            Notice(gui, maxed ? AscensionKit.L("$va_stone_maxed") :
                chance >= 100f ? "" :
                AscensionKit.L("$va_stone_refine_risk", [ AscensionKit.Number(chance), AscensionEvolutionStones.StonesLost().ToString() ]));
            string blocker = AscensionRuneActions.RefineBlocker(player, tier);
            // Even when refining is allowed, the button stays disabled until the three slots hold
            // fitting stones.
            if (blocker.Length == 0 && !AscensionRuneActions.FitsStones(player, Stones, tier))
            {
                blocker = AscensionKit.L("$va_stone_slots_hint", [ "+" + tier ]);
            }
            Craft(gui, "$va_stone_refine", blocker);
            // The key includes the stone ids, the owned count and the notice, so any of these
            // changing rebuilds the area.
            string key = "R|" + tier + "|" + string.Join(",", Stones.Select(stone => stone == null ? 0 : Id(stone))) + "|" + AscensionRuneActions.StonesOwned(player, tier) + "|" + _notice + "|" + AscensionRunes.Revision;
            if (_shown == key && _area)
            {
                return;
            }
            Transform? panel = Show(gui, Mode.Refine);
            if (!panel)
            {
                return;
            }
            _shown = key;
            // Empty slots show a faded stone of the required tier, unless the tier is maxed.
            ItemDrop.ItemData? placeholder = maxed ? null : Required(tier);
            for (int index = 0; index < Stones.Length; index++)
            {
                // Copied because the lambda would otherwise see the loop variable's final value,
                // Stones.Length.
                int slot = index;
                PutItem(panel!, "Stone_" + (index + 1), Stones[index] ?? placeholder, Stones[index] == null && placeholder != null ? 0.35f : 1f,
                    () => PickStone(gui, player, slot, tier));
            }
            Write(panel!, "StonesCaption", AscensionKit.L("$va_stone_slots_caption", [
                "+" + tier
            ]));
            // The result slot previews the next tier's stone at partial opacity.
            PutItem(panel!, "Result", maxed ? null : Required(tier + 1), 0.55f, null);
            Write(panel!, "ResultCaption", AscensionKit.L("$va_socket_result_slot"));
            Write(panel!, "Info", maxed ? AscensionKit.L("$va_stone_maxed") :
                AscensionKit.L("$va_stone_refine_info", [
                    AscensionArt.Colored(AscensionArt.Gold, "+" + tier),
                    AscensionArt.Colored(AscensionArt.Gold, "+" + (tier + 1))
                ]));
            Write(panel!, "Notice", _notice);
            Write(panel!, "Hint", maxed ? "" :
                AscensionKit.L("$va_stone_owned", [ AscensionRuneActions.StonesOwned(player, tier).ToString() ]));
        }

        /// <summary>
        /// Fills the three slots from the inventory's stones of the tier, a
        /// stack counting once per stone; fewer than three leaves all empty.
        /// </summary>
        private static void FillStones(Player player, int tier)
        {
            // Slots are cleared before filling so no stone from a previous tier remains.
            Array.Clear(Stones, 0, Stones.Length);
            int used = 0;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems()
                         .Where(item => AscensionEvolutionStones.Tier(item) == tier))
            {
                // Stacks fill slots in order: stacks of 2 and 5 give [A, A, B].
                for (int copy = 0; copy < item.m_stack && used < Stones.Length; copy++)
                {
                    Stones[used++] = item;
                }
            }
            // With fewer than three stones owned, the slots are left empty rather than partly
            // filled.
            if (used < Stones.Length)
            {
                Array.Clear(Stones, 0, Stones.Length);
            }
        }

        /// <summary>
        /// Places the stone dragged from the player's inventory into the slot;
        /// a click without a drag empties it. A stone of another tier, or a
        /// stack already used up by the other slots, is refused.
        /// </summary>
        private static void PickStone(InventoryGui gui, Player player, int slot, int tier)
        {
            // A click with nothing dragged empties the slot.
            ItemDrop.ItemData drag = gui.m_dragItem;
            if (drag == null)
            {
                Stones[slot] = null;
                _shown = "";
                return;
            }
            // Items dragged from another container are ignored.
            if (gui.m_dragInventory != player.GetInventory())
            {
                return;
            }
            // Counts how many other slots already use the dragged stack. A stack of 2 already in
            // slots 1 and 2 cannot go into slot 3, since 2 <= 2.
            int placed = Stones.Where((stone, index) => index != slot && stone == drag).Count();
            if (AscensionEvolutionStones.Tier(drag) != tier || drag.m_stack <= placed)
            {
                AscensionRuneActions.Report(player, "$va_stone_slot_invalid", [ "+" + tier ]);
                return;
            }
            Stones[slot] = drag;
            // The drag ends once the stone is placed.
            gui.SetupDragItem(null, null, 1);
            _shown = "";
        }

        /// <summary>
        /// Principal left, material right, result under: the rune rises one
        /// rank, and its material is the stone of the rune's current rank.
        /// </summary>
        private static void ShowEvolution(InventoryGui gui, Player player, ItemDrop.ItemData rune)
        {
            // The key returned by TryRune is used below to look up the rune's effect.
            if (!AscensionSockets.TryRune(rune, out string key))
            {
                Empty(gui);
                return;
            }
            // The material is rechecked on every redraw and dropped if it no longer fits.
            if (_material != null && !AscensionRuneActions.FitsMaterial(player, rune, _material))
            {
                _material = null;
            }
            int rank = AscensionSockets.Rank(rune);
            RuneEffect effect = AscensionRunes.ByKey[key];
            Header(gui, rune, AscensionKit.L(rune.m_shared.m_name) + " +" + rank);
            foreach (GameObject box in gui.m_recipeRequirementList)
            {
                InventoryGui.HideRequirement(box.transform);
            }
            // Rank 9 is the top; no chance, material or preview applies.
            bool maxed = rank >= AscensionRunes.MaxLevel;
            if (maxed)
            {
                Notice(gui, AscensionKit.L("$va_rune_maxed"));
            }
            else
            {
                // The chance shown is the one for reaching the next rank.
                float chance = AscensionRunes.SuccessChance(key, rank + 1);
                Notice(gui, chance >= 100f ? "" : AscensionKit.L("$va_socket_upgrade_risk", [ AscensionKit.Number(chance) ]));
            }
            // Checks run in order: disabled rune first, then maxed, then missing material.
            string blocker = !AscensionRunes.Enabled(key) ? "$va_rune_disabled" : maxed ? "$va_rune_maxed" :
                _material == null ? AscensionKit.L("$va_socket_material_hint", [ "+" + rank ]) : "";
            Craft(gui, "$va_socket_upgrade", blocker);
            // The key includes the stack size, so a change in count redraws the screen.
            string shownKey = "E|" + Id(rune) + "|" + rank + "|" + rune.m_stack + "|" + (_material == null ? 0 : Id(_material)) + "|" + _notice + "|" + AscensionRunes.Revision;
            if (_shown == shownKey && _area)
            {
                return;
            }
            Transform? panel = Show(gui, Mode.Evolve);
            if (!panel)
            {
                return;
            }
            _shown = shownKey;
            PutItem(panel!, "Principal", rune, 1f, () => PickPrincipal(gui, player));
            Write(panel!, "PrincipalCaption", AscensionKit.L("$va_socket_primary_slot"));
            // With no material chosen, a faded stone of the rune's current rank shows what is
            // needed.
            ItemDrop.ItemData? placeholder = _material == null && !maxed ? Required(rank) : null;
            PutItem(panel!, "Material", _material ?? placeholder, placeholder != null ? 0.35f : 1f, () => PickMaterial(gui, player, rune));
            Write(panel!, "MaterialCaption", AscensionKit.L("$va_socket_stone_slot", [ "+" + rank ]));
            ItemDrop.ItemData? preview = null;
            if (!maxed)
            {
                // The preview is a clone with m_quality raised by one: a +4 rune previews with
                // quality 5.
                preview = rune.Clone();
                preview.m_quality = rank + 1;
            }
            PutItem(panel!, "Result", preview, 0.55f, null);
            Write(panel!, "ResultCaption", AscensionKit.L("$va_socket_result_slot"));
            // Current and next effect lines are built from the same effect token with the values
            // for rank and rank + 1.
            string now = AscensionArt.Colored(AscensionArt.Gold, "+" + rank) + "  " +
                         AscensionKit.L(effect.Token, AscensionKit.Number(AscensionRunes.Value(key, rank)));
            string next = maxed ? AscensionKit.L("$va_rune_maxed") :
                "→ " + AscensionArt.Colored(AscensionArt.Gold, "+" + (rank + 1)) + "  " +
                AscensionKit.L(effect.Token, AscensionKit.Number(AscensionRunes.Value(key, rank + 1)));
            Write(panel!, "Values", AscensionKit.L("$va_runename_" + key) + "\n" + now + "\n" + next);
            Write(panel!, "Info", "");
            Write(panel!, "Notice", _notice);
            Write(panel!, "Hint", maxed ? "" : _material == null ?
                AscensionKit.L("$va_socket_material_hint", [ "+" + rank ]) :
                AscensionKit.L("$va_socket_upgrade_warning"));
        }

        /// <summary>
        /// Drags straight from the player's own inventory into the principal
        /// slot; only a rune that is listed qualifies, and it becomes the
        /// selection.
        /// </summary>
        private static void PickPrincipal(InventoryGui gui, Player player)
        {
            ItemDrop.ItemData drag = gui.m_dragItem;
            // Only a rune dragged from the player's own inventory is considered.
            if (drag == null || gui.m_dragInventory != player.GetInventory()
                || !AscensionSockets.TryRune(drag, out _))
            {
                return;
            }
            // The drag is cleared even when the rune has no row, so nothing stays attached to the
            // cursor.
            int found = gui.m_availableRecipes.FindIndex(pair => pair.ItemData == drag);
            gui.SetupDragItem(null, null, 1);
            if (found < 0)
            {
                return;
            }
            // A new principal drops the material chosen for the old one.
            _material = null;
            gui.SetRecipe(found, true);
            _shown = "";
        }

        /// <summary>
        /// Held until consumed or until the rune or screen changes; rechecked
        /// on every redraw against the stacks actually still there.
        /// </summary>
        private static void PickMaterial(InventoryGui gui, Player player, ItemDrop.ItemData rune)
        {
            ItemDrop.ItemData drag = gui.m_dragItem;
            if (drag == null)
            {
                // A click with nothing dragged removes the material.
                _material = null;
                _shown = "";
                return;
            }
            if (gui.m_dragInventory != player.GetInventory())
            {
                return;
            }
            // A stone that does not fit the rune's rank is refused with a message naming the rank
            // needed.
            if (!AscensionRuneActions.FitsMaterial(player, rune, drag))
            {
                AscensionRuneActions.Report(player, "$va_socket_material_invalid",
                    [ "+" + AscensionSockets.Rank(rune) ]);
                return;
            }
            _material = drag;
            gui.SetupDragItem(null, null, 1);
            _shown = "";
        }

        private static void ShowSockets(InventoryGui gui, Player player, ItemDrop.ItemData item)
        {
            // Sockets already open on the item; their count drives the cost, the chance and the
            // cells drawn.
            IReadOnlyList<RuneSocket> slots = AscensionSockets.Read(item);
            int limit = AscensionRuneActions.Limit(player);
            Header(gui, item, AscensionKit.L(item.m_shared.m_name));
            string blocker = AscensionRuneActions.OpenBlocker(player, item);
            // Opening is offered only below the limit, on an eligible item, for a single item.
            bool canOpen = slots.Count < limit && AscensionRunes.Eligible(item) && item.m_stack == 1;
            // The cost depends on how many sockets are already open.
            Piece.Requirement[]? cost = canOpen ? AscensionRuneActions.Costs(item, slots.Count) : null;
            int drawn = 0;
            if (cost != null)
            {
                foreach (Piece.Requirement requirement in cost)
                {
                    if (drawn >= gui.m_recipeRequirementList.Length)
                    {
                        break;
                    }
                    if (InventoryGui.SetupRequirement(gui.m_recipeRequirementList[drawn].transform, requirement, player, true, 1, 1))
                    {
                        drawn++;
                    }
                }
            }
            for (int index = drawn; index < gui.m_recipeRequirementList.Length; index++)
            {
                InventoryGui.HideRequirement(gui.m_recipeRequirementList[index].transform);
            }
            if (!canOpen)
            {
                Notice(gui, AscensionKit.L(slots.Count >= limit ? "$va_socket_limit" : AscensionRuneActions.Unavailable));
            }
            else
            {
                // The chance table is indexed by the sockets already open: with 2 open, the third
                // entry gives the chance for the third socket.
                int chance = AscensionPlugin.SocketChances[slots.Count].Value;
                // The risk message differs depending on whether a failure can break the equipment.
                Notice(gui, chance >= 100 ? "" : AscensionKit.L(AscensionRuneActions.CanBreakEquipment
                    ? "$va_socket_open_risk" : "$va_socket_open_risk_costs",
                    [ chance.ToString() ]));
            }
            Craft(gui, "$va_socket_open", blocker);
            // The raw socket data string is part of the key, so any change to the sockets redraws
            // the screen.
            string key = "S|" + Id(item) + "|" + (item.m_customData.TryGetValue(AscensionSockets.DataKey, out string stored) ? stored : "") + "|" + limit + "|" + _notice + "|" + AscensionRunes.Revision;
            if (_shown == key && _area)
            {
                return;
            }
            Transform? panel = Show(gui, Mode.Sockets);
            if (!panel)
            {
                return;
            }
            _shown = key;
            Write(panel!, "Count", AscensionKit.L("$va_socket_count", [
                "" + slots.Count,
                "" + limit
            ]));
            // Only the open sockets are drawn, and clicking any of them opens the socket panel for
            // this item.
            PutSockets(panel!, slots, slots.Count, () => AscensionSocketPanel.Open(gui, item));
            // When the second row is showing, the effects box shrinks. With 5 or fewer sockets its
            // height is 140 at y -14; with more it is 82 at y -43.
            float height = slots.Count > RowCells ? -2 : 56f;
            string color = AscensionArt.Hex(AscensionRunes.RarityTextColor(AscensionRunes.Rarity(item)));
            List<string> entries = slots.Where(slot => slot.Occupied).Select(slot =>
                AscensionRuneInterface.SocketDescription(slot.Key, slot.Rank, color)).ToList();
            // The text reads "none open" when no socket exists, "no runes" when the sockets are
            // empty, and otherwise lists one line per occupied socket.
            string summary = slots.Count == 0 ? AscensionKit.L("$va_socket_none_open") :
                entries.Count == 0 ? AscensionKit.L("$va_socket_no_runes") : string.Join("\n", entries);
            TMP_Text? effects = Write(panel!, "Effects", summary);
            if (effects)
            {
                effects!.rectTransform.sizeDelta = new Vector2(effects.rectTransform.sizeDelta.x, height + 84f);
                effects.rectTransform.anchoredPosition = new Vector2(0f, (height - 84f) / 2f);
            }
            Write(panel!, "Info", "");
            Write(panel!, "Notice", _notice);
            Write(panel!, "Hint", slots.Count > 0 ? AscensionKit.L("$va_socket_click_hint") : "");
            // The manage button shows only when there are sockets to manage.
            Manage(panel!, slots.Count > 0);
        }
    }
}
