using System.Collections.Generic;
using TagLib;
using FileType = TagLib.File;

namespace AudioTagCore.Tags;

/// <summary>The tag containers a file can carry.</summary>
public enum TagFormat
{
	Xiph,
	Id3v2,
	Mp4,
	Id3v1,
	Ape,
	RiffInfo,
}

/// <summary>Which containers each file format carries, and how TagLib names them.</summary>
public static class TagFormats
{
	/// <summary>The container a format writes natively; null for a format with none.</summary>
	public static TagFormat? Native(string extension) => extension switch
	{
		".flac" => TagFormat.Xiph,
		".mp3" or ".wav" or ".dsf" => TagFormat.Id3v2,
		".m4a" => TagFormat.Mp4,
		_ => null,
	};

	/// <summary>Every container the format can carry, native first.</summary>
	public static IReadOnlyList<TagFormat> Containers(string extension) => extension switch
	{
		".flac" => [TagFormat.Xiph, TagFormat.Id3v2, TagFormat.Id3v1, TagFormat.Ape],
		".mp3" => [TagFormat.Id3v2, TagFormat.Id3v1, TagFormat.Ape],
		".wav" => [TagFormat.Id3v2, TagFormat.RiffInfo],
		".dsf" => [TagFormat.Id3v2],
		".m4a" => [TagFormat.Mp4],
		_ => [],
	};

	/// <summary>Whether the container is in the file as it was read or last saved.</summary>
	public static bool Holds(FileType file, TagFormat format) =>
		(file.TagTypesOnDisk & ToTagTypes(format)) != TagTypes.None;

	public static TagTypes ToTagTypes(TagFormat format) => format switch
	{
		TagFormat.Xiph => TagTypes.Xiph,
		TagFormat.Id3v2 => TagTypes.Id3v2,
		TagFormat.Mp4 => TagTypes.Apple,
		TagFormat.Id3v1 => TagTypes.Id3v1,
		TagFormat.Ape => TagTypes.Ape,
		TagFormat.RiffInfo => TagTypes.RiffInfo,
		_ => TagTypes.None,
	};
}
