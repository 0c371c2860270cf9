/*
 * Builds the licensed permission trees for the apps returned by the app DAO, decoding each app's
 * licence key first. For each app it drops core permissions whose connector, company name or
 * option the licence does not grant. It then keeps the app's root permission and its
 * non-alias-linked child permissions. The remaining permissions are handed out to each connected
 * alias and trimmed by that alias's module flags. The combined flat list becomes a tree rooted at
 * the app code and is appended to the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cadmin_api.Data.UnitOfWork;
using melvatra.Common.Exceptions;
using melvatra.Common.Models;
using melvatra.Common.Utils.NorsatecLicenceUtils;
using melvatra.Common.Utils.PermissionsUtils;
using cadmin_api.Helpers.NorsatecApplicationLibResolver;

namespace cadmin_api.Services.PermissionService {
  public class PermissionService : IPermissionService {
    /// <summary>
    /// Gives access to the app and alias DAOs used for every lookup below.
    /// </summary>
    private IUnitOfWork mUnitOfWork;

    /// <summary>
    /// Decodes a stored licence key into the connector IDs, option IDs and company name used for
    /// filtering.
    /// </summary>
    private readonly IcclNorsatecLicenceUtils mNorsatecLicenceUtils;

    public PermissionService(IUnitOfWork _unitOfWork, INorsatecApplicationLibResolver _norsatecAppLibResolver) {
      this.mUnitOfWork = _unitOfWork;

      mNorsatecLicenceUtils = new cclNorsatecLicenceUtils();
    }

    public List<Model_Permission> doGetPermissionsInstalledAppsAction_Permission() {
      IcclNorsatecPermissionsUtils permissionsUtils = new cclNorsatecPermissionsUtils();

      List<Model_App> lstApps = mUnitOfWork.AppDao.runQuery_doGetAppsAction();

      List<Model_Permission> permissions = new List<Model_Permission>();
      lstApps.ForEach(app => {
        List<Model_Permission> appPermissions = new List<Model_Permission>();

        string appCodePermission = permissionsUtils.GetAppCodePermission(app.APP_ID);
        string appLicenceKey = mUnitOfWork.AppDao.runQuery_doGetAppLicenceKeyAction(app.APP_ID);
        // A missing key for any app throws out of the ForEach, so the whole call fails and no
        // partial list is returned.
        if (appLicenceKey == null) throw new CustomInternalException(-1, "Licence invalide");

        // A key that decodes to null makes the app contribute nothing, whereas a missing key
        // throws.
        var appLicenceInfos = mNorsatecLicenceUtils.doGetLicenceAction_cclNorsatecLicenceUtils(appLicenceKey);
        
                // Contrôle Licence
        if (appLicenceInfos != null) {

          // Flat list of every permission the app defines, before any licence filtering.
          List<Model_Permission> permissionsFlat = permissionsUtils.doGetCoreAppPermissions(app.APP_ID);

          // Retirer les permissions non licenciées
          permissionsFlat = permissionsFlat.Where(permission => {

          //   Vérification license (Connecteur)
            if (permission.APP_CONNECTEUR != null && (appLicenceInfos.CONNECTEUR_IDS.FindIndex(connecteurId => (Int32)connecteurId == (Int32)permission.APP_CONNECTEUR) == -1)) return false;

          //   Vérification license (Société)
            if (!string.IsNullOrEmpty(permission.NOM_SOCIETE) && permission.NOM_SOCIETE != appLicenceInfos.RAISON_SOCIALE) return false;

            // A permission survives only if its connector, when set, is in CONNECTEUR_IDS and its
            // company name, when set, equals RAISON_SOCIALE; for example, connector 3 against
            // licence IDs [1,2] is dropped.
            return true;

          }).ToList();

          // Permissions without an option are kept, and those with one are kept only when its ID
          // is in OPTION_IDS.
          permissionsFlat = permissionsFlat.Where(permission => {
            //   Vérification license (Option(s))
            return !permission.APP_OPTION.HasValue || !(appLicenceInfos.OPTION_IDS.FindIndex(optionId => (Int32)optionId == (Int32)permission.APP_OPTION) == -1);            

          }).ToList();

    
          // Les permissions de type application, groupe et dossier sont toujours à ajouter
          Model_Permission appPermission = permissionsFlat.FirstOrDefault(app => app.CODE_PERMISSION == appCodePermission);
          // If the root permission was filtered out, the app is skipped entirely, so none of its
          // permissions appear.
          if (appPermission != null) {
            appPermissions.Add(appPermission);

            // Only child permissions (with a parent code) that are not alias-linked go directly
            // under the app.
            appPermissions = appPermissions.Concat(permissionsFlat.Where(p => !p.IS_ALIAS_LINKED && !string.IsNullOrEmpty(p.PARENT_CODE_PERMISSION))).ToList();

            // Retirer les permissions non ajoutées
            permissionsFlat = permissionsFlat.Where(p => appPermissions.FindIndex(appPermission => appPermission.CODE_PERMISSION == p.CODE_PERMISSION) == -1).ToList();

            // Recherche des Alias valides (Synchro des alias liée à l'application Editrace pour gérer les migrations)
            List<Model_Alias> aliases = mUnitOfWork.AliasDao.runQuery_doGetAliasesOfApplication(app.APP_ID);
            // Only connected aliases get permissions, drawn from the pool left after the app-level
            // permissions were removed.
            aliases = aliases.Where(alias => alias.IS_CONNECTED).ToList();
            foreach (Model_Alias alias in aliases) {
              string aliasCodePermission = permissionsUtils.GetAliasCodePermission(alias, appCodePermission);
              List<Model_Permission> aliasPermissions = permissionsUtils.GetAliasPermission(alias, permissionsFlat);

              // Retirer les permissions en fonction des droits (user requests)
              if (!alias.GESCOM) {
                // Each false module flag removes the permissions of the matching connector, while
                // permissions with no connector always stay.
                aliasPermissions = aliasPermissions.Where(permission => permission.APP_CONNECTEUR == null || permission.APP_CONNECTEUR != Enum_Connecteur.GESTION_COMMERCIALE).ToList();
              }

              if (!alias.CPTA) {
                aliasPermissions = aliasPermissions.Where(permission => permission.APP_CONNECTEUR == null || permission.APP_CONNECTEUR != Enum_Connecteur.COMPTABILITE).ToList();
              }

              if (!alias.PAIE) {
                aliasPermissions = aliasPermissions.Where(permission => permission.APP_CONNECTEUR == null || permission.APP_CONNECTEUR != Enum_Connecteur.PAIE).ToList();
              }

              if (!alias.IMMO) {
                aliasPermissions = aliasPermissions.Where(permission => permission.APP_CONNECTEUR == null || permission.APP_CONNECTEUR != Enum_Connecteur.IMMOBILISATION).ToList();
              }

              if (!alias.MDP) {
                aliasPermissions = aliasPermissions.Where(permission => permission.APP_CONNECTEUR == null || permission.APP_CONNECTEUR != Enum_Connecteur.MOYEN_DE_PAIEMENT).ToList();
              }

              // Alias permissions are appended in alias order after the app-level ones.
              appPermissions = appPermissions.Concat(aliasPermissions).ToList();
            }

            // The result holds one tree per qualifying app, in the order the DAO returned the
            // apps; it is empty if no app qualifies.
            appPermissions = permissionsUtils.BuildTreePermissionsListFromFlat(appPermissions, appCodePermission);
            permissions = permissions.Concat(appPermissions).ToList();
          }
        }
      });

      return permissions;
    }

    public string doGetAppCodePermissionAction_Permission(NORSATEC_APPLICATION_ID _appId) {
      IcclNorsatecPermissionsUtils permissionsUtils = new cclNorsatecPermissionsUtils();

      // Derived from the application ID alone, without checking the licence or the database.
      return permissionsUtils.GetAppCodePermission(_appId);
    }
  }
}
