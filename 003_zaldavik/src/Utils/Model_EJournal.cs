/*
 * Holds one activation journal row: who changed what, on which base, and when.
 */
using System;

namespace zaldavik.Utils
{
    public class Model_EJournal 
    {
        /// <summary>
        /// ID is a long while BASE_ID is an int, so base ids are narrower than journal ids.
        /// </summary>
        public long ID
        {
            set;
            get;
        }


        public string USER_ID
        {
            set;
            get;
        }

        public string JOURNAL_MESSAGE
        {
            set;
            get;
        }

        public int BASE_ID
        {
            set;
            get;
        }

        public DateTime JOURNAL_DATE
        {
            set;
            get;
        }

        public Enum_EJournalStatus JOURNAL_STATUS
        {
            set;
            get;
        }
    }

    /// <summary>
    /// DESACTIVATION is 0, so a new Model_EJournal reports DESACTIVATION until JOURNAL_STATUS is
    /// set.
    /// </summary>
    public enum  Enum_EJournalStatus
    {
       DESACTIVATION , ACTIVATION
    }
}
