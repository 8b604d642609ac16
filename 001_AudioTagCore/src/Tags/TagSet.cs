using System;
using System.Collections.Generic;
using System.Linq;
using TagLib;

namespace AudioTagCore.Tags;

/// <summary>A field as one container holds it: the name it is spelled under, and its values.</summary>
public sealed record TagFieldValue(TagFormat Format, string Name, IReadOnlyList<string> Values);

/// <summary>
/// What one read of a file holds: every field of every container, found by slot.
/// The read side of <see cref="TagWriter"/>.
/// </summary>
public sealed class TagSet
{
	readonly Dictionary<string, TagFieldValue> _fields = new(StringComparer.OrdinalIgnoreCase);

	public static TagSet Empty { get; } = new([], []);

	public TagSet(IReadOnlyList<TagFormat> containers, IEnumerable<TagFieldValue> fields)
	{
		Containers = containers;
		foreach (TagFieldValue field in fields)
		{
			// Where a name is held twice, as with comments in several languages, the first one counts.
			_fields.TryAdd(Key(field.Format, field.Name), field);
		}

		UncataloguedFields = _fields.Values.Where(field => !TagFieldCatalog.IsKnownSlot(field.Format, field.Name)).ToList();
	}

	/// <summary>The containers of the file's format, native first, whether the file holds them or not.</summary>
	public IReadOnlyList<TagFormat> Containers { get; }

	/// <summary>The fields the file holds under a name that no slot has.</summary>
	public IReadOnlyList<TagFieldValue> UncataloguedFields { get; }

	/// <summary>The field's values from the first slot that yields any, containers in order; null where none does.</summary>
	public TagFieldValue? Value(string fieldId)
	{
		foreach (TagFormat container in Containers)
		{
			foreach (TagStorageSlot slot in TagFieldCatalog.SlotsFor(fieldId, container))
			{
				IReadOnlyList<string> values = Derive(slot);
				if (values.Count > 0)
				{
					return new TagFieldValue(slot.Format, AsSpelled(slot).Name, values);
				}
			}
		}

		return null;
	}

	public bool Flag(string fieldId) => Value(fieldId)?.Values is [var first, ..] && IsFlagSet(first);

	/// <summary>Whether the file holds a value at the slot, once the slot's rule is applied.</summary>
	public bool Yields(TagStorageSlot slot) => Derive(slot).Count > 0;

	/// <summary>The slot under the file's own spelling of its name; the catalogue's where the file lacks it.</summary>
	public TagStorageSlot AsSpelled(TagStorageSlot slot) =>
		_fields.TryGetValue(Key(slot.Format, slot.Name), out TagFieldValue? field) ? slot with { Name = field.Name } : slot;

	public static bool IsFlagSet(string? text)
	{
		string trimmed = text?.Trim() ?? "";
		return int.TryParse(trimmed, out int number) ? number != 0 : bool.TryParse(trimmed, out bool flag) && flag;
	}

	/// <summary>The four-digit year a date starts with, or "" where it starts with none.</summary>
	public static string LeadingYear(string date)
	{
		string trimmed = date.Trim();
		return trimmed.Length >= 4 && trimmed[..4].All(char.IsAsciiDigit) ? trimmed[..4] : "";
	}

	/// <summary>Takes the field's value back out of the slot, the reverse of the rule TagWriter.Set applies.</summary>
	IReadOnlyList<string> Derive(TagStorageSlot slot)
	{
		if (!_fields.TryGetValue(Key(slot.Format, slot.Name), out TagFieldValue? field))
		{
			return [];
		}

		IReadOnlyList<string> values = field.Values;
		string first = values.Count > 0 ? values[0].Trim() : "";
		int slash = first.IndexOf('/');
		IEnumerable<string> derived = slot.Rule switch
		{
			TagSlotRule.Primary => values,
			TagSlotRule.NumberedGenre => values.Select(GenreName),
			TagSlotRule.NumberBeforeSlash => [slash < 0 ? first : first[..slash]],
			TagSlotRule.NumberAfterSlash => [slash < 0 ? "" : first[(slash + 1)..]],
			TagSlotRule.FirstValue => [first],
			TagSlotRule.SecondValue => [values.Count > 1 ? values[1] : ""],
			TagSlotRule.LeadingYear => [LeadingYear(first)],
			_ => [],
		};
		return derived.Select(value => value.Trim()).Where(value => value.Length > 0).ToList();
	}

	/// <summary>"17" and "(17)" are ID3v1 genre numbers; any other text is a name already.</summary>
	static string GenreName(string value)
	{
		string number = value.StartsWith('(') && value.EndsWith(')') ? value[1..^1] : value;
		return byte.TryParse(number, out byte index) && Genres.IndexToAudio(index) is { } name ? name : value;
	}

	static string Key(TagFormat format, string name) => $"{format}:{name}";
}
