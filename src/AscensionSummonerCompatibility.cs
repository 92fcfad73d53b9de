/*
 * Reads the owner account and character stored on a networked summon and, for the matching
 * character, lengthens its decay lifetime once by a percentage bonus, flagging the summon so
 * repeat calls change nothing.
 */
namespace VikingsAscension;

internal static class AscensionSummonerCompatibility
{
    const string Account = "VS_OwnerSteamID", Character = "VS_OwnerID";
    const string Lifetime = "vs_decayLifetimeSec", Extended = "VAsc_SummonExtended";

    internal static bool TryRead(ZDO zdo, out string account, out long character)
    {
        account = AscensionSummons.Normalize(zdo.GetString(Account, ""));
        character = zdo.GetLong(Character, 0L);
        return account.Length > 0 && character != 0L;
    }

    internal static void Extend(ZDO zdo, long character, float bonus)
    {
        if (zdo.GetBool(Extended, false) || !TryRead(zdo, out _, out var owner) || owner != character)
            return;
        var current = zdo.GetFloat(Lifetime, 0f);
        if (current <= 0f) return;
        // For example, 300 seconds with a bonus of 50 becomes 300 × 1.5 = 450.
        zdo.Set(Lifetime, current * (1f + bonus / 100f));
        zdo.Set(Extended, true);
    }
}
