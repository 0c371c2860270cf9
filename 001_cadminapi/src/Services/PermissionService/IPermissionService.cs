/*
 * Lists the permissions of installed apps and maps an app id to its permission code, which
 * AuthController refuses when null.
 */
using melvatra.Common.Models;
using System.Collections.Generic;

namespace cadmin_api.Services.PermissionService
{
    public interface IPermissionService
    {
        List<Model_Permission> doGetPermissionsInstalledAppsAction_Permission();
        string doGetAppCodePermissionAction_Permission(NORSATEC_APPLICATION_ID _appId);
    }
}
