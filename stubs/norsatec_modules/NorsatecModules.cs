/*
 * Stand-ins for the module libraries of the other products (not served by any registry), as
 * NorsatecApplicationLibResolver creates them: plain subclasses of cclNorsatecApplicationLib whose
 * install, uninstall and alias steps do nothing and which have no planification jobs. Compiled into
 * cadmin_api.
 */
using System;
using melvatra.Common.Libs.norsatec_application_lib;
using melvatra.Common.Models;

namespace norsatec_modules
{
    public abstract class cclNorsatecModuleStandIn : cclNorsatecApplicationLib
    {
        protected cclNorsatecModuleStandIn(NORSATEC_APPLICATION_ID _appId) : base(_appId) { }

        public override void doInstallApplication() { }
        public override void doConfigureAlias(String _aliasConnectionString, String _aliasGuid, Model_Alias _alias = null) { }
        public override void doUnconfigureAlias(String _aliasGuid, String _aliasConnectionString = null, Boolean _confirmDeleteDatas = false) { }
        public override void doUninstallApplication() { }
    }
}

namespace ObvoRix
{
    public class ObvoRix : norsatec_modules.cclNorsatecModuleStandIn
    {
        public ObvoRix() : base(NORSATEC_APPLICATION_ID.CADMIN) { }
    }
}

namespace norsatec_edireport_lib
{
    public class NorsatecEdireportLib : norsatec_modules.cclNorsatecModuleStandIn
    {
        public NorsatecEdireportLib() : base(NORSATEC_APPLICATION_ID.EDIREPORT) { }
    }
}

namespace welnotro
{
    public class WelnoTro : norsatec_modules.cclNorsatecModuleStandIn
    {
        public WelnoTro() : base(NORSATEC_APPLICATION_ID.EDISAUV) { }
    }
}

namespace norrero
{
    public class NorreRo : norsatec_modules.cclNorsatecModuleStandIn
    {
        public NorreRo() : base(NORSATEC_APPLICATION_ID.EDIVIREMENT) { }
    }
}
