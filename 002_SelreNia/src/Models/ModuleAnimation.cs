/*
 * Describes one animation by type, direction and easing names, plus duration and delay; chart code
 * treats Type None as no animation.
 */
using System;

namespace SelreNia.Models
{
    public class ModuleAnimation
    {
        public string Type { get; set; } = "None";
        public string Direction { get; set; } = "Left";
        public double Duration { get; set; } = 500;
        public double Delay { get; set; } = 0;
        public string Easing { get; set; } = "Linear";
        public bool ClipToModule { get; set; } = false;
    }
}
