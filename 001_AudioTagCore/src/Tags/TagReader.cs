using System.Collections.Generic;
using System.Linq;
using TagLib;
using Id3v2Tag = TagLib.Id3v2.Tag;
using FileType = TagLib.File;

namespace AudioTagCore.Tags;

/// <summary>Reads every field of every container a file holds into a <see cref="TagSet"/>.</summary>
public static class TagReader
{
	public static TagSet Read(FileType file, string extension)
	{
		IReadOnlyList<TagFormat> containers = TagFormats.Containers(extension);
		List<TagFieldValue> fields = new();
		foreach (TagFormat container in containers)
		{
			// Only the containers the file has are read; none is created for it.
			if (file.GetTag(TagFormats.ToTagTypes(container), false) is { } tag)
			{
				fields.AddRange(Fields(container, tag));
			}
		}

		return new TagSet(containers, fields);
	}

	/// <summary>The text of a freeform ("----") atom's mean or name child; null where it has none.</summary>
	public static string? FreeformChild(TagLib.Mpeg4.Box box, string type) =>
		box.Children?.FirstOrDefault(child => TagSlotNames.FromMp4AtomType(child.BoxType) == type) is TagLib.Mpeg4.AppleAdditionalInfoBox info
			? info.Text
			: null;

	static IEnumerable<TagFieldValue> Fields(TagFormat format, Tag tag) => tag switch
	{
		TagLib.Ogg.XiphComment xiph => xiph.Select(name => new TagFieldValue(format, name, xiph.GetField(name))).ToList(),
		Id3v2Tag id3v2 => Id3v2Fields(id3v2),
		TagLib.Mpeg4.AppleTag apple => Mp4Fields(apple),
		TagLib.Id3v1.Tag id3v1 => Id3v1Fields(id3v1),
		TagLib.Ape.Tag ape => ape.Select(key => new TagFieldValue(format, key, ape.GetItem(key).ToStringArray())).ToList(),
		TagLib.Riff.InfoTag info => RiffInfoFields(info),
		_ => [],
	};

	static IEnumerable<TagFieldValue> Id3v2Fields(Id3v2Tag id3v2)
	{
		foreach (TagLib.Id3v2.Frame frame in id3v2)
		{
			switch (frame)
			{
				case TagLib.Id3v2.UserTextInformationFrame user:
					yield return new(TagFormat.Id3v2, "TXXX:" + user.Description, user.Text);
					break;
				case TagLib.Id3v2.TextInformationFrame text:
					yield return new(TagFormat.Id3v2, text.FrameId.ToString(), text.Text);
					break;
				// Only the plain comment counts; described ones belong to other programs.
				case TagLib.Id3v2.CommentsFrame comment when string.IsNullOrEmpty(comment.Description):
					yield return new(TagFormat.Id3v2, "COMM", [comment.Text]);
					break;
			}
		}
	}

	static IEnumerable<TagFieldValue> Mp4Fields(TagLib.Mpeg4.AppleTag apple)
	{
		foreach (TagLib.Mpeg4.Box box in apple)
		{
			string type = TagSlotNames.FromMp4AtomType(box.BoxType);
			// The pairs and the flag are binary data, which TagLib decodes.
			IReadOnlyList<string> values = type switch
			{
				"trkn" => [Number(apple.Track), Number(apple.TrackCount)],
				"disk" => [Number(apple.Disc), Number(apple.DiscCount)],
				"cpil" => apple.IsCompilation ? ["1"] : [],
				_ => box.Children.OfType<TagLib.Mpeg4.AppleDataBox>().Select(data => data.Text).OfType<string>().ToList(),
			};
			string name = type == "----" ? $"----:{FreeformChild(box, "mean")}:{FreeformChild(box, "name")}" : type;
			yield return new(TagFormat.Mp4, name, values);
		}
	}

	static IEnumerable<TagFieldValue> Id3v1Fields(TagLib.Id3v1.Tag id3v1)
	{
		(string Name, string? Value)[] fields =
		[
			("TITLE", id3v1.Title), ("ARTIST", id3v1.FirstPerformer), ("ALBUM", id3v1.Album), ("COMMENT", id3v1.Comment),
			("GENRE", id3v1.FirstGenre), ("TRACK", Number(id3v1.Track)), ("YEAR", Number(id3v1.Year)),
		];
		return fields.Where(field => !string.IsNullOrEmpty(field.Value))
			.Select(field => new TagFieldValue(TagFormat.Id3v1, field.Name, [field.Value!]))
			.ToList();
	}

	/// <summary>TagLib names no INFO ids, so they are taken from the chunk it renders.</summary>
	static IEnumerable<TagFieldValue> RiffInfoFields(TagLib.Riff.InfoTag info)
	{
		ByteVector data = info.Render();
		int offset = 0;
		while (offset + 8 <= data.Count)
		{
			ByteVector id = data.Mid(offset, 4);
			int size = (int)data.Mid(offset + 4, 4).ToUInt(false);
			yield return new(TagFormat.RiffInfo, id.ToString(StringType.Latin1), info.GetValuesAsStrings(id));
			// Each value is padded to an even length.
			offset += 8 + size + size % 2;
		}
	}

	static string Number(uint value) => value > 0 ? value.ToString() : "";
}
