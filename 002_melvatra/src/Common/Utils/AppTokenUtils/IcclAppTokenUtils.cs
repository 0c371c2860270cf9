/*
 * Loads an app token by its id. One overload also takes an encryption key.
 */
using melvatra.Common.Models;

namespace melvatra.Common.Utils.AppTokenUtils
{
    public interface IcclAppTokenUtils
    {
        Model_AppToken doGetAppToken_cclAppTokenUtils(string _appTokenId);
        Model_AppToken doGetAppToken_cclAppTokenUtils(string _appTokenId, string _encryptionKey);
    }
}
