using System;
using System.Collections.Generic;
using System.Linq;

namespace AudioTagCore.Tags;

public enum TagValueKind
{
	Text,
	Boolean,
}

/// <summary>How a slot holds a field's value.</summary>
public enum TagSlotRule
{
	/// <summary>The field's values as they are.</summary>
	Primary,
	/// <summary>Genre names, where a bare or bracketed number stands for an ID3v1 genre.</summary>
	NumberedGenre,
	/// <summary>The number of a joined <c>N/total</c> pair.</summary>
	NumberBeforeSlash,
	/// <summary>The total of a joined <c>N/total</c> pair.</summary>
	NumberAfterSlash,
	/// <summary>The first of a slot's two values, as in an MP4 trkn pair.</summary>
	FirstValue,
	/// <summary>The second of a slot's two values.</summary>
	SecondValue,
	/// <summary>The year a date starts with.</summary>
	LeadingYear,
}

/// <summary>When a slot is written.</summary>
public enum TagSlotWrite
{
	/// <summary>Written where the file holds it, and created when it is a field's first slot.</summary>
	Usual,
	/// <summary>Written only when no slot before it is held, and the one created when none is.</summary>
	Fallback,
	/// <summary>Never written, only cleared.</summary>
	RemoveOnly,
}

/// <summary>Where one field lives in one container.</summary>
public sealed record TagStorageSlot(TagFormat Format, string Name, TagSlotRule Rule = TagSlotRule.Primary, TagSlotWrite Write = TagSlotWrite.Usual)
{
	public bool HoldsValues => Write != TagSlotWrite.RemoveOnly;
}

/// <summary>A field and the slots it lives in, in the order they are read.</summary>
public sealed record TagFieldDefinition(string Id, TagValueKind Kind, string? Companion, IReadOnlyList<TagStorageSlot> Slots)
{
	public IEnumerable<TagStorageSlot> SlotsFor(TagFormat format) => Slots.Where(slot => slot.Format == format);
}

/// <summary>The fields that are read and written, with their slots in every container.</summary>
public static class TagFieldCatalog
{
	public static IReadOnlyList<TagFieldDefinition> Fields { get; } =
	[
		Field("Title", Slot(TagFormat.Xiph, "TITLE"), Slot(TagFormat.Id3v2, "TIT2"), Slot(TagFormat.Mp4, "©nam"),
			Slot(TagFormat.Id3v1, "TITLE"), Slot(TagFormat.Ape, "Title"), Slot(TagFormat.RiffInfo, "INAM")),
		Field("Artist", Slot(TagFormat.Xiph, "ARTIST"), Slot(TagFormat.Id3v2, "TPE1"), Slot(TagFormat.Mp4, "©ART"),
			Slot(TagFormat.Id3v1, "ARTIST"), Slot(TagFormat.Ape, "Artist"), Slot(TagFormat.RiffInfo, "IART")),
		Field("AlbumArtist", Slot(TagFormat.Xiph, "ALBUMARTIST"), Slot(TagFormat.Id3v2, "TPE2"), Slot(TagFormat.Mp4, "aART"),
			Slot(TagFormat.Ape, "Album Artist")),
		Field("Album", Slot(TagFormat.Xiph, "ALBUM"), Slot(TagFormat.Id3v2, "TALB"), Slot(TagFormat.Mp4, "©alb"),
			Slot(TagFormat.Id3v1, "ALBUM"), Slot(TagFormat.Ape, "Album"), Slot(TagFormat.RiffInfo, "IPRD")),
		Number("DiscNumber", "DiscTotal", "DISCNUMBER", "TPOS", "disk", "Disc"),
		Total("DiscTotal", "DiscNumber", "DISCNUMBER", "TOTALDISCS", "DISCTOTAL", "TPOS", "disk", "Disc"),
		// Some programs keep the track in RIFF INFO's IPRT; it is read, and written back as ITRK.
		Number("TrackNumber", "TrackTotal", "TRACKNUMBER", "TRCK", "trkn", "Track", Slot(TagFormat.Id3v1, "TRACK", TagSlotRule.FirstValue),
			Slot(TagFormat.RiffInfo, "ITRK", TagSlotRule.NumberBeforeSlash), Slot(TagFormat.RiffInfo, "IPRT", TagSlotRule.NumberBeforeSlash)),
		Total("TrackTotal", "TrackNumber", "TRACKNUMBER", "TOTALTRACKS", "TRACKTOTAL", "TRCK", "trkn", "Track"),
		// ID3v2.3 has no full-date frame, so AudioFile.WriteReleaseDate keeps the date in the
		// user text slot there and the year in TYER; ID3v2.4 takes TDRL. TagLib reads TYER as
		// TDRC, so TDRC is read after the full date, and removed with the others.
		Field("ReleaseDate", Slot(TagFormat.Xiph, "DATE"), Slot(TagFormat.Id3v2, "TDRL"), Slot(TagFormat.Id3v2, "TXXX:RELEASEDATE"),
			Slot(TagFormat.Id3v2, "TDRC"), Slot(TagFormat.Id3v2, "TYER", TagSlotRule.LeadingYear), Slot(TagFormat.Mp4, "©day"),
			Slot(TagFormat.Id3v1, "YEAR", TagSlotRule.LeadingYear), Slot(TagFormat.Ape, "Year"), Slot(TagFormat.RiffInfo, "ICRD")),
		Field("Genre", Slot(TagFormat.Xiph, "GENRE"), Slot(TagFormat.Id3v2, "TCON", TagSlotRule.NumberedGenre), Slot(TagFormat.Mp4, "©gen"),
			Slot(TagFormat.Id3v1, "GENRE"), Slot(TagFormat.Ape, "Genre"), Slot(TagFormat.RiffInfo, "IGNR")),
		Field("Composer", Slot(TagFormat.Xiph, "COMPOSER"), Slot(TagFormat.Id3v2, "TCOM"), Slot(TagFormat.Mp4, "©wrt"),
			Slot(TagFormat.Ape, "Composer")),
		Field("Comment", Slot(TagFormat.Xiph, "COMMENT"), Slot(TagFormat.Id3v2, "COMM"), Slot(TagFormat.Mp4, "©cmt"),
			Slot(TagFormat.Id3v1, "COMMENT"), Slot(TagFormat.Ape, "Comment"), Slot(TagFormat.RiffInfo, "ICMT")),
		new("Compilation", TagValueKind.Boolean, null, [Slot(TagFormat.Xiph, "COMPILATION"), Slot(TagFormat.Id3v2, "TCMP"),
			Slot(TagFormat.Mp4, "cpil"), Slot(TagFormat.Ape, "Compilation")]),
	];

	public static TagFieldDefinition? Find(string id) => Fields.FirstOrDefault(field => field.Id == id);

	public static TagFieldDefinition Require(string id) =>
		Find(id) ?? throw new ArgumentException($"No tag field is named {id}.", nameof(id));

	public static IEnumerable<TagStorageSlot> SlotsFor(string id, TagFormat format) => Require(id).SlotsFor(format);

	/// <summary>Whether any field has a slot of that name in that container.</summary>
	public static bool IsKnownSlot(TagFormat format, string name) =>
		Fields.Any(field => field.SlotsFor(format).Any(slot => string.Equals(slot.Name, name, StringComparison.OrdinalIgnoreCase)));

	static TagStorageSlot Slot(TagFormat format, string name, TagSlotRule rule = TagSlotRule.Primary, TagSlotWrite write = TagSlotWrite.Usual) =>
		new(format, name, rule, write);

	static TagFieldDefinition Field(string id, params TagStorageSlot[] slots) => new(id, TagValueKind.Text, null, slots);

	/// <summary>The number half of a pair, which shares its joined slots with the total.</summary>
	static TagFieldDefinition Number(string id, string total, string xiph, string id3, string mp4, string ape, params TagStorageSlot[] more) =>
		new(id, TagValueKind.Text, total,
		[
			Slot(TagFormat.Xiph, xiph, TagSlotRule.NumberBeforeSlash), Slot(TagFormat.Id3v2, id3, TagSlotRule.NumberBeforeSlash),
			Slot(TagFormat.Mp4, mp4, TagSlotRule.FirstValue), Slot(TagFormat.Ape, ape, TagSlotRule.NumberBeforeSlash), .. more,
		]);

	/// <summary>
	/// The total half of a pair. In a Vorbis comment it goes to the other spelling only where
	/// the file holds that, else to the usual name, which is the one created; it goes into the
	/// joined number only where the file keeps it there.
	/// </summary>
	static TagFieldDefinition Total(string id, string number, string xiphNumber, string xiphOther, string xiphTotal, string id3, string mp4, string ape) =>
		new(id, TagValueKind.Text, number,
		[
			Slot(TagFormat.Xiph, xiphOther), Slot(TagFormat.Xiph, xiphTotal, write: TagSlotWrite.Fallback),
			Slot(TagFormat.Xiph, xiphNumber, TagSlotRule.NumberAfterSlash),
			Slot(TagFormat.Id3v2, id3, TagSlotRule.NumberAfterSlash), Slot(TagFormat.Mp4, mp4, TagSlotRule.SecondValue),
			Slot(TagFormat.Ape, ape, TagSlotRule.NumberAfterSlash),
		]);
}
