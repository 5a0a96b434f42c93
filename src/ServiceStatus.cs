/*
 * Mutable data holder with no logic; callers set both properties directly.
 */
using System;
using System.Collections.Generic;

namespace DiskClaimerExplorer
{
    public class ServiceStatus
    {
        public DateTime UpdatedUtc { get; set; }
        /// <summary>
        /// Settable, so a caller may still replace the list with null.
        /// </summary>
        public List<LocationStatus> Locations { get; set; } = new();
    }
}
