/*
 * Three request bodies keyed by an alias GUID string. One carries nothing else, one adds an
 * Enabled flag for historisation, and one adds two DateTime bounds, BorneInf and BorneSup, for
 * archiving.
 */
using System;

namespace cadmin_api.Controllers.ReqParams
{
    public class ReqParams_Editrace
    {
        public string AliasGuid { get; set; }
    }

    public class ReqParams_EditraceHistorisation
    {
        public string AliasGuid { get; set; }

        public bool Enabled { get; set; }
    }

    public class ReqParams_EditraceArchivage
    {
        public string AliasGuid { get; set; }

        public DateTime BorneInf { get; set; }

        public DateTime BorneSup { get; set; }
    }
}
