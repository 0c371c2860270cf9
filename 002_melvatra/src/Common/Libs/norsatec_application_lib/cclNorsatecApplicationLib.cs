/*
 * Serves as a base for application modules. The constructor stores the module's application id and
 * opens a unit of work on the default connection string, and subclasses supply the install,
 * uninstall and alias configure and unconfigure steps. A planification job is looked up by job
 * type id through a virtual method that returns null unless a module overrides it.
 */
using melvatra.Common.Exceptions;
using melvatra.Common.Libs.NorsatecPlanificationLib;
using melvatra.Common.Models;
using melvatra.Common.Utils.DbnConnectionUtils;
using melvatra.Dao.UnitOfWork;
using System;

namespace melvatra.Common.Libs.norsatec_application_lib
{
    public abstract class cclNorsatecApplicationLib : IcclNorsatecApplicationLib
    {

        protected readonly NORSATEC_APPLICATION_ID mAppId;
        private readonly IUnitOfWork mUnitOfWork;

        public cclNorsatecApplicationLib(
            NORSATEC_APPLICATION_ID _appId)
        {
            mAppId = _appId;
            // This runs before any subclass constructor body. The helper reads no instance fields,
            // so nothing it needs is still unset at this point.
            mUnitOfWork = new UnitOfWork(doGetConnectionStringAction());
        }

        public abstract void doInstallApplication();
        public abstract void doConfigureAlias(String _aliasConnectionString, String _aliasGuid, Model_Alias _alias = null);
        public abstract void doUnconfigureAlias(String _aliasGuid, String _aliasConnectionString = null, Boolean _confirmDeleteDatas = false);
        public abstract void doUninstallApplication();

        /// <summary>
        ///        A module without planification jobs has none to give.
        /// </summary>
        public virtual cclNorsatecPlanificationJob doGetPlanificationJob(Int32 _typeJobId)
        {
            return null;
        }


        /// <summary>
        ///        Retourne la chaîne de connexion par défaut.
        /// </summary>
        protected String doGetConnectionStringAction()
        {
            IcclDbnConnectionUtils connectionUtils = new cclDbnConnectionUtils();
            return connectionUtils.doGetDefaultConnectionString_ccDbnConnectionUtils();
        }
    }
}
