using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TagLib;
using Id3v2Tag = TagLib.Id3v2.Tag;
using FileType = TagLib.File;

namespace AudioTagCore.Tags;

/// <summary>
/// Loads a file's tag containers and writes into the ones that are put there.
/// The file side of <see cref="TagSet"/>.
/// </summary>
public static class TagWriter
{
	const int Mp4AtomTypeLength = 4;

	/// <summary>
	/// <c>TagLib.File</c> invents a tag for any container a format names, even without
	/// data, and saving then puts that empty container back in the file. Containers
	/// the file does not hold are dropped; the extension's native one, which cannot
	/// be removed, is cleared instead.
	/// </summary>
	public static void DiscardInventedTags(FileType file, string extension)
	{
		TagFormat? native = TagFormats.Native(extension);
		foreach (TagFormat container in TagFormats.Containers(extension))
		{
			if (TagFormats.Holds(file, container))
			{
				continue;
			}

			// The native container cannot be removed, so its invented, empty tag is cleared
			// instead.
			if (container == native)
			{
				Tag? tag = file.GetTag(TagFormats.ToTagTypes(container), false);
				tag?.Clear();
			}
			else
			{
				file.RemoveTags(TagFormats.ToTagTypes(container));
			}
		}
	}

	/// <summary>
	/// Puts the field's value from <paramref name="values"/> into each writable
	/// container of <paramref name="tags"/> that the file holds, creating the
	/// extension's native container where it is missing.
	/// </summary>
	public static void Write(FileType file, string extension, TagSet tags, string fieldId, IReadOnlyDictionary<string, string> values, int id3Version)
	{
		TagFieldDefinition definition = TagFieldCatalog.Require(fieldId);
		TagFormat? native = TagFormats.Native(extension);
		// The edited text is split against the values already held, so a field keeps its list
		// form. A key missing from values is treated as empty, which clears the field.
		IReadOnlyList<string> fieldValues = TagValueList.Split(values.GetValueOrDefault(fieldId, ""), tags.Value(fieldId)?.Values);
		IReadOnlyList<string> companionValues = definition.Companion == null
			? Array.Empty<string>()
			: TagValueList.Split(values.GetValueOrDefault(definition.Companion, ""), tags.Value(definition.Companion)?.Values);

		// Only the first value feeds the derived slots (pairs, leading year, ID3v1). The full list
		// goes only to slots with the Primary and NumberedGenre rules.
		string value = fieldValues.Count > 0 ? fieldValues[0] : "";
		string companion = companionValues.Count > 0 ? companionValues[0] : "";
		// If the number side holds a joined pair, it is split here so each half lands in its own
		// slot. For example, "3/12" with an empty total gives ("3", "12"), and "3/12" with total
		// "10" gives ("3", "10"). The total half splits its companion number the same way, so a
		// shared slot gets the same pair from both writes.
		if (IsNumberHalf(definition))
		{
			(value, companion) = Split(value, companion);
		}
		else if (definition.Companion != null)
		{
			(companion, value) = Split(companion, value);
		}

		foreach (TagFormat container in tags.Containers)
		{
			if (!CanWrite(container))
			{
				continue;
			}

			bool isNative = container == native;
			// The native container is written even if the file lacks it, and WriteInto creates it.
			// Other containers are written only where the file already holds them, so none is
			// added.
			if (!isNative && !TagFormats.Holds(file, container))
			{
				continue;
			}

			WriteInto(file, container, definition, tags, value, fieldValues, companion, isNative, id3Version);
		}
	}

	static bool CanWrite(TagFormat container) =>
		container is TagFormat.Xiph or TagFormat.Id3v2 or TagFormat.Mp4 or TagFormat.Id3v1 or TagFormat.Ape;

	static void WriteInto(
		FileType file,
		TagFormat container,
		TagFieldDefinition definition,
		TagSet tags,
		string value,
		IReadOnlyList<string> values,
		string companion,
		bool create,
		int id3Version)
	{
		// A field with no slots in this container is left alone, and no tag is created for it.
		List<TagStorageSlot> slots = new(definition.SlotsFor(container));
		if (slots.Count == 0)
		{
			return;
		}

		// With create unset, a missing container yields null and nothing is written.
		Tag? tag = file.GetTag(TagFormats.ToTagTypes(container), create);
		if (tag == null)
		{
			return;
		}

		// A non-native ID3v2 tag keeps its own version, so the frames match what it already
		// holds. The native tag, held or created, takes the requested id3Version, as the save
		// writes it at that version.
		int version = tag is Id3v2Tag existing && !create ? existing.Version : id3Version;
		HashSet<string> fallbacks = SharedWith(container, definition.Companion, tags);

		foreach (TagStorageSlot slot in slots)
		{
			// A slot that is only ever cleared loses the value it holds.
			if (slot.Write == TagSlotWrite.RemoveOnly && tags.Yields(slot))
			{
				Set(tag, tags.AsSpelled(slot), "", Array.Empty<string>(), "", version);
			}
		}

		foreach (TagStorageSlot slot in Targets(container, definition, tags, values.Count > 0))
		{
			// The companion's value goes only to slots the companion field would also write. A
			// shared slot such as a joined number/total then gets both halves, and slots of the
			// field alone get just the field's value.
			Set(tag, slot, value, values, fallbacks.Contains(slot.Name) ? companion : "", version);
		}
	}

	/// <summary>
	/// The slots to write to: those the file already holds a value at, spelled as the
	/// file spells them. Where there are none and <paramref name="create"/> is set,
	/// the first fallback slot, else the first slot that holds values.
	/// </summary>
	static List<TagStorageSlot> Targets(TagFormat container, TagFieldDefinition definition, TagSet tags, bool create)
	{
		List<TagStorageSlot> held = new();
		foreach (TagStorageSlot slot in definition.SlotsFor(container))
		{
			// A fallback slot is only targeted when no slot before it holds a value. This keeps
			// one value from going into both a preferred slot and its fallback.
			if (slot.HoldsValues && tags.Yields(slot) && (slot.Write != TagSlotWrite.Fallback || held.Count <= 0))
			{
				held.Add(tags.AsSpelled(slot));
			}
		}

		if (held.Count > 0 || !create)
		{
			return held;
		}

		// This stays null until a slot that holds values turns up. If no slot holds values, the
		// empty held list is returned.
		TagStorageSlot? optionalFallback = null;
		foreach (TagStorageSlot slot in definition.SlotsFor(container))
		{
			if (!slot.HoldsValues)
			{
				continue;
			}

			if (slot.Write == TagSlotWrite.Fallback)
			{
				return new() { slot };
			}

			if (optionalFallback == null)
			{
				optionalFallback = slot;
			}
		}

		return optionalFallback == null ? held : new() { optionalFallback };
	}

	/// <summary>
	/// The names of the slots this container's companion field is written to, where
	/// the companion's value goes beside the field's own.
	/// </summary>
	static HashSet<string> SharedWith(TagFormat container, string? fieldId, TagSet tags)
	{
		HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
		if (fieldId == null || TagFieldCatalog.Find(fieldId) is not { } companion)
		{
			return names;
		}

		foreach (TagStorageSlot slot in Targets(container, companion, tags, create: true))
		{
			names.Add(slot.Name);
		}

		return names;
	}

	/// <summary>Puts a field's value and its companion's value into one slot, each where that slot's rule puts it.</summary>
	static void Set(Tag tag, TagStorageSlot slot, string value, IReadOnlyList<string> values, string companion, int id3Version)
	{
		(string number, string total) = slot.Rule switch
		{
			TagSlotRule.NumberBeforeSlash or TagSlotRule.FirstValue => (value, companion),
			TagSlotRule.NumberAfterSlash or TagSlotRule.SecondValue => (companion, value),
			_ => (value, ""),
		};

		string toWrite = slot.Rule switch
		{
			TagSlotRule.NumberBeforeSlash or TagSlotRule.NumberAfterSlash => Pair(number, total),
			TagSlotRule.FirstValue => number,
			TagSlotRule.SecondValue => total,
			TagSlotRule.LeadingYear => TagSet.LeadingYear(value),
			_ => value,
		};

		// Slots that keep the field's own values get the whole list; the others get
		// the one value derived for them.
		IReadOnlyList<string> list = slot.Rule is TagSlotRule.Primary or TagSlotRule.NumberedGenre
			? values
			: string.IsNullOrEmpty(toWrite) ? Array.Empty<string>() : new[] { toWrite };

		switch (slot.Format)
		{
			case TagFormat.Xiph: SetXiph((TagLib.Ogg.XiphComment)tag, slot.Name, list); break;
			case TagFormat.Id3v2: SetId3v2((Id3v2Tag)tag, slot.Name, list, id3Version); break;
			case TagFormat.Mp4: SetMp4((TagLib.Mpeg4.AppleTag)tag, slot.Name, list, number, total); break;
			// ID3v1 fields hold a single value, so only the first one is written.
			case TagFormat.Id3v1: SetId3v1((TagLib.Id3v1.Tag)tag, slot.Name, list.Count > 0 ? list[0] : ""); break;
			case TagFormat.Ape: SetApe((TagLib.Ape.Tag)tag, slot.Name, list); break;
			default: throw new NotSupportedException($"Nothing here writes to {slot.Format}.");
		}
	}

	/// <summary>Whether the field has a companion and any of its slots keeps the number half of a <c>N/total</c> pair.</summary>
	static bool IsNumberHalf(TagFieldDefinition definition)
	{
		if (definition.Companion == null)
		{
			return false;
		}

		bool NumberHalf(TagStorageSlot slot)
		{
			return slot.Rule is TagSlotRule.NumberBeforeSlash or TagSlotRule.FirstValue;
		}

		return definition.Slots.Any(NumberHalf);
	}

	/// <summary>Splits a joined <c>1/12</c> pair, keeping a lone total where the total field holds one of its own.</summary>
	static (string Number, string Total) Split(string number, string total)
	{
		// With no slash, both inputs pass through unchanged. "3/" gives ("3", "") when no total is
		// given.
		int slash = number.IndexOf('/');
		return slash < 0
			? (number, total)
			: (number[..slash], string.IsNullOrEmpty(total) ? number[(slash + 1)..] : total);
	}

	static string Pair(string number, string total)
	{
		// A total without a number is dropped: ("", "12") gives "". ("3", "") gives "3", and ("3",
		// "12") gives "3/12".
		if (string.IsNullOrEmpty(number))
		{
			return "";
		}

		return string.IsNullOrEmpty(total) ? number : $"{number}/{total}";
	}

	static void SetApe(TagLib.Ape.Tag ape, string key, IReadOnlyList<string> values)
	{
		if (values.Count == 0)
		{
			ape.RemoveItem(key);
		}
		else
		{
			ape.SetValue(key, values.ToArray());
		}
	}

	static void SetXiph(TagLib.Ogg.XiphComment xiph, string name, IReadOnlyList<string> values)
	{
		if (values.Count == 0)
		{
			xiph.RemoveField(name);
		}
		else
		{
			xiph.SetField(name, values.ToArray());
		}
	}

	static void SetId3v2(Id3v2Tag id3, string name, IReadOnlyList<string> values, int version)
	{
		string joined = TagValueList.Join(values);
		if (name == "COMM")
		{
			// The comment is written as one joined value.
			id3.Comment = string.IsNullOrEmpty(joined) ? null : joined;
			return;
		}

		if (name == "USLT")
		{
			// The lyrics are written as one joined value.
			id3.Lyrics = string.IsNullOrEmpty(joined) ? null : joined;
			return;
		}

		// User text frames are found by their description, not by a frame ID.
		if (TagSlotNames.Id3UserTextDescription(name) is { } description)
		{
			// The frame is looked up without creating it, so clearing a value never adds an empty
			// frame.
			TagLib.Id3v2.UserTextInformationFrame? frame = TagLib.Id3v2.UserTextInformationFrame.Get(id3, description, false);
			if (string.IsNullOrEmpty(joined))
			{
				if (frame != null)
				{
					id3.RemoveFrame(frame);
				}

				return;
			}

			// The frame is created only when there is something to write.
			TagLib.Id3v2.UserTextInformationFrame attached = frame ?? TagLib.Id3v2.UserTextInformationFrame.Get(id3, description, true);
			attached.Text = values.ToArray();
			attached.TextEncoding = StringType.UTF8;
			return;
		}

		ByteVector frameID = new(name);
		if (string.IsNullOrEmpty(joined))
		{
			TagLib.Id3v2.TextInformationFrame? textFrame = TagLib.Id3v2.TextInformationFrame.Get(id3, frameID, false);
			if (textFrame != null)
			{
				id3.RemoveFrame(textFrame);
			}

			return;
		}

		TagLib.Id3v2.TextInformationFrame text = TagLib.Id3v2.TextInformationFrame.Get(id3, frameID, true);
		// Whether values stay separate depends on both the frame and the tag's version.
		text.Text = Id3Strings(name, values, version);
		text.TextEncoding = StringType.UTF8;
	}

	/// <summary>
	/// The strings to put in a text frame: one item per value where the frame keeps
	/// values apart in this ID3v2 version, else all values joined into one.
	/// </summary>
	internal static string[] Id3Strings(string frameId, IReadOnlyList<string> values, int version)
	{
		return !TagNames.Id3.KeepsValuesApart(frameId, version)
			? new[] { TagValueList.Join(values) }
			: values.ToArray();
	}

	/// <summary>
	/// Writes one MP4 atom: the compilation flag, track and disc pairs, a freeform
	/// atom with one data box per value, or a plain four-character atom.
	/// </summary>
	static void SetMp4(TagLib.Mpeg4.AppleTag apple, string name, IReadOnlyList<string> values, string number, string total)
	{
		ByteVector atom = TagSlotNames.ToMp4AtomType(name);
		string joined = TagValueList.Join(values);

		if (name == "cpil")
		{
			apple.IsCompilation = TagSet.IsFlagSet(joined);
			return;
		}

		// The count sits beside the number, so clearing the number clears both.
		if (name == "trkn")
		{
			// Number turns anything that is not a positive whole number into 0. So a blank or
			// unparsable track number clears the atom, count included.
			if (Number(number) == 0)
			{
				apple.ClearData(atom);
			}
			else
			{
				apple.Track = Number(number);
				apple.TrackCount = Number(total);
			}

			return;
		}

		if (name == "disk")
		{
			if (Number(number) == 0)
			{
				apple.ClearData(atom);
			}
			else
			{
				apple.Disc = Number(number);
				apple.DiscCount = Number(total);
			}

			return;
		}

		if (TagSlotNames.Mp4FreeformParts(name) is { } parts)
		{
			// `SetDashBox` takes one value; the others are added to its atom after.
			apple.SetDashBox(parts.Mean, parts.Name, values.Count > 0 ? values[0] : "");
			if (values.Count > 0)
			{
				SetFreeformRest(apple, parts.Mean, parts.Name, values);
			}

			return;
		}

		// Plain atom types are four bytes. A name of any other length has no atom to write, so it
		// is skipped.
		if (name.Length != Mp4AtomTypeLength)
		{
			return;
		}

		if (values.Count == 0)
		{
			apple.ClearData(atom);
		}
		else
		{
			// Each value becomes its own data box rather than one joined string.
			apple.SetData(atom, values.Select(TextBox).ToArray());
		}
	}

	/// <summary>
	/// Puts a freeform tag's values after its first into its existing atom, as one
	/// data box each.
	/// </summary>
	static void SetFreeformRest(TagLib.Mpeg4.AppleTag apple, string mean, string name, IReadOnlyList<string> values)
	{
		TagLib.Mpeg4.Box? box = FreeformBox(apple, mean, name);
		if (box == null)
		{
			return;
		}

		List<TagLib.Mpeg4.AppleDataBox> boxes = new();
		foreach (TagLib.Mpeg4.Box child in box.Children)
		{
			if (child is TagLib.Mpeg4.AppleDataBox value)
			{
				boxes.Add(value);
			}
		}

		// Every data box but the first goes.
		foreach (TagLib.Mpeg4.AppleDataBox stale in boxes.Skip(1))
		{
			box.RemoveChild(stale);
		}

		foreach (string value in values.Skip(1))
		{
			box.AddChild(TextBox(value));
		}
	}

	static TagLib.Mpeg4.Box? FreeformBox(TagLib.Mpeg4.AppleTag apple, string mean, string name)
	{
		foreach (TagLib.Mpeg4.Box box in apple)
		{
			// Freeform atoms share the type "----" and are told apart only by their mean and name
			// children.
			if (TagSlotNames.FromMp4AtomType(box.BoxType) != "----")
			{
				continue;
			}

			if (TagReader.FreeformChild(box, "mean") == mean && TagReader.FreeformChild(box, "name") == name)
			{
				return box;
			}
		}

		return null;
	}

	static TagLib.Mpeg4.AppleDataBox TextBox(string value) =>
		new(ByteVector.FromString(value, StringType.UTF8), 1);

	/// <summary>
	/// Text that is empty, negative, non-numeric or past uint's range all become 0.
	/// </summary>
	static uint Number(string value) => uint.TryParse(value, out uint number) ? number : 0;

	static void SetId3v1(TagLib.Id3v1.Tag id3v1, string name, string value)
	{
		bool empty = string.IsNullOrEmpty(value);
		switch (name)
		{
			case "TITLE": id3v1.Title = empty ? null : value; break;
			case "ARTIST": id3v1.Performers = empty ? Array.Empty<string>() : new[] { value }; break;
			case "ALBUM": id3v1.Album = empty ? null : value; break;
			case "COMMENT": id3v1.Comment = empty ? null : value; break;
			case "GENRE": id3v1.Genres = empty ? Array.Empty<string>() : new[] { value }; break;
			case "TRACK": id3v1.Track = Number(value); break;
			// A year or track that does not parse becomes 0.
			case "YEAR": id3v1.Year = Number(value); break;
		}
	}

}
