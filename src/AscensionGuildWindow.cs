/*
 * Runs a clan window as one static class: a sidebar menu and a scrolling body whose content
 * depends on `_tab` ("catalog", "detail", "own", "invites", "quests" or "edit"). `Open` builds the
 * UI on first use and sends a "refresh" command. `Tick` is the driver while the window is open: it
 * updates member health labels in place, closes the window when the local player is missing or
 * dead, and fades the status toast. It redraws the sidebar or body only when a string key, built
 * from everything those panels show, differs from the last drawn key. Button handlers change state
 * that the keys include, or clear `_bodyKey`, and send `GuildCommand`s through
 * `AscensionGuilds.Send`. `OperationCompleted` then clears the pending save flags.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VikingsAscension;

internal static class AscensionGuildWindow
{
    /// <summary>
    /// Holds 24 colour codes without a leading '#'. The edit view lays them out in a 12-column
    /// grid, which gives two rows. The selected code is stored in `_draft.Color`. `Hex` adds the
    /// '#' to parse a code, and `Colored` puts it into a rich-text colour tag.
    /// </summary>
    private static readonly string[] Palette = new string[]
    {
        "D6AF68", "E0A040", "D9822B", "B5532A", "C0392B", "8E1B1B", "D46A8C", "8E44AD", "6C5CE7", "3F6FD8",
        "5DADE2", "1ABC9C", "2E8B57", "9ACD32", "808000", "C2B280", "8B5A2B", "A57C52", "BDC3C7", "708090",
        "4A5560", "F0E6D2", "FFFFFF", "2B2B2B"
    };

    private const float SideWidth = 300f;
    private const float MainWidth = 1040f;
    private const float MainHeight = 720f;
    private const float Gap = 24f;
    /// <summary>
    /// These panel sizes are passed once to `Panels` in `Build`. `SwitchHeight` is also reused for
    /// the sidebar name label and for each toggle row in `Switch`.
    /// </summary>
    private const float Offset = -24f;
    private const float SwitchHeight = 36f;

    /// <summary>
    /// `_screen` wraps the window root. `IsOpen` also looks at its `Closing` flag, so a window that
    /// is animating shut already counts as closed.
    /// </summary>
    private static AscensionScreen? _screen;

    private static GameObject? _root;

    private static RectTransform? _side;

    private static RectTransform? _body;

    private static TMP_InputField? _name;

    private static TMP_InputField? _description;

    private static TMP_Text? _heading;

    private static TMP_Text? _status;

    private static ScrollRect? _scroll;

    /// <summary>
    /// Holds the unscaled time at which the toast has fully faded. `Toast` sets it 4 seconds ahead,
    /// and `Tick` fades the text over the last 0.6 seconds before it.
    /// </summary>
    private static float _statusUntil;

    /// <summary>
    /// Works with `_requested` to throttle the "members" request in `Detail`. The same guild is
    /// asked for at most once every 5 seconds, and `Close` clears `_requested` so that reopening
    /// asks again at once.
    /// </summary>
    private static float _requestedUntil;

    private static bool _online;

    /// <summary>
    /// `_keyCapacity` and `_keyLoadingTick` join the other `_key*` fields below as the inputs
    /// remembered by `BodyKey`. While all of them match, the cached body key is reused without
    /// rebuilding the string.
    /// </summary>
    private static int _keyCapacity;

    private static int _keyLoadingTick;

    /// <summary>
    /// Holds the frame number of the last `Close`. It starts at -1 so that `ClosedThisFrame` stays
    /// false until the window has been closed once.
    /// </summary>
    private static int _closed = -1;

    private static string _tab = "catalog";

    /// <summary>
    /// Holds the id of the guild shown in the "detail" tab. It is set by the View button in
    /// `Catalog`.
    /// </summary>
    private static string _selected = "";

    private static string _search = "";

    /// <summary>
    /// `_sideKey` and `_bodyKey` hold the keys of what is currently drawn. Setting either to ""
    /// makes the next `Tick` redraw that panel, because a built key never equals "".
    /// </summary>
    private static string _sideKey = "";

    private static string _bodyKey = "";

    private static string _statusText = "";

    private static string _requested = "";

    private static bool _keyOnline;

    private static bool _keyRecruitment;

    private static long _keyRevision = -1L;

    private static long _sideRevision = -1L;

    private static string _sideTab = "";

    private static bool _sideQuests;

    private static string _cachedSideKey = "";

    private static string _keyTab = "";

    private static string _keySelected = "";

    private static string _keySearch = "";

    private static string _cachedBodyKey = "";

    /// <summary>
    /// Holds the action a pending confirmation will run. While it is non-null, `Draw` shows only
    /// the confirm prompt with Confirm and Cancel buttons, whatever the tab. `Tab` and `Close` drop
    /// the action.
    /// </summary>
    private static Action? _confirmation;

    private static string _confirmText = "";

    /// <summary>
    /// Holds the command that the edit view fills in and `Save` sends as is. `BeginEdit` replaces
    /// it each time the edit view opens, so this initial value only covers the state before any
    /// edit.
    /// </summary>
    private static GuildCommand _draft = new()
    {
        Flag = true
    };

    /// <summary>
    /// Holds the profile values as they were when editing began, or after the last successful save.
    /// `Dirty` compares `_draft` against them.
    /// </summary>
    private static GuildCommand _original = new();

    /// <summary>
    /// `IconCells` and `ColorCells` are keyed by icon name or colour code. They hold the images
    /// that `PaintIcons` and `PaintColors` recolour. `Draw` empties both because it destroys the
    /// cells they point to.
    /// </summary>
    private static readonly Dictionary<string, (Image Icon, Image Border)> IconCells = new();

    private static readonly Dictionary<string, (Image Color, Image Border)> ColorCells = new();

    private static AscensionButton? _save;

    /// <summary>
    /// `_saving` is set when a create or edit is sent and cleared by `OperationCompleted` or
    /// `MembershipChanged`. It keeps the save button disabled so the command is not sent twice.
    /// </summary>
    private static bool _saving;

    private static bool _recruitmentSaving;

    /// <summary>
    /// Maps each own-guild member id to that member's health label and the values last written into
    /// it, plus the language. `Tick` compares the tuple with live data and rewrites only labels
    /// that changed. Health changes therefore need no full body redraw, and `MemberKey` leaves
    /// health out.
    /// </summary>
    private static readonly Dictionary<string, (TMP_Text Text, float Health, float MaxHealth, bool Online, bool Dead, string Language)> MemberHealth = new();

    private static string _questType = "";

    /// <summary>
    /// Caches display names per prefab for `PrefabName`. The cache is emptied whenever the selected
    /// language differs from `_prefabLanguage`.
    /// </summary>
    private static readonly Dictionary<string, string> PrefabNames = new();

    private static string _prefabLanguage = "";

    internal static bool IsOpen
    {
        get
        {
            // Counts as open only while the root exists and is active. A null `_screen` is treated
            // as not closing.
            if (_root && _root!.activeSelf)
            {
                return _screen == null || !_screen.Closing;
            }
            return false;
        }
    }

    /// <summary>
    /// True only during the frame in which `Close` actually hid the window.
    /// </summary>
    internal static bool ClosedThisFrame => _closed == Time.frameCount;

    internal static string L(string key) => AscensionKit.L("$va_g_" + key);

    /// <summary>
    /// Maps the enum to a localisation key. For example, `GuildRank.Officer` becomes
    /// "rank_officer", and `L` looks that up as "$va_g_rank_officer".
    /// </summary>
    private static string Rank(GuildRank rank) => L("rank_" + rank.ToString().ToLowerInvariant());

    private static string Colored(string hex, string text)
    {
        return "<color=#" + hex + ">" + text + "</color>";
    }

    internal static void Toggle()
    {
        if (IsOpen)
        {
            Close();
            return;
        }
        Open();
    }

    internal static void Open()
    {
        // The window cannot open while guilds are inactive or the player is missing or dead. It
        // also stops here when `AscensionScreen.DeferOpen(Open)` returns true.
        if (!AscensionPlugin.GuildsActive || !Player.m_localPlayer || Player.m_localPlayer.IsDead() || AscensionScreen.DeferOpen(Open))
        {
            return;
        }
        AscensionTree.Close();
        AscensionRequirementWindow.Close();
        AscensionCompendium.Close();
        // The root is built lazily. The second check covers `Build` returning early because
        // `AscensionScreen.Create` gave null.
        if (!_root)
        {
            Build();
        }
        if (!_root)
        {
            return;
        }
        if (InventoryGui.IsVisible())
        {
            InventoryGui.instance.Hide();
        }
        _root!.transform.SetAsLastSibling();
        _root!.SetActive(true);
        _screen!.Show();
        _screen!.Fit();
        // Clearing both keys makes the first `Tick` after opening draw the sidebar and body from
        // current data, rather than keep what was drawn before the last close.
        _sideKey = _bodyKey = "";
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
        // Asks for fresh guild data on every open. Later `Tick` calls redraw when the data changes
        // the keys.
        AscensionGuilds.Send(new GuildCommand
        {
            Action = "refresh"
        });
    }

    internal static void Close()
    {
        if (IsOpen)
        {
            // Recording the frame feeds `ClosedThisFrame`. Clearing `_requested` lets the next
            // detail view request members at once, and dropping `_confirmation` means no stale
            // prompt shows on reopen.
            _closed = Time.frameCount;
            _requested = "";
            _confirmation = null;
            _screen!.Hide();
            AscensionBar.Refresh();
        }
    }

    /// <summary>
    /// Destroys the window and forgets every widget reference, so the next `Open` runs `Build`
    /// again. Clearing the caches keeps them from holding destroyed images and labels.
    /// </summary>
    internal static void Dispose()
    {
        if (_root)
        {
            UnityEngine.Object.Destroy(_root);
        }
        _root = null;
        _screen = null;
        _confirmation = null;
        _description = _name = null;
        IconCells.Clear();
        ColorCells.Clear();
        _save = null;
        MemberHealth.Clear();
    }

    internal static void MembershipChanged(bool joined)
    {
        // A join or leave ends any pending save or recruitment change, so both flags reset. If the
        // window is open, the view switches to the own guild after joining or to the catalog after
        // leaving.
        _saving = _recruitmentSaving = false;
        if (IsOpen)
        {
            Tab(joined ? "own" : "catalog");
        }
    }

    internal static void Toast(string text, bool success)
    {
        _statusText = text;
        if (_status)
        {
            // A successful toast uses the `Pending` colour and a failed one uses the `Refund`
            // colour. The text is stored even before `_status` exists, and `Tick` shows it.
            _status!.color = success ? AscensionArt.Pending : AscensionArt.Refund;
        }
        _statusUntil = Time.unscaledTime + 4f;
    }

    internal static void Tick()
    {
        if (!IsOpen)
        {
            return;
        }
        // The health refresh runs before the player check below. It only touches labels that
        // `Details` registered in the own tab, and `Draw` empties the map on every redraw.
        GuildView own = AscensionGuilds.Own;
        if (own != null && MemberHealth.Count > 0)
        {
            string selectedLanguage = Localization.instance.GetSelectedLanguage();
            foreach (GuildMemberView member in own.Members)
            {
                // Each label is rewritten when any displayed input changed, including the UI
                // language, because `HealthText` localises "dead". The label must also still
                // exist, since destroyed Unity objects test false.
                if (MemberHealth.TryGetValue(member.Id, out var label) && label.Text && (label.Health != member.Health || label.MaxHealth != member.MaxHealth || label.Online != member.Online || label.Dead != member.Dead || label.Language != selectedLanguage))
                {
                    label.Text!.text = HealthText(member);
                    MemberHealth[member.Id] = (label.Text, member.Health, member.MaxHealth, member.Online, member.Dead, selectedLanguage);
                }
            }
        }
        if (!Player.m_localPlayer || Player.m_localPlayer.IsDead() || !AscensionPlugin.GuildsActive)
        {
            Close();
            return;
        }
        // Alpha is the remaining time divided by 0.6, clamped to 0..1. With a 4 second toast, the
        // text stays fully visible for 3.4 seconds, then fades linearly and is blanked once alpha
        // reaches 0.
        float alpha = Mathf.Clamp01((_statusUntil - Time.unscaledTime) / 0.6f);
        string status = (alpha > 0f) ? _statusText : "";
        if (_status!.text != status)
        {
            _status!.text = status;
        }
        _status!.alpha = alpha;
        string sideKey = SideKey();
        if (sideKey != _sideKey)
        {
            _sideKey = sideKey;
            DrawSidebar();
        }
        // While an input field has focus, the body is left alone. A redraw destroys and recreates
        // the field, which would drop the caret and any search text not yet stored by `onEndEdit`.
        // The key is checked again once focus leaves.
        if (!Typing())
        {
            string bodyKey = BodyKey();
            if (bodyKey != _bodyKey)
            {
                _bodyKey = bodyKey;
                Draw();
            }
        }
    }

    private static bool Typing()
    {
        GameObject? selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
        // Reports typing only when the selected UI object has a `TMP_InputField` that has keyboard
        // focus.
        return selected && selected!.TryGetComponent<TMP_InputField>(out TMP_InputField field) && field.isFocused;
    }

    private static string MemberKey(GuildMemberView m)
    {
        // Joins every member field shown in a row except health and dead state. Any change in
        // name, rank, level or online state therefore changes the guild key.
        return m.Id + "|" + m.Name + "|" + m.Rank.ToString() + "|" + m.Level.ToString() + "|" + m.Online.ToString();
    }

    private static string GuildKey(GuildView g)
    {
        // Covers every guild field that `Details` and `Switches` display, plus all members and
        // applications. Any visible change makes the body key differ.
        return g.Id + "|" + g.Name + "|" + g.Points.ToString() + "|" + g.ShareXp.ToString() + "|" + g.SharePosition.ToString() + "|" + g.ShowHud.ToString() + "|" + g.Description + "|" + g.Icon + "|" + g.Color + "|" + g.Recruiting.ToString() + "|" + string.Join(",", g.Members.Select(MemberKey)) + "|" + string.Join(",", g.Applications.Select(MemberKey));
    }

    /// <summary>
    /// Rebuilds the sidebar key only when the presentation revision, the tab or the quests setting
    /// changed since the last call. Otherwise it returns the cached string, so `Tick` avoids
    /// concatenating it each time.
    /// </summary>
    private static string SideKey()
    {
        bool questsEnabled = AscensionPlugin.QuestsEnabled.Value;
        if (_sideRevision == AscensionGuilds.PresentationRevision && _sideTab == _tab && _sideQuests == questsEnabled)
        {
            return _cachedSideKey;
        }
        _sideRevision = AscensionGuilds.PresentationRevision;
        _sideTab = _tab;
        _sideQuests = questsEnabled;
        _cachedSideKey = BuildSideKey();
        return _cachedSideKey;
    }

    private static string BuildSideKey()
    {
        GuildView own = AscensionGuilds.Own;
        // Includes only what `DrawSidebar` shows: the tab for highlighting, the own guild's
        // emblem, name, colour and counts, the player's rank, the pending invitation and the
        // quests setting.
        return _tab + "|" + ((own != null) ? (own.Id + own.Name + own.Icon + own.Color + own.Members.Count(m => m.Online) + "/" + own.Members.Count + own.Applications.Count) : "") + "|" + AscensionGuilds.Self?.Rank + "|" + AscensionGuilds.Snapshot.Invitation + "|" + AscensionPlugin.QuestsEnabled.Value;
    }

    private static string BodyKey()
    {
        if (_confirmation != null)
        {
            // The confirmation prompt and the quests tab bypass the memo. The quest key contains
            // the world-time hour, which changes without any revision bump.
            return "confirm|" + _confirmText;
        }
        if (_tab == "quests")
        {
            return _tab + "|" + QuestKey();
        }
        // While the selected guild's members are not cached, this value changes every 5 seconds
        // (12.3 s gives 2, 15.0 s gives 3). The new key forces a redraw, so `Detail` can re-send
        // its request.
        int loadingTick = (_tab == "detail" && !AscensionGuilds.MemberCache.ContainsKey(_selected)) ? (int)(Time.unscaledTime / 5f) : 0;
        int capacity = AscensionPlugin.GuildCapacity.Value;
        // Every input to `BuildBodyKey` outside the presentation data is compared here as well.
        // Search, online filter, recruitment saving, capacity and loading tick can all change
        // without a revision bump.
        if (_keyRevision == AscensionGuilds.PresentationRevision && _keyTab == _tab && _keySelected == _selected && _keySearch == _search && _keyOnline == _online && _keyRecruitment == _recruitmentSaving && _keyCapacity == capacity && _keyLoadingTick == loadingTick)
        {
            return _cachedBodyKey;
        }
        _keyRevision = AscensionGuilds.PresentationRevision;
        _keyTab = _tab;
        _keySelected = _selected;
        _keySearch = _search;
        _keyOnline = _online;
        _keyRecruitment = _recruitmentSaving;
        _keyCapacity = capacity;
        _keyLoadingTick = loadingTick;
        _cachedBodyKey = BuildBodyKey();
        return _cachedBodyKey;
    }

    private static string BuildBodyKey()
    {
        if (_confirmation != null)
        {
            return "confirm|" + _confirmText;
        }
        GuildSnapshot snapshot = AscensionGuilds.Snapshot;
        switch (_tab)
        {
        case "catalog":
            // The catalog key covers the search text, the online filter and every summary field
            // that `Catalog` shows, so filtering or any listed change redraws the list.
            return _tab + "|" + _search + "|" + _online.ToString() + "|" + string.Join(";", AscensionGuilds.Catalog.Values.Select(g => g.Id + g.Name + g.Leader + g.Points + g.Icon + g.Color + g.Recruiting + g.MemberCount + "/" + g.OnlineCount));
        case "detail":
        {
            // A guild whose members are not cached uses the "loading" text plus the same 5 second
            // tick. Receiving the members swaps in the full guild key.
            string guildKey = AscensionGuilds.MemberCache.TryGetValue(_selected, out GuildView guild) ? GuildKey(guild) : "loading" + (int)(Time.unscaledTime / 5f);
            return _tab + "|" + guildKey + "|" + AscensionGuilds.Catalog.ContainsKey(_selected) + "|" + snapshot.Guild;
        }
        case "own":
        {
            GuildView own = AscensionGuilds.Own;
            string guildKey = (own != null) ? GuildKey(own) : "";
            string rank = AscensionGuilds.Self?.Rank.ToString() ?? "";
            // The own tab also depends on the player's rank, the guild capacity and the list of
            // nearby players offered for invitation in `Recruitment`.
            return _tab + "|" + _recruitmentSaving + "|" + guildKey + "|" + rank + "|" + AscensionPlugin.GuildCapacity.Value + "|" + string.Join(",", snapshot.Players.Select(p => p.Id + p.Name + p.Level));
        }
        case "invites":
            return _tab + "|" + snapshot.Invitation + "|" + snapshot.Guild;
        case "quests":
            return _tab + "|" + QuestKey();
        default:
            return _tab;
        }
    }

    private static void Tab(string tab)
    {
        // The tab sound plays only on a real change. The resets below still run, so clicking the
        // current tab forces a redraw and scrolls back to the top.
        if (_tab != tab)
        {
            AscensionAudio.Play("SkillTree_Tab", 0.08f);
        }
        _tab = tab;
        _confirmation = null;
        _bodyKey = "";
        _sideKey = "";
        if (_scroll)
        {
            _scroll!.verticalNormalizedPosition = 1f;
        }
    }

    /// <summary>
    /// Rebuilds the sidebar from scratch: the emblem with its glow, the guild name in its colour, a
    /// member summary and the menu buttons. A player without a guild sees Catalog, Create and
    /// Invitations; a member sees Catalog, My Guild and, when enabled, Quests.
    /// </summary>
    private static void DrawSidebar()
    {
        Clear(_side);
        GuildView own = AscensionGuilds.Own;
        RectTransform emblem = AscensionKit.Rect(_side!, "Emblem");
        AscensionKit.Layout(emblem, 132f);
        AscensionKit.Image(emblem, "Glow", AscensionArt.Glow, new Color(0.8f, 0.6f, 0.2f, 0.22f), new Vector2(180f, 180f), Vector2.zero);
        // Without a guild, the emblem falls back to "shield_01", the same icon `BeginEdit` picks
        // as the create default.
        AscensionKit.Image(emblem, "Icon", AscensionAssets.Icon(own?.Icon ?? "shield_01"), Color.white, new Vector2(116f, 116f), Vector2.zero).preserveAspect = true;
        TMP_Text name = Label(_side!, (own != null) ? Colored(own.Color, own.Name) : L("no_guild"), 22f, SwitchHeight);
        name.alignment = TextAlignmentOptions.Center;
        name.richText = true;
        TMP_Text summary = Label(_side!, (own != null) ? (own.Members.Count(m => m.Online) + " online  ·  " + own.Members.Count + " " + L("members")) : L("find_clan"), 14f, 22f, AscensionArt.Grey);
        summary.alignment = TextAlignmentOptions.Center;
        AscensionKit.Divider(_side!, 230f, AscensionArt.GoldDim);
        Menu("catalog", L("catalog"), "catalog");
        if (own == null)
        {
            Menu("create", L("create"), "edit", delegate
            {
                BeginEdit(edit: false);
            });
            // `Invitation` is a single id string, so the badge can only ever read "(1)". It shows
            // whenever that string is non-empty.
            int invitations = (AscensionGuilds.Snapshot.Invitation.Length > 0) ? 1 : 0;
            Menu("invites", L("invitations") + ((invitations > 0) ? (" (" + invitations + ")") : ""), "invites");
            return;
        }
        // The My Guild badge counts pending applications, for example "(3)" when three players
        // have applied.
        int applications = own.Applications.Count;
        Menu("own", L("my_guild") + ((applications > 0) ? (" (" + applications + ")") : ""), "own");
        if (AscensionPlugin.QuestsEnabled.Value)
        {
            Menu("quests", L("quests"), "quests");
        }
    }

    private static void Draw()
    {
        // The scroll position is captured before the rebuild and restored after it, so data
        // updates do not jump the list. `Tab` sets the position to 1 beforehand, which makes a tab
        // change open at the top.
        float scrollPosition = _scroll ? _scroll!.verticalNormalizedPosition : 1f;
        Clear(_body);
        // These references point at widgets `Clear` is about to destroy, so they are dropped.
        // `Edit` and `Details` fill them again when they draw.
        _description = _name = null;
        IconCells.Clear();
        ColorCells.Clear();
        _save = null;
        MemberHealth.Clear();
        if (_confirmation != null)
        {
            _heading!.text = L("confirm").ToUpperInvariant();
            TMP_Text prompt = Label(_body!, _confirmText, 20f, 80f);
            prompt.textWrappingMode = TextWrappingModes.Normal;
            RectTransform row = Row(_body!);
            Button(row, L("confirm"), delegate
            {
                // The action is taken and the field cleared before invoking. An action that itself
                // calls `Confirm` therefore keeps its new prompt instead of having it wiped.
                Action? confirmation = _confirmation;
                _confirmation = null;
                _bodyKey = "";
                confirmation?.Invoke();
            }, 170f, enabled: true, AscensionArt.Refund);
            Button(row, L("cancel"), delegate
            {
                _confirmation = null;
                _bodyKey = "";
            }, 170f, enabled: true, AscensionArt.GoldDim);
            return;
        }
        switch (_tab)
        {
        case "catalog":
            Catalog();
            break;
        case "detail":
            Detail();
            break;
        case "own":
        {
            GuildView own = AscensionGuilds.Own;
            if (own != null)
            {
                Details(own);
            }
            else
            {
                // A missing own guild switches to the catalog. `Tab` clears the keys, so the body
                // stays empty for now and the next `Tick` draws the catalog.
                Tab("catalog");
            }
            break;
        }
        case "invites":
            Invitations();
            break;
        case "quests":
            if (AscensionPlugin.QuestsEnabled.Value)
            {
                Quests();
            }
            else
            {
                // Turning quests off while they are shown falls back to the own tab the same way.
                Tab("own");
            }
            break;
        case "edit":
            Edit();
            break;
        }
        if (_scroll)
        {
            _scroll!.verticalNormalizedPosition = scrollPosition;
        }
    }

    private static void Detail()
    {
        // A cached full view shows the complete details. With only a catalog summary, a loading
        // line appears. A guild that is in neither leaves the detail tab.
        if (AscensionGuilds.MemberCache.TryGetValue(_selected, out GuildView guild))
        {
            Details(guild);
            return;
        }
        if (!AscensionGuilds.Catalog.TryGetValue(_selected, out GuildSummary summary))
        {
            Tab("catalog");
            return;
        }
        _heading!.text = summary.Name.ToUpperInvariant();
        Label(_body!, L("loading"), 17f, 60f, AscensionArt.Grey);
        // Sends "members" when this guild was not the last one requested, or when 5 seconds have
        // passed since that request. The loading tick in `BodyKey` redraws this view often enough
        // to retry.
        if (_requested != _selected || Time.unscaledTime >= _requestedUntil)
        {
            _requested = _selected;
            _requestedUntil = Time.unscaledTime + 5f;
            Send("members", _selected);
        }
    }

    private static void Confirm(string text, Action action)
    {
        _confirmation = action;
        _confirmText = text;
        // Clearing `_bodyKey` makes the next `Tick` draw the prompt. The action only runs from the
        // Confirm button in `Draw`.
        _bodyKey = "";
    }

    private static void Send(string action, string target = "", string text = "")
    {
        // Passes any free text through the command's `Description` field. Every caller here
        // supplies only an action and, at most, a target id.
        AscensionGuilds.Send(new GuildCommand
        {
            Action = action,
            Target = target,
            Description = text
        });
    }

    private static void ChangeRecruitment(GuildView guild)
    {
        // Only the leader can toggle, and only one change can be in flight. `OperationCompleted`
        // clears `_recruitmentSaving`. The flag is requested as the opposite of the state
        // currently shown.
        if (!_recruitmentSaving && AscensionGuilds.Self != null && AscensionGuilds.Self!.Rank == GuildRank.Leader)
        {
            _recruitmentSaving = true;
            _bodyKey = "";
            AscensionGuilds.Send(new GuildCommand
            {
                Action = "recruitment",
                Flag = !guild.Recruiting
            });
        }
    }

    private static void BeginEdit(bool edit)
    {
        _saving = false;
        GuildView own = AscensionGuilds.Own;
        // Create starts blank with icon "shield_01", colour "D6AF68" and `Flag` true. Edit copies
        // the own guild's profile and its current recruiting state into `Flag`.
        _draft = new GuildCommand
        {
            Action = edit ? "edit" : "create",
            Name = edit ? (own?.Name ?? "") : "",
            Description = edit ? (own?.Description ?? "") : "",
            Icon = edit ? (own?.Icon ?? "shield_01") : "shield_01",
            Color = edit ? (own?.Color ?? "D6AF68") : "D6AF68",
            Flag = !edit || (own != null && own.Recruiting)
        };
        // Copies the starting values so `Dirty` can tell whether anything was changed. `Flag` is
        // left out because `Dirty` never compares it.
        _original = new GuildCommand
        {
            Name = _draft.Name,
            Description = _draft.Description,
            Icon = _draft.Icon,
            Color = _draft.Color
        };
        Tab("edit");
    }

    private static bool Dirty()
    {
        // The input fields are read first, because the draft's name and description are only
        // copied from them on demand.
        ReadDraft();
        if (_draft.Action != "edit")
        {
            // A new guild only needs a non-blank name to be savable. An edit must differ from the
            // original: trimmed name and description, icon exactly, and colour ignoring case. For
            // example, "Wolves " against "Wolves" is not a change.
            return _draft.Name.Trim().Length > 0;
        }
        return _draft.Name.Trim() != _original.Name.Trim() || _draft.Description.Trim() != _original.Description.Trim() || _draft.Icon != _original.Icon || !string.Equals(_draft.Color, _original.Color, StringComparison.OrdinalIgnoreCase);
    }

    private static void RefreshSave()
    {
        if (_save)
        {
            // The button is enabled only when nothing is saving and the draft differs. The colour
            // follows the same test: `Pending` when usable and `GoldDim` otherwise.
            bool canSave = !_saving && Dirty();
            _save!.SetState(canSave, canSave ? AscensionArt.Pending : AscensionArt.GoldDim);
        }
    }

    private static void ReadDraft()
    {
        // The fields exist only while the edit view is drawn. Otherwise the draft keeps the values
        // it already has.
        if (_name)
        {
            _draft.Name = _name!.text;
        }
        if (_description)
        {
            _draft.Description = _description!.text;
        }
    }

    private static void Edit()
    {
        _heading!.text = L((_draft.Action == "edit") ? "edit" : "create").ToUpperInvariant();
        RectTransform row = Row(_body!, 52f);
        _save = Button(row, L("save"), delegate
        {
            // Invalid text shows a failure toast and sends nothing. The bounds passed are 3 to 32
            // for the trimmed name and 0 to 400 for the description.
            if (!_saving && Dirty())
            {
                if (!GuildRoster.ValidText(_draft.Name.Trim(), 3, 32) || !GuildRoster.ValidText(_draft.Description, 0, 400))
                {
                    Toast(L("result_profile"), success: false);
                }
                else
                {
                    // The flag is raised before sending so the button disables at once. It stays
                    // disabled until `OperationCompleted` reports a create or edit result.
                    _saving = true;
                    RefreshSave();
                    AscensionGuilds.Send(_draft);
                }
            }
        }, 200f, enabled: true, AscensionArt.Pending);
        if (_draft.Action == "edit")
        {
            Button(row, L("back"), delegate
            {
                Tab("own");
            }, 150f, enabled: true, AscensionArt.GoldDim);
        }
        Section(_body!, L("name_title"));
        _name = Input(_body!, L("name"), _draft.Name, 32, 970f);
        // Limits of 32 and 400 characters match the upper bounds checked on save. The 96-unit
        // height makes the description field multi-line through `Input`.
        _description = Input(_body!, L("description"), _draft.Description, 400, 970f, 96f);
        _name.onValueChanged.AddListener(delegate
        {
            RefreshSave();
        });
        _description.onValueChanged.AddListener(delegate
        {
            RefreshSave();
        });
        Section(_body!, L("pick_color"));
        RectTransform colors = AscensionKit.Rect(_body!, "Palette");
        // A height of 116 fits two rows of 44-unit cells plus 16 of spacing and 6 of padding at
        // the top and bottom: 44 + 44 + 16 + 12 = 116.
        AscensionKit.Layout(colors, 116f);
        GridLayoutGroup colorGrid = colors.gameObject.AddComponent<GridLayoutGroup>();
        colorGrid.cellSize = new Vector2(44f, 44f);
        colorGrid.spacing = new Vector2(16f, 16f);
        colorGrid.padding = new RectOffset(6, 6, 6, 6);
        colorGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        colorGrid.constraintCount = 12;
        foreach (string color in Palette)
        {
            RectTransform swatch = AscensionKit.Rect(colors, color);
            // Each swatch stacks four layers: a gold ring, a dark gap, the colour and a dim
            // border. `ColorCells` keeps the ring and the border so that `PaintColors` can show
            // one or the other.
            Image ring = AscensionKit.Fill(swatch, "Ring", AscensionArt.Rounded, AscensionArt.Gold, -4f);
            ring.pixelsPerUnitMultiplier = 2.2f;
            Image gap = AscensionKit.Fill(swatch, "Gap", AscensionArt.Rounded, new Color(0.03f, 0.025f, 0.02f, 1f), 2f);
            gap.pixelsPerUnitMultiplier = 2.5f;
            Image fill = AscensionKit.Fill(swatch, "Color", AscensionArt.Rounded, Hex(color), 5f);
            fill.pixelsPerUnitMultiplier = 2.5f;
            fill.raycastTarget = true;
            Image border = AscensionKit.Fill(swatch, "Border", AscensionArt.RoundedBorder, AscensionArt.GoldDim);
            border.pixelsPerUnitMultiplier = 2.5f;
            Button button = swatch.gameObject.AddComponent<Button>();
            button.targetGraphic = fill;
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(delegate
            {
                _draft.Color = color;
                PaintColors();
                RefreshSave();
            });
            ColorCells[color] = (ring, border);
        }
        PaintColors();
        Section(_body!, L("choose_icon"));
        RectTransform icons = AscensionKit.Rect(_body!, "Icons");
        // The icon grid gets one 86-unit row (a 78 cell plus 8 spacing) per 11 icons, rounded up.
        // For example, 23 icons need 3 rows and 258 units.
        int rows = Mathf.CeilToInt(GuildRoster.Icons.Length / 11f);
        AscensionKit.Layout(icons, rows * 86);
        GridLayoutGroup iconGrid = icons.gameObject.AddComponent<GridLayoutGroup>();
        iconGrid.cellSize = new Vector2(78f, 78f);
        iconGrid.spacing = new Vector2(8f, 8f);
        iconGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        iconGrid.constraintCount = 11;
        foreach (string icon in GuildRoster.Icons)
        {
            RectTransform cell = AscensionKit.Rect(icons, icon);
            // `Plaque` returns a fill and a border. `PaintIcons` later uses them to brighten the
            // selected icon's background and to switch its border between `Gold` and `GoldDim`.
            var (fill, border) = AscensionKit.Plaque(cell, new Color(0.04f, 0.035f, 0.03f, 1f), AscensionArt.GoldDim);
            fill.raycastTarget = true;
            AscensionKit.Image(cell, "Shield", AscensionAssets.Icon(icon), Color.white, new Vector2(70f, 70f), Vector2.zero).preserveAspect = true;
            Button button = cell.gameObject.AddComponent<Button>();
            button.targetGraphic = fill;
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(delegate
            {
                _draft.Icon = icon;
                PaintIcons();
                RefreshSave();
            });
            IconCells[icon] = (fill, border);
        }
        PaintIcons();
        // Sets the save button's first state. In edit mode an unchanged draft starts disabled, and
        // a blank create form starts disabled too.
        RefreshSave();
    }

    internal static void OperationCompleted(string action, string result)
    {
        // Rank changes that succeed play a sound no matter which window path sent them.
        if (result == "ok" && (action == "promote" || action == "demote" || action == "transfer"))
        {
            AscensionAudio.Play("Guild_Rank", 0.08f);
        }
        // A recruitment result, or a result with an empty action while recruitment is saving, ends
        // the recruitment wait. Only then is a result with an empty action considered for a
        // pending create or edit.
        if (action == "recruitment" || (action.Length == 0 && _recruitmentSaving))
        {
            _recruitmentSaving = false;
            _bodyKey = "";
        }
        else
        {
            // Results for unrelated actions, or any result while nothing is saving, are ignored.
            // An empty action counts as the answer to the pending save.
            if (!_saving || (action.Length > 0 && action != "create" && action != "edit"))
            {
                return;
            }
            _saving = false;
            if (result == "ok")
            {
                // After a successful save, the saved values become the new baseline so `Dirty`
                // turns false. The open window then moves to the own guild's view.
                _original = new GuildCommand
                {
                    Name = _draft.Name,
                    Description = _draft.Description,
                    Icon = _draft.Icon,
                    Color = _draft.Color
                };
                if (IsOpen)
                {
                    Tab("own");
                }
            }
            // A failed save keeps the draft and re-enables the button if the draft still differs.
            RefreshSave();
        }
    }

    private static void PaintIcons()
    {
        foreach (KeyValuePair<string, (Image Icon, Image Border)> iconCell in IconCells)
        {
            // The selected icon gets a warm fill and a gold border; all others keep the dark fill
            // and dim border.
            bool selected = iconCell.Key == _draft.Icon;
            iconCell.Value.Icon.color = selected ? new Color(0.45f, 0.3f, 0.1f, 1f) : new Color(0.04f, 0.035f, 0.03f, 1f);
            iconCell.Value.Border.color = selected ? AscensionArt.Gold : AscensionArt.GoldDim;
        }
    }

    private static void PaintColors()
    {
        foreach (KeyValuePair<string, (Image Color, Image Border)> colorCell in ColorCells)
        {
            // Colour codes are compared ignoring case, as in `Dirty`. The selected swatch shows
            // its gold ring and hides the dim border; the others do the opposite.
            bool selected = string.Equals(colorCell.Key, _draft.Color, StringComparison.OrdinalIgnoreCase);
            colorCell.Value.Color.enabled = selected;
            colorCell.Value.Border.enabled = !selected;
        }
    }

    private static Color Hex(string hex)
    {
        // A code that does not parse falls back to `Gold` instead of failing.
        if (!ColorUtility.TryParseHtmlString("#" + hex, out Color color))
        {
            return AscensionArt.Gold;
        }
        return color;
    }

    private static void Build()
    {
        // `Close` is handed over as the screen's close callback. A null screen leaves `_root`
        // unset, which `Open` checks after building.
        _screen = AscensionScreen.Create("VikingsAscensionGuilds", L("title"), Close);
        if (_screen == null)
        {
            return;
        }
        _root = _screen.Root;
        _screen.Decorate();
        _screen.Navigation(AscensionWindow.Guilds);
        var (side, body, heading, scroll) = _screen.Panels(SideWidth, MainWidth, MainHeight, Gap, Offset);
        _side = side;
        _body = body;
        _heading = heading;
        _scroll = scroll;
        // The toast label sits at the bottom centre of the window, 64 units up, and is 1000 by 28
        // units. `Tick` drives its text and alpha.
        _status = AscensionKit.Body(AscensionKit.Text(_screen.Window, "Status", "", 17f, AscensionArt.Pending, TextAlignmentOptions.Center));
        RectTransform statusRect = _status.rectTransform;
        Vector2 anchor = new(0.5f, 0f);
        statusRect.anchorMax = anchor;
        statusRect.anchorMin = anchor;
        statusRect.sizeDelta = new Vector2(1000f, 28f);
        statusRect.anchoredPosition = new Vector2(0f, 64f);
        _screen.Cards.Add(statusRect);
        _screen.Hint(string.Join("   ·   ", new string[] { AscensionScreen.Key("$va_key_esc", "$va_ctrl_esc"), AscensionScreen.Key("$va_key_guild_chat", "$va_ctrl_guild_chat"), AscensionScreen.Key("$va_key_guild_ping", "$va_ctrl_guild_ping") }));
        // The window is built hidden. `Open` activates it.
        _root!.SetActive(false);
    }

    private static void Clear(Transform? parent)
    {
        foreach (Transform child in parent!)
        {
            // Children marked `ignoreLayout` are kept, so fixed decoration placed directly in a
            // panel survives redraws. The others are deactivated first because `Destroy` only
            // takes effect at the end of the frame, and inactive children drop out of layout at
            // once.
            if (!child.TryGetComponent<LayoutElement>(out LayoutElement element) || !element.ignoreLayout)
            {
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }
    }

    private static TMP_Text Label(Transform parent, string text, float size = 17f, float height = 30f, Color? color = null)
    {
        // Body text defaults to 17-point `Parchment`, left-aligned in a layout slot of the given
        // height.
        TMP_Text label = AscensionKit.Body(AscensionKit.Text(parent, "Text", text, size, color ?? AscensionArt.Parchment, TextAlignmentOptions.MidlineLeft));
        AscensionKit.Layout(label, height);
        return label;
    }

    private static TMP_Text Section(Transform parent, string text)
    {
        TMP_Text label = AscensionKit.Text(parent, "Section", text.ToUpperInvariant(), 15f, AscensionArt.Gold, TextAlignmentOptions.BottomLeft);
        label.characterSpacing = 5f;
        label.fontStyle = FontStyles.Bold;
        AscensionKit.Layout(label, 34f);
        return label;
    }

    private static RectTransform Row(Transform parent, float height = 44f)
    {
        RectTransform row = AscensionKit.Rect(parent, "Row");
        AscensionKit.Layout(row, height);
        // Children are laid out left to right with 10 units of spacing, centred vertically.
        AscensionKit.Row(row.gameObject, 10f).childAlignment = TextAnchor.MiddleLeft;
        return row;
    }

    private static AscensionButton Button(Transform parent, string text, Action action, float width = 150f, bool enabled = true, Color? accent = null)
    {
        // Every window button is 38 units high. Its label auto-sizes between 12 and 15 points so
        // longer translations still fit the fixed width.
        AscensionButton button = AscensionButton.Create(parent, text, width, 38f, delegate
        {
            action();
        }, accent);
        button.Label.fontSize = 15f;
        button.Label.characterSpacing = 2f;
        button.Label.enableAutoSizing = true;
        button.Label.fontSizeMin = 12f;
        button.Label.fontSizeMax = 15f;
        button.Interactable = enabled;
        return button;
    }

    private static void Menu(string tab, string text, string active, Action? open = null)
    {
        // The menu entry is highlighted for its own tab. Catalog also lights up while a guild's
        // details are open, and My Guild while an existing guild is being edited.
        bool current = _tab == active || (tab == "catalog" && _tab == "detail") || (tab == "own" && _tab == "edit" && _draft.Action == "edit");
        AscensionButton button = Button(_side!, text, delegate
        {
            // Entries given an `open` action run it instead of switching tab. Create uses this to
            // go through `BeginEdit`.
            if (open != null)
            {
                open();
            }
            else
            {
                Tab(tab);
            }
        }, 256f, enabled: true, current ? AscensionArt.Parchment : AscensionArt.Gold);
        if (current)
        {
            button.Border.color = AscensionArt.Parchment;
        }
    }

    private static TMP_InputField Input(Transform parent, string hint, string value, int limit, float width, float height = 42f)
    {
        RectTransform rect = AscensionKit.Rect(parent, "Input");
        AscensionKit.Layout(rect, height, width);
        var (fill, border) = AscensionKit.Plaque(rect, new Color(0.03f, 0.024f, 0.02f, 1f), AscensionArt.GoldDim);
        fill.raycastTarget = true;
        RectTransform viewport = AscensionKit.Stretch(AscensionKit.Rect(rect, "Viewport"), 10f);
        viewport.gameObject.AddComponent<RectMask2D>();
        // Fields taller than 50 units get top-aligned text and, below, a multi-line type that
        // accepts newlines. Shorter fields are single-line and centred vertically.
        TMP_Text text = AscensionKit.Body(AscensionKit.Text(viewport, "Text", "", 17f, AscensionArt.Parchment, (height > 50f) ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.MidlineLeft));
        AscensionKit.Stretch(text.rectTransform);
        // Rich text is off for both the text component and the field, so typed tags appear
        // literally rather than styling the text.
        text.richText = false;
        TMP_Text placeholder = AscensionKit.Body(AscensionKit.Text(viewport, "Placeholder", hint, 16f, AscensionArt.Grey, (height > 50f) ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.MidlineLeft));
        AscensionKit.Stretch(placeholder.rectTransform);
        placeholder.fontStyle = FontStyles.Italic;
        TMP_InputField input = rect.gameObject.AddComponent<TMP_InputField>();
        input.textViewport = viewport;
        input.textComponent = text;
        input.placeholder = placeholder;
        input.targetGraphic = fill;
        input.characterLimit = limit;
        input.richText = false;
        input.text = value;
        if (height > 50f)
        {
            input.lineType = TMP_InputField.LineType.MultiLineNewline;
        }
        // The placeholder is hidden while the field is selected and shown again when focus leaves.
        // The border brightens to `Gold` during editing.
        input.onSelect.AddListener(delegate
        {
            placeholder.alpha = 0f;
            border.color = AscensionArt.Gold;
        });
        input.onDeselect.AddListener(delegate
        {
            placeholder.alpha = 1f;
            border.color = AscensionArt.GoldDim;
        });
        return input;
    }

    private static void Catalog()
    {
        _heading!.text = L("catalog").ToUpperInvariant();
        RectTransform filters = Row(_body!, 48f);
        TMP_InputField input = Input(filters, L("search"), _search, 32, 520f);
        // The search text is stored only when editing ends, not per keystroke. The new `_search`
        // changes the body key, and the redraw happens once `Typing` turns false.
        input.onEndEdit.AddListener(delegate(string text)
        {
            _search = text;
        });
        Button(filters, L(_online ? "online_only" : "all"), delegate
        {
            // Flipping `_online` changes the memoised inputs of `BodyKey`, so the list redraws on
            // the next `Tick` without clearing `_bodyKey`.
            _online = !_online;
        }, 240f, enabled: true, AscensionArt.GoldDim);
        // Keeps names containing the search text, ignoring case; an empty search matches every
        // name. With the online filter, only guilds with at least one member online are kept.
        // Results sort by points, highest first, then by name.
        List<GuildSummary> guilds = AscensionGuilds.Catalog.Values
            .Where(g => g.Name.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0 && (!_online || g.OnlineCount > 0))
            .OrderByDescending(g => g.Points)
            .ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (GuildSummary guild in guilds)
        {
            RectTransform row = Row(_body!, 74f);
            Image icon = AscensionKit.Image(row, "Icon", AscensionAssets.Icon(guild.Icon), Color.white, new Vector2(64f, 64f), Vector2.zero);
            AscensionKit.Layout(icon, 64f, 64f);
            icon.preserveAspect = true;
            TMP_Text label = Label(row, Colored(guild.Color, guild.Name) + "\n<size=14><color=" + AscensionArt.Hex(AscensionArt.Grey) + ">" + L("leader") + ": " + guild.Leader + "  ·  " + guild.MemberCount + " " + L("members") + "  ·  " + guild.OnlineCount + " online  ·  " + L(guild.Recruiting ? "recruiting" : "closed") + "  ·  " + guild.Points + " " + L("points") + "</color></size>", 20f, 68f);
            label.richText = true;
            AscensionKit.Layout(label, 68f, -1f, -1f, 1f);
            Button(row, L("view"), delegate
            {
                _selected = guild.Id;
                Tab("detail");
            }, 160f);
        }
        // When nothing matches, the row list is empty and a single grey message is shown instead.
        if (guilds.Count == 0)
        {
            Label(_body!, L("empty_catalog"), 17f, 60f, AscensionArt.Grey);
        }
    }

    private static void Details(GuildView guild)
    {
        // Management controls appear only in the own tab and only for the guild the snapshot names
        // as the player's own. Viewing the own guild from the catalog shows it like any other
        // guild.
        bool own = _tab == "own" && guild.Id == AscensionGuilds.Snapshot.Guild;
        GuildMemberView? self = own ? AscensionGuilds.Self : null;
        _heading!.text = (own ? L("my_guild") : guild.Name).ToUpperInvariant();
        RectTransform header = Row(_body!, own ? 144f : 92f);
        Image icon = AscensionKit.Image(header, "Icon", AscensionAssets.Icon(guild.Icon), Color.white, new Vector2(84f, 84f), Vector2.zero);
        AscensionKit.Layout(icon, 84f, 84f);
        icon.preserveAspect = true;
        TMP_Text title = Label(header, Colored(guild.Color, guild.Name) + "\n<size=15><color=" + AscensionArt.Hex(AscensionArt.Grey) + ">" + guild.Members.Count + "/" + AscensionPlugin.GuildCapacity.Value + " " + L("members") + "  ·  " + L(guild.Recruiting ? "recruiting" : "closed") + "  ·  " + guild.Points + " " + L("points") + "</color></size>", 26f, 84f);
        title.richText = true;
        AscensionKit.Layout(title, 84f, -1f, -1f, 1f);
        if (own)
        {
            Switches(header, guild, self);
        }
        if (guild.Description.Length > 0)
        {
            TMP_Text description = Label(_body!, guild.Description, 16f, 0f, AscensionArt.Parchment);
            description.textWrappingMode = TextWrappingModes.Normal;
            // The description row's height is measured at a width of 960 plus 6 units. Short
            // descriptions still get at least 28.
            AscensionKit.Layout(description, Mathf.Max(28f, description.GetPreferredValues(guild.Description, 960f, 0f).y + 6f));
        }
        RectTransform actions = Row(_body!, 44f);
        if (!own)
        {
            Button(actions, L("back"), delegate
            {
                Tab("catalog");
            }, 150f, enabled: true, AscensionArt.GoldDim);
        }
        // The Apply button is shown only to players without a guild and is greyed out when the
        // guild is not recruiting.
        if (!own && AscensionGuilds.Own == null)
        {
            Button(actions, L("apply"), delegate
            {
                Send("apply", guild.Id);
            }, 200f, guild.Recruiting);
        }
        if (own)
        {
            OwnActions(actions, guild, self);
        }
        Section(_body!, L("members_title"));
        // Members sort by rank in enum order, then online before offline, then by name. The
        // comparisons below treat a lower rank value as higher standing, with `Leader` at or below
        // `CoLeader`.
        foreach (GuildMemberView member in guild.Members.OrderBy(m => m.Rank).ThenByDescending(m => m.Online).ThenBy(m => m.Name))
        {
            RectTransform row = Row(_body!, 54f);
            TMP_Text label = Label(row, (member.Online ? "<color=#9ECD96>●</color> " : "<color=#777777>●</color> ") + member.Name + "\n<size=14><color=" + AscensionArt.Hex(AscensionArt.Grey) + ">" + Rank(member.Rank) + "  ·  " + L("level") + " " + member.Level + "</color></size>", 18f, 52f);
            label.richText = true;
            AscensionKit.Layout(label, 52f, -1f, -1f, 1f);
            if (own)
            {
                // Health labels exist only in the own-guild view. Each one is registered with the
                // values it shows so `Tick` can update it in place.
                TMP_Text health = Label(row, HealthText(member), 14f, 52f, AscensionArt.Pending);
                AscensionKit.Layout(health, 52f, 130f);
                MemberHealth[member.Id] = (health, member.Health, member.MaxHealth, member.Online, member.Dead, Localization.instance.GetSelectedLanguage());
            }
            // Outside the own view, or on the player's own row, no action buttons are added.
            if (self == null || member.Id == self.Id)
            {
                continue;
            }
            // Co-leaders and the leader may manage only members of strictly lower standing.
            if (self.Rank <= GuildRank.CoLeader && self.Rank < member.Rank)
            {
                // Promotion is offered to members below co-leader, and only if one step up still
                // leaves them below the player. For example, a co-leader cannot promote someone to
                // co-leader, because `member.Rank - 1` would equal the co-leader's own rank. Only
                // transfer can make someone leader.
                if (member.Rank > GuildRank.CoLeader && member.Rank - 1 > self.Rank)
                {
                    Button(row, L("promote"), delegate
                    {
                        Send("promote", member.Id);
                    }, 120f);
                }
                // Demotion is offered until the member reaches `Veteran`, the lowest rank this
                // code compares against.
                if (member.Rank < GuildRank.Veteran)
                {
                    Button(row, L("demote"), delegate
                    {
                        Send("demote", member.Id);
                    }, 120f, enabled: true, AscensionArt.GoldDim);
                }
                Button(row, L("kick"), delegate
                {
                    Confirm(L("confirm_kick") + " " + member.Name, delegate
                    {
                        Send("kick", member.Id);
                    });
                }, 120f, enabled: true, AscensionArt.Refund);
            }
            // The leader gets a transfer button on every other member's row, officers included,
            // and it is guarded by a confirmation prompt.
            if (self.Rank == GuildRank.Leader)
            {
                Button(row, L("transfer"), delegate
                {
                    Confirm(L("confirm_transfer") + " " + member.Name, delegate
                    {
                        Send("transfer", member.Id);
                    });
                }, 170f, enabled: true, AscensionArt.GoldDim);
            }
        }
        // The recruitment and invite sections are shown only to the leader of the player's own
        // guild.
        if (own && self != null && self.Rank == GuildRank.Leader)
        {
            Recruitment(guild);
        }
    }

    private static string HealthText(GuildMemberView member)
    {
        // Offline members, and members without a positive maximum, show a dash. Otherwise both
        // values round up, so 37.2 of 100 reads "38 / 100". A dead member shows the localised word
        // instead.
        if (!member.Online || member.MaxHealth <= 0f)
        {
            return "—";
        }
        if (!member.Dead)
        {
            return Mathf.CeilToInt(member.Health) + " / " + Mathf.CeilToInt(member.MaxHealth);
        }
        return L("dead");
    }

    private static void OwnActions(RectTransform row, GuildView guild, GuildMemberView? self)
    {
        // Leave is open to every member but goes through a confirmation prompt first. Edit appears
        // only for co-leaders and above.
        Button(row, L("leave"), delegate
        {
            Confirm(L("confirm_leave"), delegate
            {
                Send("leave");
            });
        }, 180f, enabled: true, AscensionArt.Refund);
        if (self != null && self.Rank <= GuildRank.CoLeader)
        {
            Button(row, L("edit"), delegate
            {
                BeginEdit(edit: true);
            }, 180f);
        }
    }

    private static void Switches(Transform top, GuildView guild, GuildMemberView? self)
    {
        // Only the leader can operate the switches; others see them greyed out with their current
        // values. Each switch sends the opposite of the state shown now, and the change shows on
        // the next redraw.
        bool leader = self?.Rank == GuildRank.Leader;
        RectTransform column = AscensionKit.Rect(top, "Switches");
        AscensionKit.Layout(column, 144f);
        VerticalLayoutGroup layout = AscensionKit.Column(column.gameObject);
        layout.childForceExpandWidth = false;
        layout.childAlignment = TextAnchor.MiddleRight;
        // While a recruitment change is pending, the label reads "saving" and the switch is
        // disabled until `OperationCompleted` clears the flag.
        Switch(column, L(_recruitmentSaving ? "saving" : "recruitment_open"), guild.Recruiting, delegate
        {
            ChangeRecruitment(guild);
        }, leader && !_recruitmentSaving);
        Switch(column, L("share_position"), guild.SharePosition, delegate
        {
            AscensionGuilds.Send(new GuildCommand
            {
                Action = "share_position",
                Flag = !guild.SharePosition
            });
        }, leader);
        Switch(column, L("share_xp"), guild.ShareXp, delegate
        {
            AscensionGuilds.Send(new GuildCommand
            {
                Action = "share_xp",
                Flag = !guild.ShareXp
            });
        }, leader);
        Switch(column, L("show_hud"), guild.ShowHud, delegate
        {
            AscensionGuilds.Send(new GuildCommand
            {
                Action = "show_hud",
                Flag = !guild.ShowHud
            });
        }, leader);
    }

    private static void Switch(Transform parent, string text, bool on, Action toggle, bool interactive = true)
    {
        RectTransform row = AscensionKit.Rect(parent, "Switch");
        TMP_Text label = Label(row, text, 16f, SwitchHeight, (interactive && on) ? AscensionArt.Parchment : AscensionArt.Grey);
        label.alignment = TextAlignmentOptions.MidlineRight;
        // The label width is measured for the text plus 6 units. The row adds 74 units, enough for
        // the 40-unit track placed 4 units in from the right edge.
        float labelWidth = label.GetPreferredValues(text, 600f, SwitchHeight).x + 6f;
        AscensionKit.Layout(row, SwitchHeight, labelWidth + 74f);
        RectTransform labelRect = label.rectTransform;
        labelRect.anchorMax = labelRect.anchorMin = labelRect.pivot = new Vector2(0f, 0.5f);
        labelRect.sizeDelta = new Vector2(labelWidth, SwitchHeight);
        labelRect.anchoredPosition = Vector2.zero;
        RectTransform track = AscensionKit.Rect(row, "Track", new Vector2(40f, 20f), Vector2.zero);
        track.anchorMax = track.anchorMin = track.pivot = new Vector2(1f, 0.5f);
        track.anchoredPosition = new Vector2(-4f, 0f);
        // Disabled switches are grey. An enabled switch is green with a `Pending` rim when on, and
        // dark with a `GoldDim` rim when off.
        Color rim = !interactive ? AscensionArt.Grey : (on ? AscensionArt.Pending : AscensionArt.GoldDim);
        UnityEngine.UI.Image[] edge = Pill(track, "Edge", new Vector2(40f, 20f), rim);
        Pill(track, "Fill", new Vector2(38f, 18f), !interactive ? new Color(0.12f, 0.12f, 0.12f, 1f) : (on ? new Color(0.17f, 0.36f, 0.15f, 1f) : new Color(0.07f, 0.055f, 0.045f, 1f)));
        // The knob sits 10 units right of the track's centre when on and 10 units left when off.
        AscensionKit.Image(track, "Knob", AscensionAssets.Circle, on ? AscensionArt.Parchment : AscensionArt.Grey, new Vector2(14f, 14f), new Vector2(on ? 10 : -10, 0f));
        if (interactive)
        {
            // A transparent fill over the whole row catches pointer events, so the label also
            // toggles the switch.
            AscensionKit.Fill(row, "Hit", null, Color.clear).raycastTarget = true;
            AscensionPointer pointer = row.gameObject.AddComponent<AscensionPointer>();
            pointer.Enter = delegate
            {
                foreach (UnityEngine.UI.Image image in edge)
                {
                    // Hovering tints the rim 30% toward white. Leaving restores the rim and text
                    // colours that were used when the switch was drawn.
                    image.color = Color.Lerp(rim, Color.white, 0.3f);
                }
                label.color = AscensionArt.Parchment;
            };
            pointer.Exit = delegate
            {
                foreach (UnityEngine.UI.Image image in edge)
                {
                    image.color = rim;
                }
                label.color = on ? AscensionArt.Parchment : AscensionArt.Grey;
            };
            pointer.Click = delegate
            {
                // Only the toggle callback runs here; the switch's look changes when the data
                // update redraws the body.
                toggle();
                AscensionAudio.Play("SkillTree_Click", 0.08f);
            };
        }
    }

    private static UnityEngine.UI.Image[] Pill(Transform parent, string name, Vector2 size, Color color)
    {
        // Builds a pill from two end circles with a diameter equal to the height, and a rectangle
        // between them. For a 40 by 20 pill, the circles sit at x = -10 and x = 10 and the middle
        // is 20 by 20, giving a total width of 40.
        float radius = size.y / 2f;
        return new UnityEngine.UI.Image[]
        {
            AscensionKit.Image(parent, name + "Left", AscensionAssets.Circle, color, new Vector2(size.y, size.y), new Vector2(-size.x / 2f + radius, 0f)),
            AscensionKit.Image(parent, name + "Right", AscensionAssets.Circle, color, new Vector2(size.y, size.y), new Vector2(size.x / 2f - radius, 0f)),
            AscensionKit.Image(parent, name + "Middle", null, color, new Vector2(size.x - size.y, size.y), Vector2.zero)
        };
    }

    private static void Recruitment(GuildView guild)
    {
        Section(_body!, L("recruitment"));
        Label(_body!, L("pending"), 16f, 30f, AscensionArt.Gold);
        if (guild.Applications.Count == 0)
        {
            Label(_body!, L("no_applications"), 15f, 28f, AscensionArt.Grey);
        }
        // Each application gets accept and decline buttons, which send "accept" and "reject" for
        // that applicant's id.
        foreach (GuildMemberView member in guild.Applications)
        {
            RectTransform row = Row(_body!, 48f);
            AscensionKit.Layout(Label(row, member.Name + "  ·  " + L("level") + " " + member.Level, 17f, 40f), 40f, -1f, -1f, 1f);
            Button(row, L("accept"), delegate
            {
                Send("accept", member.Id);
            }, 140f, enabled: true, AscensionArt.Pending);
            Button(row, L("decline"), delegate
            {
                Send("reject", member.Id);
            }, 140f, enabled: true, AscensionArt.Refund);
        }
        Label(_body!, L("invite_players"), 16f, 30f, AscensionArt.Gold);
        // The invite list shows every player the snapshot supplies; this code filters none of
        // them.
        List<GuildMemberView> players = AscensionGuilds.Snapshot.Players;
        if (players.Count == 0)
        {
            Label(_body!, L("no_players"), 15f, 28f, AscensionArt.Grey);
        }
        foreach (GuildMemberView player in players)
        {
            RectTransform row = Row(_body!, 48f);
            AscensionKit.Layout(Label(row, player.Name + "  ·  " + L("level") + " " + player.Level, 17f, 40f), 40f, -1f, -1f, 1f);
            Button(row, L("invite"), delegate
            {
                Send("invite", player.Id);
            }, 140f);
        }
    }

    private static void Invitations()
    {
        _heading!.text = L("invitations").ToUpperInvariant();
        // The invitation id is resolved through the catalog. An empty id, or a guild missing from
        // the catalog, shows the "no invites" message.
        AscensionGuilds.Catalog.TryGetValue(AscensionGuilds.Snapshot.Invitation, out GuildSummary? guild);
        if (guild == null)
        {
            Label(_body!, L("no_invites"), 17f, 60f, AscensionArt.Grey);
            return;
        }
        RectTransform row = Row(_body!, 84f);
        Image icon = AscensionKit.Image(row, "Icon", AscensionAssets.Icon(guild.Icon), Color.white, new Vector2(76f, 76f), Vector2.zero);
        AscensionKit.Layout(icon, 76f, 76f);
        icon.preserveAspect = true;
        // The invitation's description is placed inside the rich-text label as is.
        TMP_Text label = Label(row, Colored(guild.Color, guild.Name) + "\n<size=15>" + guild.Description + "</size>", 24f, 80f);
        label.richText = true;
        AscensionKit.Layout(label, 80f, -1f, -1f, 1f);
        Label(_body!, L("invite_expires"), 15f, 28f, AscensionArt.Grey);
        RectTransform actions = Row(_body!, 44f);
        Button(actions, L("accept"), delegate
        {
            Send("acceptinvite", guild.Id);
        }, 170f, enabled: true, AscensionArt.Pending);
        Button(actions, L("decline"), delegate
        {
            Send("declineinvite");
        }, 170f, enabled: true, AscensionArt.Refund);
    }

    private static void Quests()
    {
        _heading!.text = L("quests").ToUpperInvariant();
        GuildView own = AscensionGuilds.Own;
        if (own == null)
        {
            Tab("catalog");
            return;
        }
        List<GuildQuestView> quests = AscensionGuilds.Snapshot.Quests;
        if (quests.Count == 0)
        {
            Label(_body!, L("quests_empty"), 17f, 60f, AscensionArt.Grey);
            return;
        }
        GuildMemberView self = AscensionGuilds.Self;
        // Every rank above `Veteran` counts as an officer for quests and may start or cancel
        // them.
        bool officer = self != null && self.Rank < GuildRank.Veteran;
        int active = quests.Count(q => q.State == "active");
        int limit = AscensionPlugin.QuestsActiveLimit.Value;
        Label(_body!, active + "/" + limit + " " + L("quests_active_count") + "  ·  " + own.Points + " " + L("points"), 16f, 30f, AscensionArt.Grey);
        // Category tabs follow the order of `QuestRules.Categories`, keeping only categories that
        // have at least one quest in the snapshot.
        List<string> types = QuestRules.Categories.Keys.Where(t => quests.Any(q => q.Type == t)).ToList();
        // When the remembered category is gone, the first category with an active quest is chosen,
        // or else the first category listed.
        if (!types.Contains(_questType))
        {
            _questType = types.FirstOrDefault(t => quests.Any(q => q.Type == t && q.State == "active")) ?? types[0];
        }
        RectTransform tabs = Row(_body!, 46f);
        Transform? selectedTab = null;
        foreach (string type in types)
        {
            int activeOfType = quests.Count(q => q.Type == type && q.State == "active");
            bool current = type == _questType;
            AscensionButton tab = Button(tabs, L("quest_type_" + type) + ((activeOfType > 0) ? (" (" + activeOfType + ")") : ""), delegate
            {
                _questType = type;
                // Clearing `_bodyKey` redraws with the new category. `QuestKey` includes
                // `_questType` as well.
                _bodyKey = "";
            }, 130f, enabled: true, current ? AscensionArt.Parchment : AscensionArt.GoldDim);
            if (current)
            {
                tab.Border.color = AscensionArt.Parchment;
                selectedTab = tab.transform;
            }
        }
        if (selectedTab)
        {
            AscensionTabs.Point("guild_quests", _body!, selectedTab!);
        }
        List<GuildQuestView> shown = quests.Where(q => q.Type == _questType).ToList();
        // Quests in the chosen category appear in three groups, in this order: active, available,
        // cooling down. Starting is allowed only while the active count across all categories is
        // below the limit.
        QuestGroup(L("quests_active"), shown.Where(q => q.State == "active"), own.Color, officer, active < limit);
        QuestGroup(L("quests_available"), shown.Where(q => q.State == "available"), own.Color, officer, active < limit);
        QuestGroup(L("quests_cooldown"), shown.Where(q => q.State == "cooldown"), own.Color, officer, active < limit);
    }

    private static void QuestGroup(string title, IEnumerable<GuildQuestView> quests, string color, bool officer, bool room)
    {
        List<GuildQuestView> list = quests.ToList();
        // Empty groups are skipped entirely, heading included.
        if (list.Count != 0)
        {
            Section(_body!, title);
            foreach (GuildQuestView quest in list)
            {
                QuestCard(quest, color, officer, room);
            }
        }
    }

    private static void QuestCard(GuildQuestView quest, string color, bool officer, bool room)
    {
        List<string> lines = new List<string>
        {
            "<size=19>" + Colored(color, quest.Name) + "</size>   " + Grey("+" + quest.Points + " " + L("points"), 14)
        };
        if (quest.Description.Length > 0)
        {
            lines.Add("<size=15>" + quest.Description + "</size>");
        }
        // Active quests show progress per target. A target that has reached its required count is
        // coloured `Pending`, for example "12/12".
        if (quest.State == "active")
        {
            lines.Add("<size=16>" + string.Join("     ", quest.Targets.Select(t => PrefabName(t.Prefab) + "  " + ((t.Count >= t.Required) ? Colored(AscensionArt.Hex(AscensionArt.Pending).TrimStart('#'), t.Count + "/" + t.Required) : (t.Count + "/" + t.Required)))) + "</size>");
        }
        else if (quest.State == "available")
        {
            // Available quests list each target with its required count. If the quest has a
            // cooldown, the recharge time is appended as well, converted from days to seconds and
            // then shown in game hours.
            lines.Add(Grey(string.Join("     ", quest.Targets.Select(t => PrefabName(t.Prefab) + " ×" + t.Required)) + ((quest.CooldownDays > 0.0) ? ("     ·     " + L("quest_recharge") + " " + GameDuration(quest.CooldownDays * DayLength())) : ""), 15));
        }
        else
        {
            // The remaining cooldown is the stored end time minus the world time. `GameDuration`
            // turns a negative value into "<1h".
            lines.Add(Grey(L("quest_ready_in") + " " + GameDuration(quest.CooldownUntil - WorldTime()), 15));
        }
        string text = string.Join("\n", lines);
        RectTransform card = AscensionKit.Rect(_body!, "Quest");
        AscensionKit.Plaque(card, new Color(0.055f, 0.046f, 0.038f, 0.92f), (quest.State == "active") ? AscensionArt.Gold : AscensionArt.GoldDim, false);
        // The plaque's background images ignore layout, so the row group below positions only the
        // text and the optional button.
        foreach (Transform child in card)
        {
            child.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        }
        HorizontalLayoutGroup layout = AscensionKit.Row(card.gameObject, 16f);
        layout.padding = new RectOffset(18, 16, 12, 12);
        layout.childAlignment = TextAnchor.MiddleLeft;
        TMP_Text label = AscensionKit.Body(AscensionKit.Text(card, "Text", text, 16f, AscensionArt.Parchment, TextAlignmentOptions.MidlineLeft));
        label.richText = true;
        label.textWrappingMode = TextWrappingModes.Normal;
        // The text wraps at 920 units, or at 750 when a 150-unit button and its spacing share the
        // row. Its height is at least 48 units, and the card adds 24 for the top and bottom
        // padding.
        float width = 920f - ((officer && quest.State != "cooldown") ? 170 : 0);
        float height = Mathf.Max(48f, label.GetPreferredValues(text, width, 0f).y + 4f);
        AscensionKit.Layout(label, height, -1f, -1f, 1f);
        if (officer && quest.State == "active")
        {
            Button(card, L("quest_cancel"), delegate
            {
                Confirm(L("confirm_quest_cancel"), delegate
                {
                    Send("quest_cancel", quest.Id);
                });
            }, 150f, enabled: true, AscensionArt.Refund);
        }
        else if (officer && quest.State == "available")
        {
            Button(card, L("quest_start"), delegate
            {
                Send("quest_start", quest.Id);
            }, 150f, room, AscensionArt.Pending);
        }
        AscensionKit.Layout(card, height + 24f);
    }

    private static string QuestKey()
    {
        // The last part counts in-game hours elapsed: world time divided by one twenty-fourth of a
        // day. With a 1800 s day, it changes every 75 s, which keeps cooldown texts current.
        return _questType + "|" + AscensionGuilds.QuestRevision + "|" + Localization.instance.GetSelectedLanguage() + "|" + AscensionGuilds.Snapshot.Guild + "|" + AscensionGuilds.Own?.Points + "|" + AscensionGuilds.Own?.Color + "|" + AscensionGuilds.Self?.Rank + "|" + AscensionPlugin.QuestsActiveLimit.Value + "|" + (long)(WorldTime() / (DayLength() / 24.0));
    }

    private static double WorldTime()
    {
        // Without a network instance, world time reads 0.
        if (!ZNet.instance)
        {
            return 0.0;
        }
        return ZNet.instance.GetTimeSeconds();
    }

    private static double DayLength()
    {
        // The day length falls back to 1800 s when there is no environment manager and is never
        // shorter than 60 s.
        return EnvMan.instance ? Math.Max(60L, EnvMan.instance.m_dayLengthSec) : 1800L;
    }

    private static string GameDuration(double seconds)
    {
        // Converts seconds to in-game hours and rounds up. With a 1800 s day, 200 s gives 2.67,
        // shown as "3h". 3000 s gives 40 hours, shown as "1d 16h". Zero or negative input gives
        // "<1h".
        int hours = (int)Math.Ceiling(Math.Max(0.0, seconds) / DayLength() * 24.0);
        if (hours < 1)
        {
            return "<1h";
        }
        int days = hours / 24;
        hours %= 24;
        if (days == 0)
        {
            return hours + "h";
        }
        return days + "d" + ((hours > 0) ? (" " + hours + "h") : "");
    }

    private static string PrefabName(string prefab)
    {
        string selectedLanguage = Localization.instance.GetSelectedLanguage();
        // Names are localised, so a change of language empties the cache before the lookup.
        if (_prefabLanguage != selectedLanguage)
        {
            PrefabNames.Clear();
            _prefabLanguage = selectedLanguage;
        }
        if (PrefabNames.TryGetValue(prefab, out string name))
        {
            return name;
        }
        GameObject? found = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (!found)
        {
            return prefab;
        }
        string token = "";
        // The name comes from the first matching component, checked in order: character, pickable
        // (its override name or its item's name), item, piece, rock, then hover text.
        if (found!.TryGetComponent<Character>(out Character character))
        {
            token = character.m_name;
        }
        else if (found.TryGetComponent<Pickable>(out Pickable pickable))
        {
            token = (pickable.m_overrideName.Length > 0) ? pickable.m_overrideName : ((pickable.m_itemPrefab && pickable.m_itemPrefab.TryGetComponent<ItemDrop>(out ItemDrop pickedItem)) ? pickedItem.m_itemData.m_shared.m_name : "");
        }
        else if (found.TryGetComponent<ItemDrop>(out ItemDrop item))
        {
            token = item.m_itemData.m_shared.m_name;
        }
        else if (found.TryGetComponent<Piece>(out Piece piece))
        {
            token = piece.m_name;
        }
        else if (found.TryGetComponent<MineRock5>(out MineRock5 areaRock))
        {
            token = areaRock.m_name;
        }
        else if (found.TryGetComponent<MineRock>(out MineRock rock))
        {
            token = rock.m_name;
        }
        else if (found.TryGetComponent<HoverText>(out HoverText hover))
        {
            token = hover.m_text;
        }
        // The localised name has '<' and '>' stripped, so it cannot add or close rich-text tags in
        // the quest card. A blank result falls back to the prefab id.
        name = string.IsNullOrWhiteSpace(token) ? prefab : Localization.instance.Localize(token).Replace("<", "").Replace(">", "");
        if (string.IsNullOrWhiteSpace(name))
        {
            name = prefab;
        }
        PrefabNames[prefab] = name;
        return name;
    }

    private static string Grey(string text, int size)
    {
        // Wraps text in a size tag and the grey colour tag. `QuestCard` uses it for secondary
        // lines.
        return "<size=" + size + "><color=" + AscensionArt.Hex(AscensionArt.Grey) + ">" + text + "</color></size>";
    }
}
