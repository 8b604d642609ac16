using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using AudioTagCore.Tags;
using TagLib;
using TagLib.Id3v2;
using MediaBitmapImage = System.Windows.Media.Imaging.BitmapImage;

namespace AudioTagCore.Models
{
    public class AudioFile : INotifyPropertyChanged
    {
        private static readonly object SaveLock = new();

        public static class Id3Version
        {
            public const int V23 = 3;
            public const int V24 = 4;
        }

        private string _filePath;
        private string _fileName;
        private string _extension;
        private TagLib.File _tagFile;
        private StreamFileAbstraction _streamAbstraction;
        private bool _isReadOnly;
        private bool _isChecked;
        private double _durationSeconds;
        private int? _mp4SampleRate;

        public const string UnknownValue = "N/A";
        public const string BitDepthSuffix = " bit";
        private const int FourCcLength = 4;
        private const int XtraNumberLength = 4;
        private const int XtraEntryHeaderLength = 12;
        private const int MaxXtraBodyLength = 65536;
        private const int ReadBufferSize = 65536;
        public const string PictureDescription = "Front Cover";

        public AudioFile(string filePath, bool readOnly = true)
        {
            _filePath = filePath;
            _fileName = Path.GetFileName(filePath);
            _extension = Path.GetExtension(filePath).ToLowerInvariant();
            Load(readOnly);
        }

        public string FilePath
        {
            get => _filePath;
            set
            {
                _filePath = value;
                // The cached duration and MP4 sample rate belong to the old path, so they are
                // cleared. Tags are not reloaded here.
                _durationSeconds = 0;
                _mp4SampleRate = null;
                OnPropertyChanged(nameof(FilePath));
                OnPropertyChanged(nameof(FileName));
            }
        }
        public string FileName { get => _fileName; set { _fileName = value; OnPropertyChanged(nameof(FileName)); } }
        public string Extension => _extension;

        // The tags read from the file at the last load or save.
        private TagSet _tags = TagSet.Empty;
        public TagSet Tags => _tags;

        /// <summary>
        /// The native tag container of this file's format, derived from the extension.
        /// </summary>
        private TagFormat? TagContainer => TagFormats.Native(_extension);

        public bool IsChecked { get => _isChecked; set { _isChecked = value; OnPropertyChanged(nameof(IsChecked)); } }

        // All tag data lives in this field-id-keyed bag; the typed properties below are thin
        // accessors over it.
        private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

        public string Value(string fieldId) => _values.TryGetValue(fieldId, out var v) ? v : "";

        public void SetValue(string fieldId, string value)
        {
            _values[fieldId] = value ?? "";
            // A null property name tells WPF that every property changed, because a field id may
            // back any of the typed properties.
            OnPropertyChanged(null!);
        }

        /// <summary>Stores a field value and raises the change for the calling property.</summary>
        private void SetProperty(string fieldId, string value, [CallerMemberName] string? propertyName = null)
        {
            _values[fieldId] = value ?? "";
            OnPropertyChanged(propertyName);
        }

        public string Title { get => Value("Title"); set => SetProperty("Title", value); }
        public string Artist { get => Value("Artist"); set => SetProperty("Artist", value); }
        public string AlbumArtist { get => Value("AlbumArtist"); set => SetProperty("AlbumArtist", value); }
        public string Album { get => Value("Album"); set => SetProperty("Album", value); }
        public string DiscNumber { get => Value("DiscNumber"); set => SetProperty("DiscNumber", value); }
        public string TrackNumber { get => Value("TrackNumber"); set => SetProperty("TrackNumber", value); }
        public string TrackTotal { get => Value("TrackTotal"); set => SetProperty("TrackTotal", value); }
        public string DiscTotal { get => Value("DiscTotal"); set => SetProperty("DiscTotal", value); }
        public string ReleaseDate { get => Value("ReleaseDate"); set => SetProperty("ReleaseDate", value); }

        /// <summary>
        /// Normalises <paramref name="input"/> to the shortest ISO-8601 form that carries the
        /// same information: <c>yyyy-MM-dd</c>, <c>yyyy-MM</c>, or a bare <c>yyyy</c>. Month/day
        /// are zero-padded. An empty input is accepted and normalises to an empty string.
        /// Returns <c>false</c> for anything that is not a real calendar date/year.
        /// </summary>
        public static bool TryParseReleaseDate(string? input, out string normalized)
        {
            normalized = "";
            if (string.IsNullOrWhiteSpace(input)) return true;

            // Slashes are accepted as separators: "2020/3/7" becomes "2020-03-07".
            string trimmed = input.Trim().Replace('/', '-');

            var inv = CultureInfo.InvariantCulture;

            string[] keepDayPatterns = { "yyyy-MM-dd", "yyyy-M-d", "yyyy-M-dd", "yyyy-MM-d" };
            DateTime dt;
            if (DateTime.TryParseExact(trimmed, keepDayPatterns, inv, DateTimeStyles.None, out dt))
            {
                normalized = dt.ToString("yyyy-MM-dd", inv);
                return true;
            }

            string[] keepMonthPatterns = { "yyyy-MM", "yyyy-M" };
            if (DateTime.TryParseExact(trimmed, keepMonthPatterns, inv, DateTimeStyles.None, out dt))
            {
                normalized = dt.ToString("yyyy-MM", inv);
                return true;
            }

            // A year is taken only as exactly four digits; "0000" is rejected, and "99" fails here
            // rather than becoming a year.
            if (trimmed.Length == 4 && int.TryParse(trimmed, out int y) && y >= 1 && y <= 9999)
            {
                normalized = y.ToString("D4");
                return true;
            }

            return false;
        }
        public string Genre { get => Value("Genre"); set => SetProperty("Genre", value); }
        public string Composer { get => Value("Composer"); set => SetProperty("Composer", value); }
        public string Comment { get => Value("Comment"); set => SetProperty("Comment", value); }
        public bool IsCompilation
        {
            // The flag is stored as "1" or the empty string; TagSet.IsFlagSet decides which stored
            // strings count as set.
            get => TagSet.IsFlagSet(Value("Compilation"));
            set => SetProperty("Compilation", value ? "1" : "");
        }

        public string FileType => _extension.TrimStart('.').ToUpperInvariant();

        /// <summary>
        /// The sample rate from the container's audio stream, in Hz. When TagLib# reports none for
        /// a fully loaded M4A, the rate is read from the file's own atoms and cached.
        /// </summary>
        public int SampleRateHz
        {
            get
            {
                int rate = _tagFile?.Properties?.AudioSampleRate ?? 0;
                if (rate > 0) return rate;

                // The atom fallback runs only after a full load of an M4A; a tag-only load keeps
                // no audio atoms to read. A result of 0 is cached too, so it is not read again.
                if (_isReadOnly || _extension != ".m4a") return 0;
                return _mp4SampleRate ??= Mp4SampleRate.Read(_filePath);
            }
        }

        /// <summary>
        /// The container's own record of the stream's sample width, in bits — 0 where the format
        /// does not say. Distinct from <see cref="BitDepth"/>, which renders unknown as text.
        /// </summary>
        public int BitsPerSample
        {
            get
            {
                // For MP4, TagLib# may report no bit depth; the ISO audio sample entry still
                // records the sample size.
                if (_tagFile?.Properties?.BitsPerSample is > 0)
                    return _tagFile.Properties.BitsPerSample;

                // For MP4 the sample size is taken from the audio sample entry.
                if (_tagFile?.Properties?.Codecs != null)
                {
                    foreach (var codec in _tagFile.Properties.Codecs)
                    {
                        if (codec is TagLib.Mpeg4.IsoAudioSampleEntry sample && sample.AudioSampleSize > 0)
                            return sample.AudioSampleSize;
                    }
                }

                return 0;
            }
        }
        public string SampleRate => SampleRateHz <= 0 ? UnknownValue : $"{SampleRateHz} Hz";
        /// <summary>
        /// Unknown renders as <see cref="UnknownValue"/> exactly like every other absent
        /// technical value.
        /// </summary>
        public string BitDepth => FormatBitDepth(BitsPerSample, UnknownValue);

        public static string FormatBitDepth(int bitsPerSample, string whenUnknown)
            => bitsPerSample <= 0 ? whenUnknown : bitsPerSample + BitDepthSuffix;

        public string Codec
        {
            get
            {
                if (_tagFile?.Properties == null) return UnknownValue;

                return _extension switch
                {
                    ".flac" => "FLAC",
                    ".wav" => "PCM",
                    ".mp3" => _tagFile.Properties.AudioBitrate > 0 ? $"MP3 {_tagFile.Properties.AudioBitrate}kbps" : "MP3",
                    ".m4a" => DetectM4aCodec(),
                    ".dsf" => _tagFile.Properties.AudioSampleRate > 0 ? $"DSD {_tagFile.Properties.AudioSampleRate / 1000}kHz" : "DSD",
                    _ => UnknownValue
                };
            }
        }

        public string Duration
        {
            get
            {
                var d = DurationSeconds;
                if (d > 0)
                {
                    var ts = TimeSpan.FromSeconds(d);
                    // Minutes are not wrapped at 60; 3725 seconds shows as "62:05".
                    return $"{(int)ts.TotalMinutes}:{ts.Seconds:D2}";
                }
                return UnknownValue;
            }
        }

        public double DurationSeconds
        {
            get
            {
                var d = _tagFile?.Properties?.Duration.TotalSeconds ?? 0;
                return d > 0 ? d : _durationSeconds;
            }
        }

        /// <summary>
        /// The tag-only load strips the audio, so the duration may be missing; this reads it from
        /// the full file when needed.
        /// </summary>
        public void EnsureDurationLoaded()
        {
            // A tag-only load with the audio stripped usually has no usable duration, so the full
            // file is opened once and the value kept in _durationSeconds. A failure leaves the
            // duration unknown.
            if (DurationSeconds > 0) return;
            try
            {
                using var tag = TagLib.File.Create(_filePath, ReadStyle.Average);
                var d = tag.Properties?.Duration.TotalSeconds ?? 0;
                if (d > 0) _durationSeconds = d;
            }
            catch { }
        }

        public string ModifiedDate
        {
            get
            {
                try
                {
                    var dt = System.IO.File.GetLastWriteTime(_filePath);
                    return dt.ToString("yyyy-MM-dd HH:mm:ss");
                }
                catch
                {
                    return UnknownValue;
                }
            }
        }

        // --- Read-only loads use a tag-only stream with the audio payload stripped ---
        public void Load(bool readOnly)
        {
            try
            {
                // The old tag file and stream are disposed first so that a reload does not hold
                // the file open twice.
                _tagFile?.Dispose();
                _streamAbstraction?.Dispose();
                _streamAbstraction = null;

                _isReadOnly = readOnly;
                _mp4SampleRate = null;

                if (readOnly)
                {
                    var stream = CreateTagOnlyStream(_filePath);
                    _streamAbstraction = new StreamFileAbstraction(_fileName, stream);
                    _tagFile = TagLib.File.Create(_streamAbstraction, ReadStyle.None);
                }
                else
                {
                    _tagFile = TagLib.File.Create(_filePath, ReadStyle.Average);
                }

                DiscardInventedTags();
                ReadTags();
            }
            catch (Exception ex)
            {
                // Every failure, the tag-only stream included, surfaces as one exception that
                // names the file.
                throw new Exception($"Failed to load {_fileName}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Returns a stream that holds the file's metadata with the bulk of the audio left out,
        /// read from disk without loading the whole file into RAM. Files up to 4 MB are read whole.
        /// </summary>
        private static MemoryStream CreateTagOnlyStream(string filePath)
        {
            var fi = new FileInfo(filePath);
            var length = fi.Length;

            // At or under 4 MB (4,194,304 bytes), reading the file whole costs little, so it is
            // not parsed.
            if (length <= 4 * 1024 * 1024)
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            if (ext == ".wav") return CreateTagOnlyStreamWav(filePath, length);
            if (ext == ".m4a") return CreateTagOnlyStreamM4a(filePath, length);
            if (ext == ".flac") return CreateTagOnlyStreamFlac(filePath, length);
            if (ext == ".mp3") return CreateTagOnlyStreamMp3(filePath, length);
            if (ext == ".dsf") return CreateTagOnlyStreamDsf(filePath, length);

            // Unknown extension — fall back to reading the whole file.
            return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
        }

        /// <summary>
        /// Returns the FLAC marker and all metadata blocks, up to and including the one flagged
        /// as last; the audio frames after them are left out.
        /// </summary>
        private static MemoryStream CreateTagOnlyStreamFlac(string filePath, long fileLength)
        {
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, ReadBufferSize);
                var marker = new byte[4];
                if (fs.Read(marker, 0, 4) < 4 || marker[0] != 'f' || marker[1] != 'L'
                    || marker[2] != 'a' || marker[3] != 'C')
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                var blockHeader = new byte[4];
                // Each block header holds a last-block bit and a 24-bit big-endian length. The
                // loop seeks past each body until the block marked last, so the stream ends where
                // the audio frames begin.
                while (fs.Position < fileLength)
                {
                    if (fs.Read(blockHeader, 0, 4) < 4) break;
                    bool isLast = (blockHeader[0] & 0x80) != 0;
                    int blockLength = blockHeader[1] << 16 | blockHeader[2] << 8 | blockHeader[3];
                    fs.Seek(blockLength, SeekOrigin.Current);
                    if (isLast) break;
                }

                // fs.Position sits just after the last metadata block, so this reads the marker
                // plus all blocks. If a length overran the file, fewer bytes are read and only
                // those bytes are kept.
                var buf = new byte[fs.Position];
                fs.Seek(0, SeekOrigin.Begin);
                int read = fs.Read(buf, 0, buf.Length);
                return new MemoryStream(buf, 0, read, writable: false);
            }
            catch
            {
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
            }
        }

        private static MemoryStream CreateTagOnlyStreamMp3(string filePath, long fileLength)
        {
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, ReadBufferSize);
                var header = new byte[10];
                if (fs.Read(header, 0, 10) < 10 || header[0] != 'I' || header[1] != 'D'
                    || header[2] != '3')
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                // ID3v2 tag size is a syncsafe integer (7 bits per byte).
                int tagSize = (header[6] & 0x7F) << 21 | (header[7] & 0x7F) << 14
                    | (header[8] & 0x7F) << 7 | header[9] & 0x7F;
                long metadataEnd = 10L + tagSize;
                // The tail window starts no earlier than the end of the tag, so head and tail
                // never overlap.
                long scanStart = Math.Max(metadataEnd, fileLength - 4096);

                // The head (ID3v2) plus the last 4,096 bytes (footer tags such as ID3v1/APE).
                long scanLen = fileLength - scanStart;
                // When head and tail would together cover the whole file, nothing is saved by
                // stitching them, so the file is read whole.
                if (metadataEnd + scanLen >= fileLength)
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                var buf = new byte[metadataEnd + scanLen];
                fs.Seek(0, SeekOrigin.Begin);
                // A single Read may return fewer bytes than asked; the MemoryStream is cut to what
                // was actually read.
                int headRead = fs.Read(buf, 0, (int)metadataEnd);

                fs.Seek(scanStart, SeekOrigin.Begin);
                int tailRead = fs.Read(buf, headRead, (int)scanLen);

                return new MemoryStream(buf, 0, headRead + tailRead, writable: false);
            }
            catch
            {
                // Fall back to reading the whole file if scanning fails (corrupt tag, permission, etc.)
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
            }
        }

        private static MemoryStream CreateTagOnlyStreamDsf(string filePath, long fileLength)
        {
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, ReadBufferSize);
                var dsdChunk = new byte[28];
                if (fs.Read(dsdChunk, 0, 28) < 28)
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
                if (dsdChunk[0] != 'D' || dsdChunk[1] != 'S' || dsdChunk[2] != 'D' || dsdChunk[3] != ' ')
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                // The DSD chunk keeps its little-endian 64-bit metadata offset at byte 20 and the
                // file size at byte 12; both are rewritten below for the rebuilt layout.
                long metadataPointer = BitConverter.ToInt64(dsdChunk, 20);

                // The fmt chunk must directly follow the DSD chunk.
                var fmtChunk = new byte[12];
                if (fs.Read(fmtChunk, 0, 12) < 12)
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
                if (fmtChunk[0] != 'f' || fmtChunk[1] != 'm' || fmtChunk[2] != 't' || fmtChunk[3] != ' ')
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
                // The fmt size includes the 12-byte header; the 1024 bound keeps a corrupt value
                // from forcing a large allocation.
                long fmtSize = BitConverter.ToInt64(fmtChunk, 4);
                if (fmtSize < 12 || fmtSize > 1024)
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
                var fmtBody = new byte[fmtSize - 12];
                if (fs.Read(fmtBody, 0, fmtBody.Length) < fmtBody.Length)
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                var dataChunk = new byte[12];
                if (fs.Read(dataChunk, 0, 12) < 12)
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
                if (dataChunk[0] != 'd' || dataChunk[1] != 'a' || dataChunk[2] != 't' || dataChunk[3] != 'a')
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                byte[] idTag = Array.Empty<byte>();
                if (metadataPointer > 0 && metadataPointer < fileLength)
                {
                    long pending = fileLength - metadataPointer;
                    // Only an ID3 tail under 16 MiB is copied; a larger one is dropped and the
                    // stream loses that tag rather than taking a full read.
                    if (pending > 0 && pending < 16_777_216) // sanity cap: 16 MiB
                    {
                        idTag = new byte[pending];
                        fs.Seek(metadataPointer, SeekOrigin.Begin);
                        int tagReadTotal = 0;
                        while (tagReadTotal < idTag.Length)
                        {
                            int tagRead = fs.Read(idTag, tagReadTotal, idTag.Length - tagReadTotal);
                            if (tagRead <= 0) break;
                            tagReadTotal += tagRead;
                        }
                        if (tagReadTotal != idTag.Length) Array.Resize(ref idTag, tagReadTotal);
                    }
                }

                // The rebuilt layout is DSD chunk, fmt chunk and a data header, then 4096 zero
                // bytes of sample data, then the ID3 tail. An example: with fmtSize 52 the header
                // is 92 bytes and the metadata goes at 4188.
                long headerStandardLength = 28 + fmtSize + 12;
                long newMetaOffset = idTag.Length > 0 ? headerStandardLength + 4096 : 0;

                // Mutate dsd header
                Array.Copy(BitConverter.GetBytes(newMetaOffset > 0 ? newMetaOffset + idTag.Length : headerStandardLength + 4096), 0, dsdChunk, 12, 8);
                Array.Copy(BitConverter.GetBytes(newMetaOffset), 0, dsdChunk, 20, 8);

                // Mutate data header to 4096 bytes
                Array.Copy(BitConverter.GetBytes((long)(12 + 4096)), 0, dataChunk, 4, 8);

                var result = new MemoryStream();
                result.Write(dsdChunk, 0, 28);
                result.Write(fmtChunk, 0, 12);
                result.Write(fmtBody, 0, fmtBody.Length);
                result.Write(dataChunk, 0, 12);
                result.Write(new byte[4096], 0, 4096);
                if (idTag.Length > 0)
                {
                    result.Write(idTag, 0, idTag.Length);
                }

                result.Position = 0;
                return result;
            }
            catch
            {
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
            }
        }

        private static MemoryStream CreateTagOnlyStreamM4a(string filePath, long fileLength)
        {
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, ReadBufferSize);
                var result = new MemoryStream();
                var head = new byte[8];

                while (fs.Position < fileLength)
                {
                    long boxStart = fs.Position;
                    if (fs.Read(head, 0, 8) < 8) break;
                    var size = Mp4Boxes.ReadUInt32(head);
                    var type = Encoding.ASCII.GetString(head, 4, FourCcLength);

                    // A size below 8 (0 = to end of file, 1 = 64-bit size) is not handled here, so
                    // the file is read whole.
                    if (size < 8)
                        return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                    // Strip actual media payload ('mdat') by replacing its payload with 8 bytes of zeros
                    if (type == "mdat" && size > 16)
                    {
                        // Write a small placeholder 'mdat' atom with 8 bytes of zero payload (total size 16)
                        Mp4Boxes.WriteUInt32(result, 16);
                        result.Write(head, 4, FourCcLength);
                        result.Write(new byte[8], 0, 8);

                        // Skip the actual raw audio payload bytes in the input file
                        fs.Seek(boxStart + size, SeekOrigin.Begin);
                    }
                    else
                    {
                        result.Write(head, 0, 8);
                        // The (int) cast assumes atoms other than mdat fit in 2 GB; a larger one
                        // throws and falls back to a full read.
                        int payloadLen = (int)size - 8;
                        if (payloadLen > 0)
                        {
                            var payload = new byte[payloadLen];
                            int totalRead = fs.Read(payload, 0, payloadLen);
                            result.Write(payload, 0, totalRead);
                        }
                    }
                }

                result.Position = 0;
                return result;
            }
            catch
            {
                // Fall back to reading entire file into memory if parsing fails
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
            }
        }

        private static MemoryStream CreateTagOnlyStreamWav(string filePath, long fileLength)
        {
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, ReadBufferSize);
                var riffHeader = new byte[12];
                if (fs.Read(riffHeader, 0, 12) < 12)
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                if (!(riffHeader[0] == 'R' && riffHeader[1] == 'I' && riffHeader[2] == 'F' && riffHeader[3] == 'F'
                    && riffHeader[8] == 'W' && riffHeader[9] == 'A' && riffHeader[10] == 'V' && riffHeader[11] == 'E'))
                    return new MemoryStream(System.IO.File.ReadAllBytes(filePath));

                var result = new MemoryStream();
                result.Write(riffHeader, 0, 12);

                var chunkHead = new byte[8];
                while (fs.Position < fileLength)
                {
                    long chunkStart = fs.Position;
                    if (fs.Read(chunkHead, 0, 8) < 8) break;
                    string cId = Encoding.ASCII.GetString(chunkHead, 0, FourCcLength);
                    uint size = BitConverter.ToUInt32(chunkHead, 4);

                    // A data chunk over 4096 bytes becomes exactly 4096 zero bytes so TagLib#
                    // still finds a data chunk; its odd pad byte in the source is skipped too.
                    if (cId == "data" && size > 4096)
                    {
                        // Replace raw audio sample block with an empty 4096 byte data chunk
                        result.Write(chunkHead, 0, FourCcLength); // "data"
                        result.Write(BitConverter.GetBytes(4096u), 0, 4); // size 4096
                        result.Write(new byte[4096], 0, 4096); // 4096 bytes of silence

                        // Skip the actual audio payload bytes
                        long skipToPos = chunkStart + 8 + size;
                        if (size % 2 != 0) skipToPos++; // padding byte
                        fs.Seek(skipToPos, SeekOrigin.Begin);
                    }
                    else
                    {
                        // Normal sub-chunk (e.g. fmt, LIST, ID3...) - copy verbatim
                        result.Write(chunkHead, 0, 8);
                        long copySize = size;
                        if (copySize % 2 != 0) copySize++; // copy payload + padding
                        // When a chunk claims more than is left in the file, the remaining bytes
                        // are copied raw and the walk ends, so the trailing tags can still be
                        // parsed.
                        if (copySize > 0 && fs.Position + copySize <= fileLength)
                        {
                            var subPayload = new byte[copySize];
                            int read = fs.Read(subPayload, 0, (int)copySize);
                            result.Write(subPayload, 0, read);
                        }
                        else
                        {
                            // Invalid length, copy the rest and exit
                            var remainder = new byte[fileLength - fs.Position];
                            int read = fs.Read(remainder, 0, remainder.Length);
                            result.Write(remainder, 0, read);
                            break;
                        }
                    }
                }

                // Fix RIFF chunk total size in stripped memory stream
                long totalLen = result.Length;
                result.Seek(4, SeekOrigin.Begin);
                result.Write(BitConverter.GetBytes((uint)(totalLen - 8)), 0, 4);
                result.Seek(0, SeekOrigin.Begin);

                return result;
            }
            catch
            {
                return new MemoryStream(System.IO.File.ReadAllBytes(filePath));
            }
        }

        /// <summary>
        /// Replaces a tag-only load with a full read of the file, so container properties
        /// (duration, bit depth, sample rate, codec) become available.
        /// </summary>
        public void EnsurePropertiesLoaded()
        {
            if (!_isReadOnly) return;

            _tagFile?.Dispose();
            // Reopening discards the tag object, so tags are read again from disk and any unsaved
            // edits in _values are replaced.
            _tagFile = TagLib.File.Create(_filePath, ReadStyle.Average);
            DiscardInventedTags();
            
            var dur = _tagFile.Properties?.Duration.TotalSeconds ?? 0;
            if (dur > 0) _durationSeconds = dur;

            ReadTags();
            _isReadOnly = false;
        }

        /// <summary>
        /// Drops tag data that TagLib# made up for this format rather than read from the file.
        /// </summary>
        private void DiscardInventedTags()
        {
            if (_tagFile == null) return;
            TagWriter.DiscardInventedTags(_tagFile, _extension);
        }

        private void ReadTags()
        {
            if (_tagFile == null) return;

            _tags = TagReader.Read(_tagFile, _extension);
            _values.Clear();
            // Boolean fields hold "1" or ""; the others hold their list of values joined into one
            // string by TagValueList.
            foreach (var field in TagFieldCatalog.Fields)
                _values[field.Id] = field.Kind == TagValueKind.Boolean
                    ? (_tags.Flag(field.Id) ? "1" : "")
                    : TagValueList.Join(_tags.Value(field.Id)?.Values ?? Array.Empty<string>());
            OnPropertyChanged(null!);
        }

        public void WriteTags(int id3Version = Id3Version.V23)
        {
            if (_tagFile == null) return;

            foreach (var field in TagFieldCatalog.Fields)
                TagWriter.Write(_tagFile, _extension, _tags, field.Id, _values, EffectiveId3Version(id3Version));

            WriteReleaseDate(id3Version);
        }

        /// <summary>
        /// Writes the release date into the ID3v2 tag. ID3v2.4 takes it as one TDRL frame; for
        /// ID3v2.3 the full value goes into the catalogue's user text frame and the year into TYER.
        /// Any earlier date slots and TDAT are removed first.
        /// </summary>
        private void WriteReleaseDate(int id3Version)
        {
            if (_tagFile == null) return;
            bool nativeId3v2 = TagContainer == TagFormat.Id3v2;
            // A file whose native container is not ID3v2 is only touched when it already carries
            // an ID3v2 tag; a tag is created only for native ID3v2 files.
            if (!nativeId3v2 && !TagFormats.Holds(_tagFile, TagFormat.Id3v2)) return;

            var id3v2 = _tagFile.GetTag(TagTypes.Id3v2, nativeId3v2) as TagLib.Id3v2.Tag;
            if (id3v2 == null) return;

            // The desired sequence comes from the edited value when present, otherwise from the
            // values read at load.
            var desired = TagValueList.Split(Value("ReleaseDate"), _tags.Value("ReleaseDate")?.Values);

            string? desc = null;
            // Every spelling of the release-date slot and TDAT are removed before writing, so an
            // older frame cannot contradict the new value. An empty value therefore only clears
            // them.
            foreach (var slot in TagFieldCatalog.SlotsFor("ReleaseDate", TagFormat.Id3v2))
            {
                var name = _tags.AsSpelled(slot).Name!;
                desc ??= TagSlotNames.Id3UserTextDescription(name);
                RemoveId3v2Slot(id3v2, name);
            }
            RemoveId3v2TextFrame(id3v2, "TDAT");
            if (desired.Count == 0) return;

            // For a non-native ID3v2 tag its existing version is kept rather than the requested
            // one.
            int version = nativeId3v2 ? EffectiveId3Version(id3Version) : id3v2.Version;
            if (version >= Id3Version.V24)
            {
                // v2.4 TDRL: ISO 8601, year/year-month/date — no TYER to keep in step.
                var frame = TextInformationFrame.Get(id3v2, new ByteVector("TDRL"), true);
                frame.Text = TagWriter.Id3Strings("TDRL", desired, version);
                frame.TextEncoding = StringType.UTF8;
                return;
            }

            if (desc != null)
            {
                var user = UserTextInformationFrame.Get(id3v2, desc, true);
                user.Text = [.. desired];
                user.TextEncoding = StringType.UTF8;
            }

            // ID3v2.3 has no full-date frame, so the full value goes into a user text frame and
            // only the leading year of the first value goes into TYER.
            var year = TagSet.LeadingYear(desired[0]);
            if (year.Length > 0)
            {
                var frame = TextInformationFrame.Get(id3v2, new ByteVector("TYER"), true);
                frame.Text = new[] { year };
                frame.TextEncoding = StringType.UTF8;
            }
        }

        private static void RemoveId3v2Slot(TagLib.Id3v2.Tag id3v2, string slotName)
        {
            var description = TagSlotNames.Id3UserTextDescription(slotName);
            if (description != null)
            {
                RemoveId3v2UserTextFrame(id3v2, description);
                return;
            }
            RemoveId3v2TextFrame(id3v2, slotName);
        }

        private static void RemoveId3v2TextFrame(TagLib.Id3v2.Tag id3v2, string frameId)
        {
            var frame = TextInformationFrame.Get(id3v2, new ByteVector(frameId), false);
            if (frame != null) id3v2.RemoveFrame(frame);
        }

        private static void RemoveId3v2UserTextFrame(TagLib.Id3v2.Tag id3v2, string description)
        {
            var frame = UserTextInformationFrame.Get(id3v2, description, false);
            if (frame != null) id3v2.RemoveFrame(frame);
        }

        /// <summary>
        /// The ID3v2 version to write: ".wav" always uses ID3v2.3; every other container takes
        /// the caller's preference.
        /// </summary>
        private int EffectiveId3Version(int requested)
            => _extension == ".wav" ? Id3Version.V23 : requested;

        public void Save(int id3Version = Id3Version.V23)
        {
            lock (SaveLock)
            {
                SaveHoldingLock(id3Version);
            }
        }

        /// <summary>
        /// Edits are captured before the file is reopened at full read style, because the reopen
        /// replaces the tag object, and then they are put back on the new one. The tag-only stream
        /// is never saved, since it holds no audio.
        /// </summary>
        private void SaveHoldingLock(int id3Version)
        {
            var originalState = CaptureTagValues();

            _tagFile?.Dispose();
            _streamAbstraction?.Dispose(); _streamAbstraction = null;
            _tagFile = TagLib.File.Create(_filePath, ReadStyle.Average);
            DiscardInventedTags();

            ApplyTagValues(originalState);
            _isReadOnly = false;

            // Every branch below saves through TagLib#, which writes the file's own tag container;
            // the WAV branch then appends its own LIST-INFO, and the MP4 branch repairs a broken
            // Xtra atom.
            if (_tagFile == null) return;

            WriteTags(id3Version);

            if (TagContainer == TagFormat.Xiph)
            {
                _tagFile.Save();
            }
            else if (TagContainer == TagFormat.Id3v2)
            {
                if (_extension == ".wav")
                {
                    // The RIFF INFO chunk is written separately after the save.
                    _tagFile.RemoveTags(TagTypes.RiffInfo | TagTypes.MovieId | TagTypes.DivX);
                }

                int effectiveVersion = EffectiveId3Version(id3Version);

                // An ID3v2 tag is created when the file has none, and its version is set so that a
                // new tag is written at the version the caller chose.
                if (_tagFile.GetTag(TagTypes.Id3v2, create: true) is TagLib.Id3v2.Tag id3v2)
                    id3v2.Version = (byte)effectiveVersion;

                // DefaultVersion and ForceDefaultVersion are static in TagLib#, so they are set
                // only for this one save and restored in finally. SaveLock keeps two saves from
                // changing them at the same time.
                byte previousDefaultVersion = TagLib.Id3v2.Tag.DefaultVersion;
                TagLib.Id3v2.Tag.DefaultVersion = (byte)effectiveVersion;
                TagLib.Id3v2.Tag.ForceDefaultVersion = true;
                try
                {
                    _tagFile.Save();
                }
                finally
                {
                    TagLib.Id3v2.Tag.ForceDefaultVersion = false;
                    TagLib.Id3v2.Tag.DefaultVersion = previousDefaultVersion;
                }

                // The order matters: the LIST chunk is appended after TagLib# has saved, and the
                // RIFF size is fixed last so that it counts the appended bytes.
                if (_extension == ".wav")
                {
                    AppendStandardRiffInfoChunk(_filePath, RiffInfoChunkFields());
                    
                    // Appending the LIST chunk extends the file; keep the RIFF root size in step.
                    FixRiffSizeToFileLength(_filePath);
                }
            }
            else
            {
                _tagFile.Save();

                if (TagContainer == TagFormat.Mp4)
                {
                    NeutralizeBrokenXtraAtom(_filePath);
                }
            }

            // The WAV file was changed on disk after TagLib# saved it, so it is reopened and the
            // tags are read from the bytes actually written.
            if (_extension == ".wav")
            {
                _tagFile.Dispose();
                _tagFile = TagLib.File.Create(_filePath, ReadStyle.Average);
                DiscardInventedTags();
            }
            _tags = TagReader.Read(_tagFile!, _extension);
        }

        /// <summary>
        /// Checks for the "RIFF" ... "WAVE" signature at the start of the stream. On failure the
        /// caller's position is restored.
        /// </summary>
        private static bool ValidateRiffWaveHeader(Stream s)
        {
            if (s.Length < 12) return false;
            long originalPos = s.Position;
            s.Position = 0;
            var hdr = new byte[12];
            if (s.Read(hdr, 0, 12) != 12)
            {
                s.Position = originalPos;
                return false;
            }

            bool isRiffWave = hdr[0] == 'R' && hdr[1] == 'I' && hdr[2] == 'F' && hdr[3] == 'F'
                && hdr[8] == 'W' && hdr[9] == 'A' && hdr[10] == 'V' && hdr[11] == 'E';
            if (!isRiffWave) s.Position = originalPos;
            return isRiffWave;
        }

        /// <summary>
        /// Updates the 4-byte RIFF chunk length word at file offset 4 to equal
        /// (total physical file length - 8), when it differs.
        /// </summary>
        private static void FixRiffSizeToFileLength(string path)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);

                if (!ValidateRiffWaveHeader(fs)) return;

                // Read the 4-byte RIFF chunk length word at offset 4
                fs.Position = 4;
                byte[] sizeBytes = new byte[4];
                if (fs.Read(sizeBytes, 0, 4) != 4) return;

                uint currentSize = BitConverter.ToUInt32(sizeBytes, 0);

                // Compute target length (total physical file length - 8)
                uint targetSize = (uint)(fs.Length - 8);

                // Only write if mismatched
                if (currentSize == targetSize) return;

                // Overwrite exactly 4 bytes in-place at offset 4
                fs.Seek(4, SeekOrigin.Begin);
                fs.Write(BitConverter.GetBytes(targetSize), 0, 4);
            }
            catch
            {
                // Fail silently on permission issues
            }
        }

        /// <summary>
        /// RIFF INFO fields a WAVE save writes as a standard chunk — each catalogue field's first
        /// RIFF INFO slot that holds values — plus any uncatalogued RIFF INFO tag the file declared.
        /// Empty values are skipped.
        /// </summary>
        private List<(string fourcc, string value)> RiffInfoChunkFields()
        {
            var fields = new List<(string fourcc, string value)>();
            foreach (var field in TagFieldCatalog.Fields)
            {
                TagStorageSlot? slot = null;
                foreach (var candidate in field.SlotsFor(TagFormat.RiffInfo))
                    if (candidate.HoldsValues) { slot = candidate; break; }
                if (slot is null) continue;

                var value = TagValueList.Join(TagValueList.Split(Value(field.Id), _tags.Value(field.Id)?.Values));
                if (value.Length > 0) fields.Add((slot.Name!, value));
            }

            foreach (var raw in _tags.UncataloguedFields)
            {
                if (raw.Format != TagFormat.RiffInfo) continue;
                if (TagFieldCatalog.IsKnownSlot(raw.Format, raw.Name)) continue;

                var value = TagValueList.Join(raw.Values);
                if (value.Length > 0) fields.Add((raw.Name, value));
            }
            return fields;
        }

        /// <summary>
        /// Builds the INFO payload in memory first, then tidies the end of the file and appends a
        /// single LIST chunk. When no field has a value only the tidying is done, so earlier
        /// trailing LIST chunks are still removed. Any error is swallowed.
        /// </summary>
        private static void AppendStandardRiffInfoChunk(string path, IReadOnlyList<(string fourcc, string value)> fields)
        {
            try
            {
                using var listPayload = new MemoryStream();
                listPayload.Write(Encoding.ASCII.GetBytes("INFO"), 0, FourCcLength);

                foreach (var (fourcc, value) in fields)
                {
                    WriteRiffInfoField(listPayload, fourcc, value);
                }

                using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                if (!ValidateRiffWaveHeader(fs)) return;
                // A short run of NUL bytes after a final JUNK chunk is folded into that chunk
                // first; otherwise the chunk walk in StripTrailingListChunks stops on those bytes.
                AbsorbTrailingJunkGap(fs);
                StripTrailingListChunks(fs);
                // A payload of only "INFO" (4 bytes) means no field had a value, so no empty LIST
                // chunk is written.
                if (listPayload.Length <= FourCcLength) return;

                fs.Seek(0, SeekOrigin.End);
                // RIFF chunks start on even offsets, so a pad byte goes in first when the file
                // length is odd.
                if ((fs.Position % 2) != 0) fs.WriteByte(0);

                fs.Write(Encoding.ASCII.GetBytes("LIST"), 0, FourCcLength);
                fs.Write(BitConverter.GetBytes((uint)listPayload.Length), 0, 4);
                listPayload.Position = 0;
                listPayload.CopyTo(fs);
                // The pad byte after an odd-length payload is not counted in the LIST size word,
                // as RIFF requires.
                if ((listPayload.Length % 2) != 0) fs.WriteByte(0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// When the last parsed chunk is "JUNK" and it is followed by at most 16 trailing NUL
        /// bytes, grows that chunk's size field to cover them. Any nonzero trailing byte leaves
        /// the file unchanged.
        /// </summary>
        private static void AbsorbTrailingJunkGap(FileStream fs)
        {
            // Walks the chunks from offset 12 and stops at the first header whose fourcc is not
            // printable ASCII. An example: a JUNK chunk ending at offset 1000 in a 1006-byte file,
            // followed by six NUL bytes, has its size grown by 6.
            try
            {
                long total = fs.Length;
                if (total < 12) return;

                long p = 12;
                long lastHdr = -1;
                var fourcc = new byte[FourCcLength];
                uint lastSize = 0;
                while (p < total)
                {
                    if (p > total - 8) break;
                    fs.Position = p;
                    var hdr = new byte[8];
                    if (fs.Read(hdr, 0, 8) != 8) return;
                    bool alpha =
                        hdr[0] >= 32 && hdr[0] <= 126 &&
                        hdr[1] >= 32 && hdr[1] <= 126 &&
                        hdr[2] >= 32 && hdr[2] <= 126 &&
                        hdr[3] >= 32 && hdr[3] <= 126;
                    if (!alpha) break;
                    uint sz = BitConverter.ToUInt32(hdr, 4);
                    long next = p + 8 + sz;
                    if ((sz & 1u) == 1u) next++;
                    // A chunk that runs past the end of the file means the layout is not
                    // understood, so nothing is changed.
                    if (next > total) return;
                    lastHdr = p;
                    Array.Copy(hdr, fourcc, FourCcLength);
                    lastSize = sz;
                    p = next;
                }

                if (p >= total) return;        // already end-of-file parse
                if (lastHdr < 0) return;       // no anchor to bump
                if (fourcc[0] != 'J' || fourcc[1] != 'U' || fourcc[2] != 'N' || fourcc[3] != 'K') return;

                long gap = total - p;
                if (gap <= 0 || gap > 16) return;
                fs.Position = p;
                var buf = new byte[gap];
                if (fs.Read(buf, 0, (int)gap) != gap) return;
                for (int i = 0; i < gap; i++) if (buf[i] != 0) return;

                // Growing the size by the gap keeps the size's parity; an odd-sized JUNK already
                // had its pad byte counted in p.
                uint newSize = (uint)(lastSize + gap);
                fs.Position = lastHdr + 4;
                fs.Write(BitConverter.GetBytes(newSize), 0, 4);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Truncates a contiguous run of LIST chunks at the end of the file, before
        /// AppendStandardRiffInfoChunk appends a fresh LIST-INFO. Nothing is removed if a
        /// non-LIST chunk follows a LIST, or if the first LIST sits right after the RIFF header.
        /// </summary>
        private static void StripTrailingListChunks(FileStream fs)
        {
            try
            {
                long total = fs.Length;
                if (total < 12) return;

                long firstTail = -1;
                long p = 12;
                var hdr = new byte[8];
                while (p < total)
                {
                    if (p > total - 8) break;
                    fs.Position = p;
                    if (fs.Read(hdr, 0, 8) != 8) return;
                    bool alpha =
                        hdr[0] >= 32 && hdr[0] <= 126 &&
                        hdr[1] >= 32 && hdr[1] <= 126 &&
                        hdr[2] >= 32 && hdr[2] <= 126 &&
                        hdr[3] >= 32 && hdr[3] <= 126;
                    // A header that is not readable leaves the file as it is, unlike
                    // AbsorbTrailingJunkGap, which only stops walking.
                    if (!alpha) return;
                    uint sz = BitConverter.ToUInt32(hdr, 4);
                    long next = p + 8 + sz;
                    if ((sz & 1u) == 1u) next++;
                    if (next > total) return;

                    bool isList = hdr[0] == 'L' && hdr[1] == 'I' && hdr[2] == 'S' && hdr[3] == 'T';
                    if (isList)
                    {
                        if (firstTail < 0) firstTail = p;
                    }
                    else if (firstTail >= 0)
                    {
                        return; // non-LIST after ANY LIST breaks contiguity; keep everything
                    }

                    p = next;
                }

                // The test `firstTail <= 12` also covers the case where no LIST chunk was found
                // (-1). A LIST sitting right after the RIFF header is kept, so the file is never
                // cut back to a header without chunks.
                if (firstTail <= 12) return;
                fs.SetLength(firstTail);
            }
            catch
            {
            }
        }

        private static void WriteRiffInfoField(Stream s, string fourcc, string value)
        {
            if (string.IsNullOrEmpty(value)) return;

            var bytes = RiffInfoText.Encode(value);
            // The size counts the NUL terminator. For "Rock" it is 4+1=5, which is odd, so one pad
            // byte follows that the size does not count.
            int chunkSize = bytes.Length + 1;

            s.Write(Encoding.ASCII.GetBytes(fourcc), 0, FourCcLength);
            s.Write(BitConverter.GetBytes((uint)chunkSize), 0, 4);
            s.Write(bytes, 0, bytes.Length);
            s.WriteByte(0); // NUL terminator
            if ((chunkSize % 2) != 0) s.WriteByte(0); 
        }

        /// <summary>
        /// After a save, an Xtra atom under moov/udta whose entry chain does not parse is retyped
        /// to "free" in place, so the file keeps its layout and readers skip the atom. Any missing
        /// box, an empty body, a body over MaxXtraBodyLength, a short read or an I/O error leaves
        /// the file untouched.
        /// </summary>
        private static void NeutralizeBrokenXtraAtom(string path)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);

                // Locate moov/udta/Xtra in the saved file.
                var moov = Mp4Boxes.Find(fs, "moov", 0, fs.Length);
                if (moov is not Mp4Box m) return;

                var udta = Mp4Boxes.Find(fs, "udta", m.ContentStart, m.ContentEnd);
                if (udta is not Mp4Box u) return;

                var xtra = Mp4Boxes.Find(fs, "Xtra", u.ContentStart, u.ContentEnd);
                if (xtra is not Mp4Box x) return;

                var xtraLen = x.ContentEnd - x.ContentStart;
                if (xtraLen <= 0 || xtraLen > MaxXtraBodyLength) return;

                var xtraBody = new byte[xtraLen];
                fs.Position = x.ContentStart;
                if (fs.Read(xtraBody, 0, (int)xtraLen) != xtraLen) return;

                // An intact entry chain is left untouched.
                if (XtraEntryChainIsIntact(xtraBody)) return;

                // Free the atom in place: retype to `free` — content and declared size unchanged,
                // no box shifted.
                fs.Position = x.TypePosition;
                fs.Write(Encoding.ASCII.GetBytes("free"), 0, FourCcLength);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Whether the body is a chain of entries, each starting with a big-endian size and a
        /// declared length, where every entry is at least a header long, fits the body, declares
        /// no more than its size, and the chain ends exactly at the end of the body.
        /// </summary>
        private static bool XtraEntryChainIsIntact(byte[] body)
        {
            // Walks the body one entry at a time. With a 40-byte body, entries of 12 and 28 bytes
            // end exactly at 40 and pass; a 12-byte entry followed by one declaring 30 bytes
            // overruns the body and fails.
            int position = 0;
            while (position + XtraEntryHeaderLength <= body.Length)
            {
                long entrySize = Mp4Boxes.ReadUInt32(body.AsSpan(position));
                long declaredLength = Mp4Boxes.ReadUInt32(body.AsSpan(position + XtraNumberLength));
                // A size below the 12-byte header would stall the walk or step backwards, so it
                // counts as broken.
                if (entrySize < XtraEntryHeaderLength) return false;
                if (position + entrySize > body.Length) return false;
                if (declaredLength > entrySize) return false;
                position += (int)entrySize;
            }
            // Fewer than 12 bytes left over after the last whole entry also counts as broken; an
            // empty body passes here, but the caller never sends one.
            return position == body.Length;
        }

        public void Reload()
        {
            _fileName = Path.GetFileName(_filePath);
            _extension = Path.GetExtension(_filePath).ToLowerInvariant();
            Load(_isReadOnly);
            OnPropertyChanged(nameof(FileName)); OnPropertyChanged(nameof(FileType));
            OnPropertyChanged(nameof(SampleRate)); OnPropertyChanged(nameof(BitDepth));
            OnPropertyChanged(nameof(Codec)); OnPropertyChanged(nameof(Duration));
            OnPropertyChanged(nameof(ModifiedDate));
        }

        public byte[]? GetCoverArtData()
        {
            // Only the first picture is returned, as raw bytes; null means there is no picture.
            if (_tagFile?.Tag?.Pictures == null || _tagFile.Tag.Pictures.Length == 0) return null;
            return _tagFile.Tag.Pictures[0].Data.Data;
        }

        /// <summary>
        /// Decodes the first embedded picture into a frozen image, scaled to
        /// <paramref name="maxSize"/> pixels wide.
        /// </summary>
        public MediaBitmapImage? GetCoverArtImage(int maxSize = 200)
        {
            var data = GetCoverArtData();
            if (data == null || data.Length == 0) return null;
            try
            {
                using var stream = new MemoryStream(data);
                var src = new MediaBitmapImage();
                src.BeginInit();
                src.StreamSource = stream;
                src.DecodePixelWidth = maxSize;
                src.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                src.EndInit();
                src.Freeze();
                return src;
            }
            catch
            {
                return null;
            }
        }

        public bool AddCoverArt(string imagePath)
        {
            if (_tagFile == null) return false;
            try
            {
                var imageData = System.IO.File.ReadAllBytes(imagePath);
                var mimeType = ImageFormats.MimeTypeForExtension(
                    Path.GetExtension(imagePath).ToLowerInvariant());
                var pic = new TagLib.Picture
                {
                    Type = PictureType.FrontCover,
                    MimeType = mimeType,
                    Description = PictureDescription,
                    Data = new ByteVector(imageData)
                };
                // Adding cover art replaces every existing picture with the single front cover.
                _tagFile.Tag.Pictures = new TagLib.IPicture[] { pic };
                return true;
            }
            catch { return false; }
        }

        public void RemoveCoverArt()
        {
            if (_tagFile == null) return;
            _tagFile.Tag.Pictures = Array.Empty<TagLib.IPicture>();
        }

        /// <summary>Replaces the file's cover art with in-memory image bytes (e.g. undo).</summary>
        public void SetCoverArtData(byte[]? data, string? mimeType = null)
        {
            if (_tagFile == null) return;
            if (data == null || data.Length == 0)
            {
                _tagFile.Tag.Pictures = Array.Empty<TagLib.IPicture>();
                return;
            }
            // Without a given MIME type it is taken from the image's magic bytes, and PNG is
            // assumed when that detection gives nothing.
            mimeType ??= ImageFormats.DetectFromMagic(data) ?? "image/png";
            var pic = new TagLib.Picture
            {
                Type = PictureType.FrontCover,
                MimeType = mimeType,
                Description = PictureDescription,
                Data = new ByteVector(data)
            };
            _tagFile.Tag.Pictures = new TagLib.IPicture[] { pic };
        }

        /// <summary>Snapshot of the file's full picture collection (type and description preserved).</summary>
        public TagLib.IPicture[] GetPictures()
        {
            var pics = _tagFile?.Tag?.Pictures;
            if (pics == null || pics.Length == 0) return Array.Empty<TagLib.IPicture>();
            var copy = new TagLib.IPicture[pics.Length];
            for (int i = 0; i < pics.Length; i++) copy[i] = CopyPicture(pics[i]);
            return copy;
        }

        /// <summary>Replaces the picture collection (ordered) with copies of the given pictures.</summary>
        public void SetPictures(IReadOnlyList<TagLib.IPicture> pictures)
        {
            if (_tagFile == null) return;
            var copy = new TagLib.IPicture[pictures.Count];
            for (int i = 0; i < pictures.Count; i++) copy[i] = CopyPicture(pictures[i]);
            _tagFile.Tag.Pictures = copy;
        }

        private static TagLib.IPicture CopyPicture(TagLib.IPicture picture)
        {
            var data = picture.Data.Data;
            // FLAC pictures keep their own type so that FLAC-specific fields survive the copy; the
            // MIME type is detected again from the bytes.
            TagLib.IPicture copy = picture is TagLib.Flac.Picture
                ? new TagLib.Flac.Picture(picture)
                : new TagLib.Picture(picture);
            copy.Data = new ByteVector(data);
            copy.MimeType = ImageFormats.DetectFromMagic(data) ?? picture.MimeType;
            return copy;
        }

        /// <summary>
        /// Snapshot of editable tag values + cover art for undo.
        /// </summary>
        public TagState CaptureState()
        {
            return new TagState
            {
                FilePath = _filePath,
                Values = new Dictionary<string, string>(_values, StringComparer.Ordinal),
                Pictures = GetPictures()
            };
        }

        /// <summary>Restores tag values + cover art from a prior <see cref="CaptureState"/> snapshot.</summary>
        public void RestoreState(TagState state)
        {
            // Restoring replaces every value, not just the captured ones, and then sets the
            // pictures.
            _values.Clear();
            foreach (var (key, val) in state.Values) _values[key] = val;
            OnPropertyChanged(null!);
            SetPictures(state.Pictures);
        }

        // ─────────── Carrying edits across the reopen in Save ───────────

        private (Dictionary<string, string> values, TagLib.IPicture[]? pictures) CaptureTagValues()
        {
            // The picture array is captured by reference; it is only applied again to the reopened
            // file.
            return (new Dictionary<string, string>(_values, StringComparer.Ordinal), _tagFile?.Tag?.Pictures);
        }

        private void ApplyTagValues((Dictionary<string, string> values, TagLib.IPicture[]? pictures) state)
        {
            if (_tagFile == null) return;
            _values.Clear();
            foreach (var (key, val) in state.values) _values[key] = val;
            if (state.pictures != null)
                _tagFile.Tag.Pictures = state.pictures;
        }

        private string DetectM4aCodec()
        {
            if (_tagFile?.Properties?.Description != null)
            {
                string desc = _tagFile.Properties.Description.ToUpperInvariant();
                if (desc.Contains("ALAC")) return "ALAC";
                if (desc.Contains("AAC")) return "AAC";
            }

            // Fallback: look for the "Apple Lossless" description on an MPEG-4 file
            try
            {
                // Runs when the codec description holds neither "ALAC" nor "AAC"; M4A files are
                // assumed to be AAC unless marked otherwise.
                if (_tagFile is TagLib.Mpeg4.File mp4f)
                {
                    if (mp4f.Properties?.Description?.Contains("Apple Lossless", StringComparison.OrdinalIgnoreCase) == true)
                        return "ALAC";
                }
            }
            catch { }

            return "AAC";
        }

        /// <summary>
        /// Only the tag file is disposed here; a stream left by a read-only load is disposed at the
        /// next Load or Save.
        /// </summary>
        public void Dispose()
        {
            _tagFile?.Dispose();
            _tagFile = null;
        }

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
