using cadmin_api.Data.UnitOfWork;
using cadmin_api.Models;
using melvatra.Common.Utils.NorsatecLicenceUtils;
using System.Collections.Generic;

namespace cadmin_api.Services.UserConnectionService
{
    public class UserConnectionService : IUserConnectionService
    {
        private readonly IUnitOfWork mUnitOfWork;
        private readonly IcclNorsatecLicenceUtils mNorsatecLicenceUtils;

        public UserConnectionService(IUnitOfWork _unitOfWork)
        {
            mUnitOfWork = _unitOfWork;
            mNorsatecLicenceUtils = new cclNorsatecLicenceUtils();
        }

        /// <summary>
        /// The latest session of each user per application, named after its application (null for
        /// the applications the licence utility does not name).
        /// </summary>
        public List<Model_UserSession> doGetUsersSessionsAction_UserConnection()
        {
            List<Model_UserSession> sessions = mUnitOfWork.UserConnectionDao.doGetUsersSessionsAction_UserConnection();

            sessions.ForEach(session => session.APP_NAME = mNorsatecLicenceUtils.doGetApplicationNameAction_cclNorsatecLicenceUtils(session.APP_ID));

            return sessions;
        }
    }
}
