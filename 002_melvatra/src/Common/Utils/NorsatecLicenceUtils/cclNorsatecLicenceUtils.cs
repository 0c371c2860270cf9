/*
 * Turns a licence key into a licence model through the keygen library. When the model has no
 * application name, it fills one in from the application id. The name lookup maps five known
 * application ids to display names.
 */
using melvatra.Common.Models;
using norsatec_keygen_lib.NorsatecKeygen;
using norsatec_keygen_lib.Models;
using System;
namespace melvatra.Common.Utils.NorsatecLicenceUtils
{
    public class cclNorsatecLicenceUtils : IcclNorsatecLicenceUtils
    {
        Licence_Model IcclNorsatecLicenceUtils.doGetLicenceAction_cclNorsatecLicenceUtils(string _licenceKey)
        {
            Licence_Model rLicence = Keygen.Retrieve(_licenceKey);
            // Only a null or empty name is replaced, so a name already present in the licence is
            // kept.
            if (String.IsNullOrEmpty(rLicence.NOM_APPLICATION))
            {
                rLicence.NOM_APPLICATION = ((IcclNorsatecLicenceUtils)this).doGetApplicationNameAction_cclNorsatecLicenceUtils(rLicence.APPLICATION_ID);
            }
            return rLicence;
        }

        string IcclNorsatecLicenceUtils.doGetApplicationNameAction_cclNorsatecLicenceUtils(NORSATEC_APPLICATION_ID _APPLICATION_ID)
        {
            // Any id outside the five cases leaves this null, so the licence name stays null for
            // such ids.
            string rApplicationName = null;
            switch (_APPLICATION_ID)
            {
                case NORSATEC_APPLICATION_ID.EDIREPORT: rApplicationName = "EdiReport"; break;
                case NORSATEC_APPLICATION_ID.EDITRACE: rApplicationName = "EdiTrace"; break;
                case NORSATEC_APPLICATION_ID.EDIVIREMENT: rApplicationName = "EdiVirement"; break;
                case NORSATEC_APPLICATION_ID.EDISAUV: rApplicationName = "EdiSauv"; break;
                case NORSATEC_APPLICATION_ID.EDIDEMATRH: rApplicationName = "EdiDematRH"; break;
            }
            return rApplicationName;
        }
    }
}
