using System;

namespace zaldavik.Utils
{
    /// <summary>
    /// One archiving of a base (H_ARCHIVE, core database): the period moved out of the history
    /// tables, where the copy went, and how many rows each history table gave.
    /// </summary>
    public class Model_Archive
    {
        public int ID { set; get; }
        public int BASE_ID { set; get; }
        public DateTime DATE_CREATION { set; get; }
        public string LIBELLE { set; get; }
        public string NOM_BASE { set; get; }
        public string NOM_BASE_ARCHIVE { set; get; }
        public DateTime DATE_ARCHIVE_FROM { set; get; }
        public DateTime DATE_ARCHIVE_TO { set; get; }
        public int EVENTHIST_DATA { set; get; }
        public int INFOSHIST_DATA { set; get; }
    }
}
