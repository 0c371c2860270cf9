using System;

namespace zaldavik.Utils
{
    /// <summary>
    /// One row of the error log (CC_ELOG) of a client database.
    /// </summary>
    public class Model_ELog
    {
        public int ID { set; get; }
        public DateTime ERROR_DATE { set; get; }
        public string TRIGGER_NAME { set; get; }
        public int ERROR_NUMBER { set; get; }
        public int ERROR_SEVERITY { set; get; }
        public int ERROR_LINE { set; get; }
        public string ERROR_MESSAGE { set; get; }
        public string UTILISATEUR { set; get; }
        public string OP_CBUSERNAME { set; get; }
        public bool REACTIVATED_TRIGGER { set; get; }
        public bool IS_MAILED { set; get; }
    }
}
