using System;
using melvatra.Common.Libs.NorsatecPlanificationLib;
using melvatra.Common.Models;

namespace melvatra.Common.Libs.norsatec_application_lib
{
    public interface IcclNorsatecApplicationLib
    {
        void doInstallApplication();
        void doConfigureAlias(String _aliasConnectionString, String _aliasGuid, Model_Alias _alias = null);
        void doUnconfigureAlias(String _aliasGuid, String _aliasConnectionString = null, Boolean _confirmDeleteDatas = false);
        void doUninstallApplication();

        /// <summary>
        /// The job that runs planifications of the given type, or null when the module has none.
        /// </summary>
        cclNorsatecPlanificationJob doGetPlanificationJob(Int32 _typeJobId);
    }
}
