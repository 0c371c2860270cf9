/*
 * Groups, for each licence connector, a status label and a status value.
 */
using System.Collections.Generic;
using melvatra.Common.Models;
using zaldavik.Utils;

namespace cadmin_api.StartupInfos
{
    public class StartupInfos_Editrace
    {
        public Dictionary<Enum_Connecteur, string> mConnecteursStatutsLabels { get; set; }
        public IDictionary<Enum_Connecteur, Enum_ConnecteurStatus> mConnecteursStatuts { get; set; }
    }
}
