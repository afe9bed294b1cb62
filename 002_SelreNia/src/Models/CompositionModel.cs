/*
 * Holds a composition's canvas size, defaulting to 1920 by 1080, and a private list of groups.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace SelreNia.Models
{
    public class CompositionModel
    {
        public int Width { get; set; } = 1920;
        public int Height { get; set; } = 1080;

        private List<GroupModel> _groups = new();
    }

    public class GroupModel
    {
    }
}
