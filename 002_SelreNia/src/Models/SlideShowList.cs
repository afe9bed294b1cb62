/*
 * Stores an ordered slide list and a loop flag, and saves or loads them as JSON using
 * AppJsonContext's type info. A file holding the JSON literal null loads as an empty list.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace SelreNia.Models
{
    public class SlideShowList
    {
        public List<SlideShowItem> Items { get; set; } = new();
        public bool Loop { get; set; } = false;

        public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, AppJsonContext.Default.SlideShowList));
        public static SlideShowList Load(string path) => JsonSerializer.Deserialize(File.ReadAllText(path), AppJsonContext.Default.SlideShowList) ?? new();
    }
}
