/*
 * Holds the users and permissions; UserService fills only mUsers.
 */
using System.Collections.Generic;
using melvatra.Common.Models;

namespace cadmin_api.StartupInfos
{
    public class StartupInfos_User
    {
        public List<Model_User> mUsers { get; set; }
        public List<Model_Permission> mPermissions { get; set; }
    }
}
