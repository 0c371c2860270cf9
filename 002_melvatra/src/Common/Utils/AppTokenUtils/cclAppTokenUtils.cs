/*
 * Fetches an application token record by id through a unit of work opened on the connection string
 * given to the constructor. One overload also passes an encryption key to the data layer along
 * with the id.
 */
using melvatra.Common.Models;
using melvatra.Dao.UnitOfWork;

namespace melvatra.Common.Utils.AppTokenUtils
{
    public class cclAppTokenUtils : IcclAppTokenUtils
    {

        private readonly IUnitOfWork mUnitOfWork;

        public cclAppTokenUtils(string _coreConnectionString)
        {
            mUnitOfWork = new UnitOfWork(_coreConnectionString);
        }

        Model_AppToken IcclAppTokenUtils.doGetAppToken_cclAppTokenUtils(string _appTokenId)
        {
            return mUnitOfWork.AppTokenDao.runQuery_doGetAppToken(_appTokenId);
        }

        Model_AppToken IcclAppTokenUtils.doGetAppToken_cclAppTokenUtils(string _appTokenId, string _encryptionKey)
        {
            return mUnitOfWork.AppTokenDao.runQuery_doGetAppToken(_appTokenId, _encryptionKey);
        }
    }
}
