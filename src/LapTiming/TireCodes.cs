using System;
using System.Collections.Generic;
using RaceOverlay.Telemetry;

namespace LapTiming;

/// <summary>
/// Translations between tire-set names and the display letters.
/// </summary>
internal static class TireCodes
{
	/// <summary>Highest tire-set index accepted.</summary>
	private const int MaxTireIndex = 63;
	/// <summary>
	/// Turns a tire-set name into the letter we show: <c>I</c>, <c>W</c>, <c>S</c>, <c>M</c>, <c>H</c> or <c>D</c>
	/// for the known names, otherwise the upper-cased first letter, or <c>'\0'</c> when it doesn't start with one.
	/// </summary>
	public static char GetTireLetter(string name)
	{
		string trimmed = name.Trim();
		// Matches are case-insensitive substrings and the first hit wins, so the order of the
		// checks below decides names that contain more than one.
		bool Has(string needle) => trimmed.Contains(needle, StringComparison.OrdinalIgnoreCase);

		if (Has(Localization.Labels.OV()))
		{
			return 'I';
		}

		if (Has(Localization.Labels.Ov()))
		{
			return 'W';
		}

		if (Has(Localization.Labels.OW()))
		{
			return 'S';
		}

		if (Has(Localization.Labels.Ow()))
		{
			return 'M';
		}

		if (Has(Localization.Labels.OX()))
		{
			return 'H';
		}

		if (Has(Localization.Labels.Ox()))
		{
			return 'D';
		}

		return trimmed.Length > 0 && char.IsLetter(trimmed[0]) ? char.ToUpperInvariant(trimmed[0]) : '\0';
	}

	/// <summary>
	/// Builds the per-set letter array out of raw tire-set entries, sized to the highest index we saw.
	/// </summary>
	public static char[] BuildTireLetters(IReadOnlyList<TireEntry> sets)
	{
		// This pass only sizes the array to one past the highest index within 0 to 63; an empty or
		// all-out-of-range list gives an empty array.
		int tireIndex = 0;
		foreach (TireEntry set in sets)
		{
			int i = set.TireIndex;
			if (i >= 0 && i <= 63)
			{
				tireIndex = Math.Max(tireIndex, set.TireIndex + 1);
			}
		}

		char[] letters = new char[tireIndex];
		// Indices without an entry stay '\0', the same as a name with no usable letter; a repeated
		// index keeps the later entry's letter.
		foreach (TireEntry set in sets)
		{
			int i = set.TireIndex;
			if (i >= 0 && i <= 63)
			{
				letters[set.TireIndex] = GetTireLetter(set.Name);
			}
		}

		return letters;
	}

	/// <summary>True for the letters <c>I</c> and <c>W</c>.</summary>
	public static bool IsAlertLetter(char letter)
	{
		return letter == 'I' || letter == 'W';
	}
}
