/*
 * Maps text to a level from 1 to 3, accepting either an integer in that range or one of several
 * word forms matched after some characters are stripped and the text is lowercased.
 */
using System;
using System.Globalization;

internal static class LevelParser
{
	/// <summary>
	/// level is 1 whenever this returns false. An integer outside 1..3, such as "0" or "7", fails
	/// at once without trying the word forms.
	/// </summary>
	internal static bool TryParseLevel(string text, out int level)
	{
		level = 1;
		if (string.IsNullOrWhiteSpace(text))
		{
			return false;
		}
		string trimmed = text.Trim();
		if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
		{
			if (result >= 1 && result <= 3)
			{
				level = result;
				return true;
			}
			return false;
		}
		// Word forms are tested for levels 1, 2 and 3 in that order, by exact match or by ordinal
		// suffix.
		string normalized = trimmed.Replace(Strings.dkd(-281330828), string.Empty).Replace(Strings.dkd(-281344324), string.Empty).Replace(Strings.dkd(-281330820), string.Empty).Replace(Strings.dkd(-281341237), string.Empty).ToLowerInvariant();
		if (normalized == Strings.dkd(-281330844) || normalized == Strings.dkd(-281330835) || normalized.EndsWith(Strings.dkd(-281330850), StringComparison.Ordinal))
		{
			level = 1;
			return true;
		}
		if (normalized == Strings.dkd(-281330875) || normalized == Strings.dkd(-281330870) || normalized == Strings.dkd(-281330895) || normalized == Strings.dkd(-281330908) || normalized.EndsWith(Strings.dkd(-281330901), StringComparison.Ordinal) || normalized.EndsWith(Strings.dkd(-281330916), StringComparison.Ordinal))
		{
			level = 2;
			return true;
		}
		if (normalized == Strings.dkd(-281330943) || normalized == Strings.dkd(-281330954) || normalized.EndsWith(Strings.dkd(-281330949), StringComparison.Ordinal))
		{
			level = 3;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Falls back to 1 for null, blank or unrecognised text.
	/// </summary>
	internal static int ParseLevel(string text)
	{
		int level;
		return TryParseLevel(text, out level) ? level : 1;
	}
}
