using melvatra.Common.Exceptions;
using melvatra.Common.Models;
using melvatra.Common.Utils.PermissionsUtils;
using melvatra.Dao.UnitOfWork;
using norsatec_keygen_lib.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace melvatra.Common.Libs.NorsatecCoreLib
{
    /// <summary>
    /// Core data access; each instance opens its own unit of work on the core connection string.
    /// </summary>
    public class cclNorsatecCoreLib : IcclNorsatecCoreLib
    {
        private readonly IUnitOfWork mUnitOfWork;

        public cclNorsatecCoreLib(String coreConnectionString)
        {
            mUnitOfWork = new UnitOfWork(coreConnectionString);
        }


        /// <summary>
        ///        Fonction d'execution de la requete SQL de récupération des paramètres de l'application.
        ///        Ces paramètres (configuration SMTP, Email de notification,..) sont déclarés dans l'objet .Net Core : .../Common/Models/Model_Params.cs
        /// </summary>
        Model_Params IcclNorsatecCoreLib.doGetAppParams()
        {
            return mUnitOfWork.NorsatecModulesDao.runQuery_doNorsatecAppParams();
        }

        /// <summary>
        ///       Fonction d'execution de la requete SQL de récupération des informations d'un module Norsatec.
        ///        Ces informations sont déclarées dans l'objet .Net Core : .../Common/Models/Model_App.cs
        /// </summary>
        Model_App IcclNorsatecCoreLib.doGetNorsatecModuleInfos(NORSATEC_APPLICATION_ID appId)
        {
            return mUnitOfWork.NorsatecModulesDao.runQuery_doGetNorsatecModuleInfos(appId);
        }

        /// <summary>
        ///       Fonction d'execution de la requete SQL de récupération des alias des modules de Norsatec.
        ///        Ces alias sont déclarés dans l'objet .Net Core : .../Common/Models/Model_Alias.cs
        /// </summary>
        List<Model_Alias> IcclNorsatecCoreLib.doGetNorsatecModuleAliases(
            NORSATEC_APPLICATION_ID appId,
            Boolean excludeConnectionString
        )
        {
            return mUnitOfWork.AliasDao.runQuery_doGetNorsatecModuleAliases(appId, excludeConnectionString);
        }

        /// <summary>
        ///        Fonction d'execution de la requete SQL de récupération des alias du module.
        ///        Ces alias sont déclarés dans l'objet .Net Core : .../Common/Models/Model_Alias.cs
        /// </summary>
        List<Model_Alias> IcclNorsatecCoreLib.doGetNorsatecModuleAliasesByUser(
            NORSATEC_APPLICATION_ID appId,
            String userId
        )
        {
            // userId is not used here; this returns every alias of the application.
            return mUnitOfWork.AliasDao.runQuery_doGetNorsatecModuleAliases(appId);
        }


        Model_Alias IcclNorsatecCoreLib.doGetNorsatecModuleAlias(
            NORSATEC_APPLICATION_ID appId,
            Int32 baseId
            )
        {
            return mUnitOfWork.AliasDao.runQuery_doGetNorsatecModuleAlias(appId, baseId);
        }

        Model_Alias IcclNorsatecCoreLib.doGetNorsatecModuleAlias(
            NORSATEC_APPLICATION_ID appId,
            String baseGuid
            )
        {
            return mUnitOfWork.AliasDao.runQuery_doGetNorsatecModuleAlias(appId, baseGuid);
        }

        /// <summary>
        ///        Fonction d'execution de la requete SQL de récupération d'un utilisateur grâce à son Guid.
        ///        Cet utilisateur est déclaré dans l'objet .Net Core : .../Common/Models/Model_User.cs
        /// </summary>
        Model_User IcclNorsatecCoreLib.doGetUserById(String userId)
        {
            return mUnitOfWork.UsersDao.runQuery_doGetUserById(userId);
        }

        /// <summary>
        ///        Fonction d'execution de la requete SQL de récupération d'un utilisateur grâce à son Pseudo.
        ///        Cet utilisateur est déclaré dans l'objet .Net Core : .../Common/Models/Model_User.cs
        /// </summary>
        Model_User IcclNorsatecCoreLib.doGetUserByUsername(String username)
        {
            return mUnitOfWork.UsersDao.runQuery_doGetUserByUsername(username);
        }

        /// <summary>
        /// Builds, for each connected alias of the application, the list of application permissions
        /// the user holds on that alias.
        /// </summary>
        public List<Model_AliasWithPermissions> doGetUserAliasWithPermissions(
            NORSATEC_APPLICATION_ID _appId,
            String _userId
        )
        {
            List<Model_AliasWithPermissions> aliasesWithPermissions = new List<Model_AliasWithPermissions>();
            IcclNorsatecPermissionsUtils permissionsUtils = new cclNorsatecPermissionsUtils();
            /* Recuperation des permissions de l'application Norsatec en cours */
            List<Model_Permission> appPermissions = permissionsUtils.doGetCoreAppPermissions(_appId);
            List<String> appCodesPermissions = appPermissions.Select(p => p.CODE_PERMISSION).ToList();

            Model_User user = ((IcclNorsatecCoreLib)this).doGetUserById(_userId);
            // Stops before any alias is read, since the user's permission codes are needed for
            // every alias.
            if (user == null) throw new CustomInternalException(-1, "Impossible de récupérer les données de l'utilisateur");

            // Connection strings are excluded from the returned aliases.
            var aliases = ((IcclNorsatecCoreLib)this).doGetNorsatecModuleAliases(_appId, true);
            aliases = aliases.Where(a => a.IS_CONNECTED).ToList();
            aliases.ForEach(alias =>
            {
                List<Model_Permission> userPermissions = new List<Model_Permission>();
                /* Recuperation des permissions liées à l'alias */
                var aliasPermissions = permissionsUtils.GetAliasPermission(alias, appPermissions);

                var aliasCodesPermissions = aliasPermissions.Select(p => p.CODE_PERMISSION).ToList();
                /* Codes permissions de l'utilisateurs dans l'alias en cours */
                var userAliasCodePermissions = user.CODES_PERMISSIONS.Where(c => aliasCodesPermissions.Contains(c)).ToList();
                /* Filtrage des permissions pour cette alias */
                foreach (var permission in appPermissions)
                {
                    // Matches user codes that are the permission code, a dash and digits; for a
                    // permission code P, "P-12" matches and "X-P-12" does not. The code is not
                    // escaped, so regex characters in it change the pattern.
                    String pattern = String.Format("^({0})-([\\d]+)$", permission.CODE_PERMISSION);
                    Regex rgx = new Regex(pattern);
                    foreach (var userPermCode in userAliasCodePermissions)
                    {
                        Match result = rgx.Match(userPermCode);
                        if (result.Success)
                        {
                            // A permission is added once per matching user code, so it can appear
                            // more than once.
                            userPermissions.Add(permission);
                        }
                    }
                }

                var aliasWithPermissions = new Model_AliasWithPermissions();
                aliasWithPermissions.mAlias = alias;
                aliasWithPermissions.mUserId = _userId;
                aliasWithPermissions.mPermissions = userPermissions;

                aliasesWithPermissions.Add(aliasWithPermissions);
            });
            return aliasesWithPermissions;
        }


        /// <summary>
        /// Reads the stored licence key of the application and decodes it; a missing name is filled
        /// from the application id.
        /// </summary>
        public norsatec_keygen_lib.Models.Licence_Model doGetLicenceAction_cclNorsatecLicenceUtils(
            NORSATEC_APPLICATION_ID _APPLICATION_ID
            )
        {
            String rLicenceKey = mUnitOfWork.AppDao.runQuery_GetAppLicenceKeyAction(_APPLICATION_ID);

            melvatra.Common.Utils.NorsatecLicenceUtils.IcclNorsatecLicenceUtils licenceUtils = new melvatra.Common.Utils.NorsatecLicenceUtils.cclNorsatecLicenceUtils();
            return licenceUtils.doGetLicenceAction_cclNorsatecLicenceUtils(rLicenceKey);
        }


        /// <summary>
        ///  This is a function that get the smtp password.
        /// </summary>
        public String doGetSMTPPasswordAction()
        {
            var emailConfig = mUnitOfWork.ParamsDao.runQuery_doGetEmailConfigAction();
            // Throws when no email configuration exists or its password is empty, so callers
            // always get a non-empty value.
            if (emailConfig == null || String.IsNullOrEmpty(emailConfig.SMTP_PASSWORD)) throw new CustomInternalException(-1, "Configuration SMTP incorrecte.", new StackTrace().ToString());

            return emailConfig.SMTP_PASSWORD;

        }
    }
}
