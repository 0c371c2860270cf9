/*
 * Lists the states a connector can report.
 */
using melvatra.Common.Models;

namespace zaldavik.Utils
{
    public enum
    Enum_ConnecteurStatus { 
        /// <summary>
        /// DISABLED comes first, so default(Enum_ConnecteurStatus) is DISABLED.
        /// </summary>
        DISABLED
        , ENABLED
        , INDETERMINE
        , NOT_INSTALLED
    }
}
