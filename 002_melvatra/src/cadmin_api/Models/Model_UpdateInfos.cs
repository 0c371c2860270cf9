/*
 * Carries the release details of one application update, all as plain strings except the
 * application id; it has no behaviour of its own.
 */
using melvatra.Common.Models;

namespace cadmin_api.Models
{
    public class Model_UpdateInfos
    {
        public NORSATEC_APPLICATION_ID appId { get; set; }
        public string appName { get; set; }
        public string versionNumber { get; set; }
        public string releaseDate { get; set; }
        public string releaseNotes { get; set; }
        public string size { get; set; }
        public string filename { get; set; }
        public string url { get; set; }

    }
}
