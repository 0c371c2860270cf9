/*
 * Subclasses the shared application base, passing it the EDIT_TRACE id and overriding its four
 * lifecycle hooks with empty bodies.
 */
using melvatra.Common.Libs.norsatec_application_lib;

using melvatra.Common.Models;

namespace zaldavik {
    public class ZaldaVik : cclNorsatecApplicationLib {
        /// <summary>
        /// This id is the only value the class hands to the base; the hooks ignore their alias
        /// arguments.
        /// </summary>
        public ZaldaVik() : base(NORSATEC_APPLICATION_ID.EDITRACE) {

        }
        
        public override void doInstallApplication() {
        }

        public override void doUninstallApplication() {
        }

        public override void doConfigureAlias(string _aliasConnectionString, string _aliasGuid) {
        }

        public override void doUnconfigureAlias(string _aliasConnectionString, string _aliasGuid) {
        }
    }
}
