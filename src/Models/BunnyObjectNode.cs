/*
 * One entry in a storage listing, held as a tree node with name, size, change time, directory flag
 * and nested children.
 */
using System;
using System.Collections.Generic;

namespace Dorravel.Workspace.Plugin.Object.Storage.Bunny.Models
{
    public class BunnyObjectNode
    {
        public string Name { get; set; } = "";
        public long Length { get; set; }
        public DateTime LastChanged { get; set; }
        public bool IsDirectory { get; set; }
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public List<BunnyObjectNode> Children { get; set; } = new();
    }
}
