/*
 * Describes one rune socket. An occupied socket carries a rune key and a rank, while an inactive
 * one keeps only its raw text; the default value is neither.
 */
namespace VikingsAscension;

internal readonly struct RuneSocket
{
	internal readonly string Key;

	internal readonly int Rank;

	internal readonly string Raw;

	internal bool Occupied => Key != null;

	internal bool IsInactive => Raw != null;

	internal RuneSocket(string key, int rank)
	{
		this = default(RuneSocket);
		Key = key;
		Rank = rank;
	}

	private RuneSocket(string raw)
		: this()
	{
		Raw = raw;
	}

	internal static RuneSocket Inactive(string raw)
	{
		return new RuneSocket(raw);
	}
}
