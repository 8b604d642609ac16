using System;
using System.Collections.Generic;
using System.Text;
using TagLib;

namespace AudioTagCore.Tags;

/// <summary>A field's list of values as the one string a user edits.</summary>
public static class TagValueList
{
	const string Separator = "; ";

	public static string Join(IEnumerable<string> values) => string.Join(Separator, values);

	/// <summary>
	/// Splits edited text back into values. Text that still reads as the held values
	/// gives them back as they are, so a value holding the separator stays whole.
	/// </summary>
	public static IReadOnlyList<string> Split(string edited, IReadOnlyList<string>? held)
	{
		if (held != null && edited == Join(held))
		{
			return held;
		}

		return edited.Split(Separator.Trim(), StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
	}
}

/// <summary>How slot names encode ID3v2 user text frames and MP4 atoms.</summary>
public static class TagSlotNames
{
	const string UserTextPrefix = "TXXX:";
	const string FreeformPrefix = "----:";

	/// <summary>The description of a <c>TXXX:description</c> slot; null for a plain frame id.</summary>
	public static string? Id3UserTextDescription(string name) =>
		name.StartsWith(UserTextPrefix, StringComparison.Ordinal) ? name[UserTextPrefix.Length..] : null;

	/// <summary>Latin-1 puts © at byte 0xA9, as MP4 atom types have it.</summary>
	public static ByteVector ToMp4AtomType(string name) => ByteVector.FromString(name, StringType.Latin1);

	public static string FromMp4AtomType(ByteVector type) => type.ToString(StringType.Latin1);

	/// <summary>The mean and name of a <c>----:mean:name</c> slot; null for any other.</summary>
	public static (string Mean, string Name)? Mp4FreeformParts(string name)
	{
		if (!name.StartsWith(FreeformPrefix, StringComparison.Ordinal))
		{
			return null;
		}

		string rest = name[FreeformPrefix.Length..];
		int colon = rest.IndexOf(':');
		return colon < 0 ? null : (rest[..colon], rest[(colon + 1)..]);
	}
}

public static class TagNames
{
	public static class Id3
	{
		/// <summary>
		/// ID3v2.4 separates a text frame's values with NUL; ID3v2.3 has no separator,
		/// so there they are joined into one string.
		/// </summary>
		public static bool KeepsValuesApart(string frameId, int version) =>
			version >= 4 && frameId.StartsWith('T');
	}
}

/// <summary>RIFF INFO values, in UTF-8 as TagLib's INFO tag reads them.</summary>
public static class RiffInfoText
{
	public static byte[] Encode(string text) => Encoding.UTF8.GetBytes(text);
}
