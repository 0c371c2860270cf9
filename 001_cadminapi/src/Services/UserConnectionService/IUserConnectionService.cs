/*
 * A single method that returns users' sessions as a list of Model_UserSession.
 */
using cadmin_api.Data.UnitOfWork;
using cadmin_api.Models;
using System.Collections.Generic;

namespace cadmin_api.Services.UserConnectionService
{
    public interface IUserConnectionService
    {
        List<Model_UserSession> doGetUsersSessionsAction_UserConnection();
    }
}
