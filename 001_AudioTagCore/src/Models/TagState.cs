using System.Collections.Generic;
using System.Linq;

namespace AudioTagCore.Models
{
    /// <summary>A file's tag values and pictures, as <see cref="AudioFile.CaptureState"/> took them.</summary>
    public class TagState
    {
        public string FilePath { get; set; } = "";
        public Dictionary<string, string> Values { get; set; } = new();
        public TagLib.IPicture[] Pictures { get; set; } = System.Array.Empty<TagLib.IPicture>();

        public bool HasAnyTag => Values.Values.Any(value => value.Length > 0) || Pictures.Length > 0;
    }
}
