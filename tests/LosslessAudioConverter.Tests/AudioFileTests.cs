/*
 * Drives AudioTagCore's AudioFile against real files that TestAudio builds with ffmpeg in a fresh
 * temp folder, then checks what reached disk both through a new AudioFile and through TagLib
 * directly. A value that only round-trips in memory therefore fails. Each test makes its input,
 * reads or edits it through AudioFile, saves, and reopens the path. Two helpers work on raw bytes.
 * One finds frame ids that TagLib would rename. The other splices a box into an MP4's moov/udta
 * and patches the two enclosing size fields. xUnit creates a new instance for every test, so each
 * test gets its own folder, which is deleted in Dispose.
 */
using AudioTagCore.Models;
using TagLib;

namespace LosslessAudioConverter.Tests;

/// <summary>Reading and saving tags through AudioTagCore's AudioFile, on files ffmpeg makes.</summary>
public sealed class AudioFileTests : IDisposable
{
    /// <summary>
    /// Built per class instance, and xUnit makes one instance per test, so no file is shared
    /// between tests.
    /// </summary>
    private readonly TestAudio _audio = new();

    /// <summary>
    /// Called by xUnit after each test; removes the folder and everything written into it.
    /// </summary>
    public void Dispose() => _audio.Dispose();

    /// <summary>
    /// Flattens the nine tag properties into a fixed order so that a whole expected row compares in
    /// one Assert.Equal; IsCompilation is boxed alongside the strings.
    /// </summary>
    private static object[] Read(AudioFile file) =>
    [
        file.Title, file.Artist, file.TrackNumber, file.TrackTotal, file.DiscNumber, file.DiscTotal,
        file.ReleaseDate, file.Genre, file.IsCompilation,
    ];

    [Theory]
    [InlineData("a.flac", "flac", true)]
    // ffmpeg keeps an MP3's compilation flag in a user text frame, not in TCMP.
    [InlineData("a.mp3", "libmp3lame", false)]
    [InlineData("a.m4a", "alac", true)]
    public void Reads_the_tags_a_file_holds(string name, string codec, bool compilation)
    {
        // Tags carries track=3/12 and disc=1/2, which AudioFile must report as separate number and
        // total strings.
        var path = _audio.Make(name, TestAudio.Tone, ["-c:a", codec, .. TestAudio.Tags]);

        // The row traces the input: 3/12 becomes "3" and "12", and 1/2 becomes "1" and "2"; only
        // the last element varies by container.
        Assert.Equal(["Song", "Singer", "3", "12", "1", "2", "2020-03-07", "Rock", compilation], Read(new AudioFile(path)));
    }

    [Fact]
    public void Reads_the_riff_info_of_a_wav()
    {
        // Only title, artist, track number, date and genre are compared for a WAV; totals, disc
        // and the compilation flag are outside this check.
        var file = new AudioFile(_audio.Make("a.wav", TestAudio.Tone, TestAudio.Tags));

        Assert.Equal(("Song", "Singer", "3", "2020-03-07", "Rock"), (file.Title, file.Artist, file.TrackNumber, file.ReleaseDate, file.Genre));
    }

    [Theory]
    [InlineData("a.flac", TagTypes.Xiph)]
    [InlineData("a.mp3", TagTypes.Id3v2)]
    [InlineData("a.m4a", TagTypes.Apple)]
    [InlineData("a.wav", TagTypes.Id3v2)]
    [InlineData("a.dsf", TagTypes.Id3v2)]
    public void Saved_values_read_back_from_the_files_own_container(string name, TagTypes container)
    {
        // DSF has no ffmpeg writer, so it comes from MakeDsf. M4A is forced to ALAC, and the other
        // names use ffmpeg's default encoder for their extension. None of these inputs carries
        // Tags.
        var path = name == "a.dsf"
            ? _audio.MakeDsf(name)
            : _audio.Make(name, TestAudio.Tone, name == "a.m4a" ? ["-c:a", "alac"] : []);
        // Every property is set on a freshly opened, untagged file, so the save must create each
        // field rather than overwrite one that ffmpeg wrote.
        var file = new AudioFile(path)
        {
            Title = "New", Artist = "Band", TrackNumber = "5", TrackTotal = "9", DiscNumber = "2", DiscTotal = "3",
            ReleaseDate = "2021-04-05", Genre = "Jazz", IsCompilation = true,
        };
        file.Save();
        file.Dispose();

        Assert.Equal(["New", "Band", "5", "9", "2", "3", "2021-04-05", "Jazz", true], Read(new AudioFile(path)));
        // With create false, GetTag returns null when that tag type is absent, so the ?. turns a
        // value saved into another tag type into a null Title. WAV and DSF are expected to hold
        // ID3v2.
        using var saved = TagLib.File.Create(path);
        Assert.Equal("New", saved.GetTag(container, false)?.Title);
    }

    [Fact]
    public void The_release_date_goes_to_tdrl_at_id3v24_and_to_user_text_and_tyer_at_id3v23()
    {
        var path = _audio.Make("a.mp3", TestAudio.Tone, TestAudio.Tags);
        var file = new AudioFile(path) { ReleaseDate = "2021-04-05" };

        // The same AudioFile is saved twice to one path; the second assert also requires the v2.4
        // TDRL frame to be gone after the v2.3 save.
        file.Save(AudioFile.Id3Version.V24);
        Assert.Equal(["TDRL"], DateFrames(path));
        file.Save(AudioFile.Id3Version.V23);
        Assert.Equal(["TXXX:RELEASEDATE", "TYER"], DateFrames(path));
        // ID3v2.3's TYER holds only a year, so the full 2021-04-05 can only come back from the
        // user text frame.
        Assert.Equal("2021-04-05", new AudioFile(path).ReleaseDate);
    }

    /// <summary>
    /// The date frames on disk: ids from the bytes, as TagLib reads TYER as TDRC, and the user
    /// text frame through TagLib, as ID3v2.3 keeps its description in UTF-16.
    /// </summary>
    private static string[] DateFrames(string path)
    {
        // Latin1 maps every byte to one char, so an ASCII frame id appears in the string wherever
        // its four bytes sit in the file.
        var text = System.Text.Encoding.Latin1.GetString(System.IO.File.ReadAllBytes(path));
        using var file = TagLib.File.Create(path);
        // Looked up by description with create false, so null means the frame is absent.
        var userText = TagLib.Id3v2.UserTextInformationFrame.Get((TagLib.Id3v2.Tag)file.GetTag(TagTypes.Id3v2), "RELEASEDATE", false);
        // The order is fixed: the user text entry first, then ids in the listed order. The
        // expected arrays in the test above depend on that order.
        return (userText == null ? [] : new[] { "TXXX:RELEASEDATE" })
            .Concat(new[] { "TDRL", "TDRC", "TYER", "TDAT" }.Where(text.Contains))
            .ToArray();
    }

    [Fact]
    public void A_wav_save_writes_list_info_and_keeps_an_uncatalogued_field()
    {
        // Without -bitexact ffmpeg names itself in ISFT, which no field has.
        var path = _audio.Make("a.wav", TestAudio.Tone, TestAudio.Tags);
        // Only Title is assigned; the other INFO values are whatever ffmpeg wrote from Tags.
        new AudioFile(path) { Title = "New" }.Save();

        using var saved = TagLib.File.Create(path);
        var info = (TagLib.Riff.InfoTag)saved.GetTag(TagTypes.RiffInfo, false);
        // INAM, IART and ITRK are the RIFF INFO ids for title, artist and track. ISFT has no
        // AudioFile property, so its value survives only if the save keeps INFO entries it does
        // not model.
        Assert.Equal(["New"], info.GetValuesAsStrings("INAM"));
        Assert.Equal(["Singer"], info.GetValuesAsStrings("IART"));
        Assert.Equal(["3"], info.GetValuesAsStrings("ITRK"));
        Assert.StartsWith("Lavf", info.GetValuesAsStrings("ISFT").Single());
    }

    [Fact]
    public void Clearing_a_value_removes_it_and_a_cleared_total_leaves_the_number()
    {
        var path = _audio.Make("a.flac", TestAudio.Tone, TestAudio.Tags);
        // An empty string clears a value. ARTIST goes entirely, while clearing the total of 3/12
        // must leave TRACKNUMBER as 3.
        new AudioFile(path) { Artist = "", TrackTotal = "" }.Save();

        using var saved = TagLib.File.Create(path);
        var xiph = (TagLib.Ogg.XiphComment)saved.GetTag(TagTypes.Xiph, false);
        Assert.Empty(xiph.GetField("ARTIST"));
        Assert.Equal(["3"], xiph.GetField("TRACKNUMBER"));
        var reread = new AudioFile(path);
        // Cleared values read back as empty strings, not null.
        Assert.Equal(("", "3", ""), (reread.Artist, reread.TrackNumber, reread.TrackTotal));
    }

    [Theory]
    [InlineData("a.mp3", "libmp3lame", false, "10")]
    // A total the file already holds is kept, and the number's shared trkn atom too.
    [InlineData("a.m4a", "alac", true, "12")]
    public void A_number_typed_with_its_total_splits_into_both(string name, string codec, bool tagged, string total)
    {
        // tagged chooses, through the spread, between the Tags options and none.
        var path = _audio.Make(name, TestAudio.Tone, ["-c:a", codec, .. tagged ? TestAudio.Tags : []]);
        // 4/10 splits at the slash into number 4 and total 10; for the tagged M4A the expected
        // total stays 12.
        new AudioFile(path) { TrackNumber = "4/10" }.Save();

        var file = new AudioFile(path);
        Assert.Equal(("4", total), (file.TrackNumber, file.TrackTotal));
    }

    [Fact]
    public void An_edited_list_splits_into_values_and_an_unedited_one_keeps_its_form()
    {
        // ffmpeg stores artist X; Y as a single value containing the semicolon.
        var path = _audio.Make("a.flac", TestAudio.Tone, "-metadata", "artist=X; Y", "-metadata", "genre=Rock");
        // Genre is edited to "Pop; Jazz" and is expected back as two GENRE fields, while the
        // unassigned artist keeps X; Y as one field.
        new AudioFile(path) { Title = "New", Genre = "Pop; Jazz" }.Save();

        using var saved = TagLib.File.Create(path);
        var xiph = (TagLib.Ogg.XiphComment)saved.GetTag(TagTypes.Xiph, false);
        Assert.Equal(["X; Y"], xiph.GetField("ARTIST"));
        Assert.Equal(["Pop", "Jazz"], xiph.GetField("GENRE"));
    }

    [Theory]
    [InlineData("big.wav", "pcm_s16le", "16 bit", "PCM")]
    [InlineData("big.flac", "flac", "16 bit", "FLAC")]
    [InlineData("big.m4a", "alac", "16 bit", "ALAC")]
    [InlineData("big.mp3", "libmp3lame", "N/A", "MP3 320kbps")]
    public void A_file_over_4mb_read_only_gives_the_tags_of_a_full_load_and_then_its_properties(string name, string codec, string bitDepth, string codecName)
    {
        // Noise does not compress, so a minute of it is over 4 MB; MP3 takes two at 320 kbps.
        var seconds = name == "big.mp3" ? 120 : 60;
        // A 16-bit sample format makes the expected bit depth 16 bit for the three lossless
        // codecs; libmp3lame is given the planar s16p.
        var path = _audio.Make(name, $"anoisesrc=r=44100:d={seconds}", ["-c:a", codec, "-b:a", "320k", "-sample_fmt", codec == "libmp3lame" ? "s16p" : "s16", .. TestAudio.Tags]);
        // 4 * 1024 * 1024 is 4,194,304 bytes; a smaller file would not reach the over-4 MB
        // read-only case the test is about.
        Assert.True(new FileInfo(path).Length > 4 * 1024 * 1024);

        var file = new AudioFile(path);
        // The writable open serves as the full load; its captured values must equal those of the
        // default read-only open.
        Assert.Equal(new AudioFile(path, readOnly: false).CaptureState().Values, file.CaptureState().Values);
        Assert.Equal("Song", file.Title);

        // Properties load only after this call. Duration traces as 60 / 60 = 1 giving 1:00, or 120
        // / 60 = 2 giving 2:00.
        file.EnsurePropertiesLoaded();
        Assert.Equal(("44100 Hz", bitDepth, codecName, $"{seconds / 60}:00"), (file.SampleRate, file.BitDepth, file.Codec, file.Duration));
    }

    [Fact]
    public void The_sample_rate_of_a_96khz_alac_comes_from_its_atoms()
    {
        var path = _audio.Make("hi.m4a", "sine=sample_rate=96000:duration=1", "-c:a", "alac");

        // The expected text is the exact 96000 Hz rate that the lavfi source was given.
        Assert.Equal("96000 Hz", new AudioFile(path, readOnly: false).SampleRate);
    }

    [Fact]
    public void Cover_art_from_a_png_saves_and_removes()
    {
        // One frame of an 8x8 red lavfi color source, written as PNG because of the .png name.
        var png = _audio.Make("cover.png", "color=c=red:s=8x8", "-frames:v", "1");
        var path = _audio.Make("a.m4a", TestAudio.Tone, "-c:a", "alac");
        var file = new AudioFile(path);
        // AddCoverArt reports success as true. After the save, the exact PNG bytes must come back,
        // with image/png as the MIME type.
        Assert.True(file.AddCoverArt(png));
        file.Save();

        var saved = new AudioFile(path);
        Assert.Equal(System.IO.File.ReadAllBytes(png), saved.GetCoverArtData());
        Assert.Equal("image/png", saved.GetPictures().Single().MimeType);
        saved.RemoveCoverArt();
        saved.Save();
        // After removal and a save, GetCoverArtData gives null rather than an empty array.
        Assert.Null(new AudioFile(path).GetCoverArtData());
    }

    [Fact]
    public void Restore_state_gives_back_the_captured_values_and_pictures()
    {
        var png = _audio.Make("cover.png", "color=c=red:s=8x8", "-frames:v", "1");
        var file = new AudioFile(_audio.Make("a.flac", TestAudio.Tone, TestAudio.Tags));
        file.AddCoverArt(png);
        // Captured after the picture is added, so the restore has to bring back the picture as
        // well as Title.
        var state = file.CaptureState();

        file.Title = "Other";
        file.RemoveCoverArt();
        // Restores in memory only; nothing is saved before the asserts.
        file.RestoreState(state);

        Assert.Equal("Song", file.Title);
        Assert.Equal(System.IO.File.ReadAllBytes(png), file.GetCoverArtData());
    }

    [Theory]
    [InlineData(false, "free")]
    [InlineData(true, "Xtra")]
    public void A_save_frees_an_xtra_atom_whose_entry_chain_is_broken(bool intact, string typeAfterSave)
    {
        var path = _audio.Make("a.m4a", TestAudio.Tone, "-c:a", "alac");
        // TagLib# 2.3.0 writes an Xtra body back from 24 bytes further on, so the entry chain
        // after a save starts at byte 24: one entry of all 40 bytes (its declared length 0), or, when broken, the
        // zeros and the meta header that follow.
        var body = new byte[40];
        if (intact) BigEndian(body.Length).CopyTo(body, 24);
        // The box is 8 header bytes plus the 40-byte body, 48 bytes in all, with type Xtra.
        AddToUdta(path, [.. BigEndian(8 + body.Length), .. "Xtra"u8, .. body]);

        new AudioFile(path) { Title = "New" }.Save();

        using var fs = System.IO.File.OpenRead(path);
        var moov = Mp4Boxes.Find(fs, "moov", 0, fs.Length)!.Value;
        var udta = Mp4Boxes.Find(fs, "udta", moov.ContentStart, moov.ContentEnd)!.Value;
        // A broken chain is expected to turn the box into a free box, while an intact one keeps
        // the Xtra type.
        var xtra = Mp4Boxes.Find(fs, typeAfterSave, udta.ContentStart, udta.ContentEnd);
        // The content is 40 bytes in both cases, so the box keeps its size.
        Assert.Equal(body.Length, xtra!.Value.ContentEnd - xtra.Value.ContentStart);
    }

    /// <summary>Puts a box first in moov/udta; moov follows the audio, so no offset moves.</summary>
    private static void AddToUdta(string path, byte[] box)
    {
        var bytes = System.IO.File.ReadAllBytes(path).ToList();
        // Find works on a stream, so a copy of the bytes is searched. Its positions stay valid for
        // the list because the insert at udta's content start comes after both size fields.
        using (var fs = new MemoryStream(bytes.ToArray()))
        {
            var moov = Mp4Boxes.Find(fs, "moov", 0, fs.Length)!.Value;
            var udta = Mp4Boxes.Find(fs, "udta", moov.ContentStart, moov.ContentEnd)!.Value;
            bytes.InsertRange((int)udta.ContentStart, box);
            // TypePosition - 4 is the 32-bit size field in front of each box's type; moov and udta
            // both grow by box.Length.
            foreach (var sizeAt in new[] { moov.TypePosition - 4, udta.TypePosition - 4 })
            {
                // For example, a 100-byte udta becomes 148 bytes with the 48-byte box. The old
                // field is removed and the new one is inserted at the same place.
                var size = Mp4Boxes.ReadUInt32(bytes.GetRange((int)sizeAt, 4).ToArray()) + box.Length;
                bytes.RemoveRange((int)sizeAt, 4);
                bytes.InsertRange((int)sizeAt, BigEndian((int)size));
            }
        }

        System.IO.File.WriteAllBytes(path, bytes.ToArray());
    }

    /// <summary>
    /// Most significant byte first; each cast keeps the low 8 bits of its shift, so 48 gives 00 00
    /// 00 30.
    /// </summary>
    private static byte[] BigEndian(int value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
}
