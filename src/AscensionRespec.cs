/*
 * Prices, checks and pays for resetting or refunding passive nodes and for changing a node's
 * attribute. Price selects the exploration formula or the general one from configuration; Block
 * decides whether the local player can pay a given price; Execute, Refund and ChangeAttribute each
 * check Block, then Pay, then change progression and play a sound.
 */
using System.Collections.Generic;

namespace VikingsAscension;

// Resetting or refunding passive nodes costs a configurable item, priced per tree.
internal static class AscensionRespec
{
    /// <summary>
    /// A tree is free when its configured base amount is zero or negative.
    /// </summary>
    internal static bool IsFree(TreeKind kind) => (kind == TreeKind.Exploration
        ? AscensionPlugin.ExplorationRespecAmount.Value
        : AscensionPlugin.RespecBaseAmount.Value) <= 0;
    internal static int Price(TreeKind kind, int points) => kind == TreeKind.Exploration
        ? AscensionRules.ExplorationResetPrice(AscensionPlugin.ExplorationRespecAmount.Value,
                AscensionPlugin.ExplorationRespecPercent.Value,
                AscensionProgression.LearnedCost(kind), points)
        : AscensionRules.ResetPrice(AscensionPlugin.RespecBaseAmount.Value,
            AscensionPlugin.RespecPercent.Value, AscensionProgression.LearnedCost(kind), points);
    internal static int FullPrice(TreeKind kind) => Price(kind, AscensionProgression.LearnedCost(kind));

    /// <summary>
    /// Null when ObjectDB is not ready, the configured name is blank, or no prefab has the trimmed
    /// name.
    /// </summary>
    internal static ItemDrop? Item => ObjectDB.instance && !string.IsNullOrWhiteSpace(AscensionPlugin.RespecItem.Value)
        && ObjectDB.instance.GetItemPrefab(AscensionPlugin.RespecItem.Value.Trim()) is { } prefab && prefab
            ? prefab.GetComponent<ItemDrop>() : null;
    /// <summary>
    /// Counts inventory items by shared name; 0 when there is no local player.
    /// </summary>
    internal static int Owned(ItemDrop item) => Player.m_localPlayer
        ? Player.m_localPlayer.GetInventory().CountItems(item.m_itemData.m_shared.m_name) : 0;

    internal static RespecBlock Block(TreeKind kind)
    {
        // Nothing when the tree has no learned nodes; otherwise the full price decides.
        return AscensionProgression.Learned(kind).Count == 0 ? RespecBlock.Nothing : Block(FullPrice(kind));
    }

    internal static RespecBlock Block(int price)
    {
        // Busy is checked first; a zero price then passes without looking up the item, so free
        // respecs work even with no respec item configured.
        if (!Player.m_localPlayer || Player.m_localPlayer.IsDead()) return RespecBlock.Busy;
        if (price == 0) return RespecBlock.None;
        var item = Item;
        if (!item) return RespecBlock.Item;
        // The item is required only for nonzero prices, so Pay, which skips prices of zero or
        // less, can rely on it.
        return Owned(item!) < price ? RespecBlock.Amount : RespecBlock.None;
    }

    internal static bool Execute(TreeKind kind)
    {
        var price = FullPrice(kind);
        if (Block(kind) != RespecBlock.None) return false;
        Pay(price);
        AscensionProgression.ResetPassives(kind);
        AscensionAudio.Play("SkillNode_Refund", 0.08f);
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, AscensionKit.L("$va_respec_done"));
        return true;
    }

    internal static bool Refund(TreeKind kind, ICollection<string> ids, int points)
    {
        var price = Price(kind, points);
        // Refunds need at least one id and progression's CanRefund approval before payment is
        // checked.
        if (ids.Count == 0 || !AscensionProgression.CanRefund(kind, ids) || Block(price) != RespecBlock.None)
            return false;

        Pay(price);
        AscensionProgression.Forget(kind, ids);
        AscensionAudio.Play("SkillNode_Refund", 0.08f);
        Player.m_localPlayer.Message(MessageHud.MessageType.Center,
            AscensionKit.L("$va_refund_done", points.ToString()));
        return true;
    }

    // Changing a node's attribute costs the same as refunding that node.
    internal static bool ChangeAttribute(PassiveNode node, PassiveAttribute attribute)
    {
        if (!AscensionProgression.CanChangeAttribute(node.Id, attribute)) return false;
        // Attribute changes use the combat tree's pricing with the node's own cost as the point
        // count.
        var price = Price(TreeKind.Combat, node.Cost);
        if (Block(price) != RespecBlock.None) return false;
        Pay(price);
        var changed = AscensionProgression.ChangeAttribute(node.Id, attribute);
        // The sound plays only when progression reports the change took effect.
        if (changed) AscensionAudio.Play("SkillNode_Invest", 0.08f);
        return changed;
    }

    private static void Pay(int price)
    {
        if (price <= 0) return;
        Player.m_localPlayer.GetInventory().RemoveItem(Item!.m_itemData.m_shared.m_name, price, -1, true);
    }
}
