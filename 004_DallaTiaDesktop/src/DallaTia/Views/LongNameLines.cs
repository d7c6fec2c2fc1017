using System;

namespace DallaTia.Views;

/// <summary>
/// Where a two-line name breaks, judged by whether each half fits the space.
/// Pure: the measuring is passed in by the caller.
/// </summary>
public static class LongNameLines
{
	// The " - " between an artist and a title is the natural way to split a name, so
	// break there when the name has one and both halves fit.
	private const string Separator = " - ";

	/// <summary>
	/// Splits a name over two lines: at the last " - " where both halves fit, else after
	/// the last word space that lets the first half fit. A name with nowhere to break
	/// stays whole, and its second part is the empty string.
	/// </summary>
	public static (string First, string Second) Split(string name, Func<string, bool> fits)
	{
		// Each step searches again from just before the last hit, so overlapping separators are
		// all tried from the right. A separator at index 0 ends the loop, since breaking there
		// would leave an empty first line.
		for (int separator = name.LastIndexOf(Separator, StringComparison.Ordinal);
			separator > 0;
			separator = name.LastIndexOf(Separator, separator - 1, StringComparison.Ordinal))
			if (fits(name[..separator]) && fits(name[(separator + Separator.Length)..]))
				return (name[..separator], name[(separator + Separator.Length)..]);

		// Tried from the rightmost space, so the first line holds as much as fits. For "a b c"
		// that means "a b" before "a" is tried. Only the space itself is dropped.
		for (int space = name.LastIndexOf(' '); space > 0; space = name.LastIndexOf(' ', space - 1))
			if (fits(name[..space]))
				return (name[..space], name[(space + 1)..]);
		// Also reached for an empty name or one with no space.
		return (name, "");
	}
}
