/*
 * Contract that finds a user either by id or by user name.
 */
using melvatra.Common.Models;

namespace melvatra.Internal.Dao.UsersDao
{
    public interface IUsersDao
    {
        Model_User runQuery_doGetUserById(string userId);
        Model_User runQuery_doGetUserByUsername(string username);
    }
}
