/*
 * Plain data holder for a channel, the version string Verison, a url and a list of change lines.
 */
using System.Collections.Generic;

namespace BraroNo.Models
{
    public class VersionInfo
    {
        public string Channel { get; set; }
        public string Verison { get; set; }
        public string Url { get; set; }
        public List<string> Changes { get; set; }
    }
}
