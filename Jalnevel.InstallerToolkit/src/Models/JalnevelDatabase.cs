/*
 * Holds a single version number and nothing else.
 */
using System;
using SQLite;

namespace Jalnevel.InstallerToolkit.Models
{
    public class JalnevelDatabase
    {
        public int Version { get; set; }
    }
}
