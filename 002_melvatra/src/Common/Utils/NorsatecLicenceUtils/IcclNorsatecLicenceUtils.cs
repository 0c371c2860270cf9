/*
 * Contract for reading a licence model from a licence key and an application's name from its
 * NORSATEC_APPLICATION_ID.
 */
using melvatra.Common.Models;
using norsatec_keygen_lib.Models;

namespace melvatra.Common.Utils.NorsatecLicenceUtils
{
    public interface IcclNorsatecLicenceUtils
    {
        Licence_Model doGetLicenceAction_cclNorsatecLicenceUtils(string _licenceKey);
        string doGetApplicationNameAction_cclNorsatecLicenceUtils(NORSATEC_APPLICATION_ID _APPLICATION_ID);
    }
}
