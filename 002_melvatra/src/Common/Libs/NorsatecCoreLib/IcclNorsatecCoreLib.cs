/*
 * Reads the core data: application parameters and a module's details. Aliases are fetched per
 * module, optionally without connection strings, per user, or by numeric id or GUID. Users are
 * looked up by id or user name.
 */
using System;
using System.Collections.Generic;
using melvatra.Common.Models;

namespace melvatra.Common.Libs.NorsatecCoreLib
{
    public interface IcclNorsatecCoreLib
    {
        Model_Params doGetAppParams();
        Model_App doGetNorsatecModuleInfos(NORSATEC_APPLICATION_ID appId);
        List<Model_Alias> doGetNorsatecModuleAliases(NORSATEC_APPLICATION_ID appId, Boolean excludeConnectionString = false);
        List<Model_Alias> doGetNorsatecModuleAliasesByUser(NORSATEC_APPLICATION_ID appId, String userId);
        Model_Alias doGetNorsatecModuleAlias(NORSATEC_APPLICATION_ID appId, Int32 baseId);
        Model_Alias doGetNorsatecModuleAlias(NORSATEC_APPLICATION_ID appId, String baseGuid);
        Model_User doGetUserById(String userId);
        Model_User doGetUserByUsername(String username);
    }
}
