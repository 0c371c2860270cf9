/*
 * Maps an application id to a new instance of that application's module library. BaseJob uses it
 * to find the job implementation for a planification. Each call builds a fresh instance and
 * nothing is cached.
 */
using melvatra.Common.Libs.norsatec_application_lib;
using melvatra.Common.Models;

namespace cadmin_api.Helpers.NorsatecApplicationLibResolver
{
    public class NorsatecApplicationLibResolver : INorsatecApplicationLibResolver
    {
        public NorsatecApplicationLibResolver()
        {

        }

        //!! Cette méthode permet de récuperer une instance de la librairie NORSATEC associée à l application
        public static IcclNorsatecApplicationLib GetNorsatecApplicationLib(NORSATEC_APPLICATION_ID appId)
        {
            IcclNorsatecApplicationLib norsatecApplicationLib = null;
            // Ids without a case here return null. BaseJob turns that null into an error result
            // that names the planification.
            switch (appId)
            {
                case NORSATEC_APPLICATION_ID.CADMIN:
                    norsatecApplicationLib = new ObvoRix.ObvoRix();
                    break;
                case NORSATEC_APPLICATION_ID.EDITRACE:
                    norsatecApplicationLib = new zaldavik.ZaldaVik();
                    break;
                case NORSATEC_APPLICATION_ID.EDIREPORT:
                    norsatecApplicationLib = new norsatec_edireport_lib.NorsatecEdireportLib();
                    break;
                case NORSATEC_APPLICATION_ID.EDISAUV:
                    norsatecApplicationLib = new welnotro.WelnoTro();
                    break;
                case NORSATEC_APPLICATION_ID.EDIVIREMENT:
                    norsatecApplicationLib = new norrero.NorreRo();
                    break;
            }

            return norsatecApplicationLib;
        }
    }
}
