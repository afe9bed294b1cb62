/*
 * One slide's file, transition name and display time. Duration combines hours, minutes and
 * seconds, so 0, 1 and 90 give 2 minutes 30 seconds.
 */
using System;

namespace SelreNia.Models
{
    public class SlideShowItem
    {
        public string FilePath { get; set; } = "";
        public string FileName { get; set; } = "";
        public int Hours { get; set; } = 0;
        public int Minutes { get; set; } = 0;
        public int Seconds { get; set; } = 5;
        public TimeSpan Duration => new TimeSpan(Hours, Minutes, Seconds);
        public string Transition { get; set; } = "Fade";
    }
}
