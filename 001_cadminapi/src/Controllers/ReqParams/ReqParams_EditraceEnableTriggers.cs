/*
 * Request body pairing an alias GUID string with a list of connectors for trigger activation.
 */
using melvatra.Common.Models;
using System.Collections.Generic;

namespace cadmin_api.Controllers.ReqParams
{
    public class ReqParams_EditraceEnableTriggers
    {
        public string AliasGuid { get; set; }

        public List<Enum_Connecteur> Connecteurs { get; set; }
    }
}
