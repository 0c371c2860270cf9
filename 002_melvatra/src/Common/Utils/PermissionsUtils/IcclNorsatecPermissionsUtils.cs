/*
 * Contract for application permissions held as lists of Model_Permission: the core list of an
 * application, the list of an alias derived from an application's list, conversion between a tree
 * and a flat list under a parent permission code, and the permission code strings of an
 * application and of an alias.
 */
using System.Collections.Generic;
using melvatra.Common.Models;

namespace melvatra.Common.Utils.PermissionsUtils
{
    public interface IcclNorsatecPermissionsUtils
    {
        List<Model_Permission> doGetCoreAppPermissions(NORSATEC_APPLICATION_ID _appId);
        string GetAliasCodePermission(Model_Alias alias, string appCodePermission);
        string GetAppCodePermission(NORSATEC_APPLICATION_ID _appId);
        List<Model_Permission> GetFlatPermissionsListFromTree(List<Model_Permission> permissions);
        List<Model_Permission> BuildTreePermissionsListFromFlat(List<Model_Permission> permissions, string parentCodePermission);
        List<Model_Permission> GetAliasPermission(Model_Alias alias, List<Model_Permission> _norsatecAppPermissions);
        List<Model_Permission> CreatePermissionsFromAlias(Model_Alias alias, Model_Permission permission, string parentCodePermission);
    }
}
