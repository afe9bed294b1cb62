/*
 * Holds a template's name, file path, source, layer number, visibility and animation flags, and
 * its visual elements.
 */
using System.Collections.Generic;

namespace SelreNia.Models
{
    public class InspectTemplate
    {
        public string Name { get; set; } = "";
        public string FilePath { get; set; } = "";
        public string Source { get; set; } = "";
        public int LayerId { get; set; }
        public bool Visible { get; set; }
        public bool Animating { get; set; }
        public List<VisualElement> Elements { get; set; } = new();
    }
}
