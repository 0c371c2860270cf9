/*
 * Describes one release: application name and key, version number, date, a folder path, a relative
 * URI, release notes and size. Every field except the key is kept as text.
 */
using System;

namespace melvatra.Common.Models
{
    public class UpdateVersion
    {
        public String appName { get; set; }
        public Int32 appKey { get; set; }
        public String versionNumber { get; set; }
        public String date { get; set; }
        public String ftpFolderPath { get; set; }
        public String relativeURI { get; set; }
        public String releaseNotes { get; set; }
        public String size { get; set; }
    }
}
