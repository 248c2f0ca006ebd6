/*
 * Settable data holder for one game's install and update state; strings start empty.
 */
using System.Collections.Generic;

namespace Autoupdater.Models
{
    public class GameInfo
    {
        public string Name { get; set; } = "";
        public bool Installed { get; set; }
        public bool UpdateAvailable { get; set; }
        /// <summary>
        /// Starts as an empty list, not null.
        /// </summary>
        public List<string> Platforms { get; set; } = new();
        public string Image { get; set; } = "";
    }
}
