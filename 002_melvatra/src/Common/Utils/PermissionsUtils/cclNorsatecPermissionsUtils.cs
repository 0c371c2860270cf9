/*
 * Holds a fixed catalogue of permissions for each application and turns it into per-alias copies
 * and parent/child trees. A caller gets the catalogue entries for one application ID, and can link
 * them into a tree by their CODE_PERMISSION and PARENT_CODE_PERMISSION codes or flatten a tree
 * back into a list. For an alias, it makes one alias node under the application's root code and
 * copies each catalogue entry with the alias ID appended to its own code and to its parent code.
 * The tree and flatten methods change the CHILDS_PERMISSIONS of the objects they are given instead
 * of copying them.
 */
using System.Collections.Generic;
using System.Linq;
using melvatra.Common.Models;
using melvatra.Common.Utils.StringHelper;

namespace melvatra.Common.Utils.PermissionsUtils {
    /// <summary>
    /// Every public operation is an explicit interface member, so callers reach it only through an
    /// IcclNorsatecPermissionsUtils reference. Calls between members cast this to the interface for
    /// the same reason.
    /// </summary>
    public class cclNorsatecPermissionsUtils : IcclNorsatecPermissionsUtils {
        /// <summary>
        /// Used only to turn the alias root permission code into a slug in GetAliasCodePermission.
        /// The copies made by CreatePermissionsFromAlias use plain string interpolation instead.
        /// </summary>
        private readonly IStringHelper mStringHelper;
        /// <summary>
        /// Creates its own StringHelper, so the instance needs no injected dependencies.
        /// </summary>
        public cclNorsatecPermissionsUtils() {
            this.mStringHelper = new StringHelper.StringHelper();
        }

        /// <summary>
        /// Rebuilds the whole catalogue on every call, then keeps only the entries whose APP_ID
        /// equals _appId. Callers get fresh objects each time and can change them, for example
        /// through BuildTreePermissionsListFromFlat, without touching later results. CADMIN, or any
        /// ID with no entries here, gives an empty list.
        /// </summary>
        List<Model_Permission> IcclNorsatecPermissionsUtils.doGetCoreAppPermissions(NORSATEC_APPLICATION_ID _appId) {
            // Entries are grouped by application, and each parent comes before its children. Each
            // application's root entry has PARENT_CODE_PERMISSION null and IS_ALIAS_LINKED false.
            // Every other entry points at a parent code and is alias-linked. ALIAS_ID is -1
            // throughout, which marks a catalogue entry, while alias copies carry the alias's real
            // ID.
            var coreAppPermissionsList = new List<Model_Permission> {
                new Model_Permission {
                    // A root code must equal the string that GetAppCodePermission returns for the
                    // same APP_ID. GetAliasPermission relies on that match to leave the root out
                    // of the alias copies and to hang the alias node under it.
                    CODE_PERMISSION = "edireport",
                    LIBELLE="EdiReport",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = false,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    PARENT_CODE_PERMISSION = null,
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-actions-company",
                    LIBELLE="Autoriser les actions sur la société",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    PARENT_CODE_PERMISSION = "edireport",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-dashboard",
                    LIBELLE="Autoriser onglet Dashboard",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    PARENT_CODE_PERMISSION = "edireport",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-gcom",
                    LIBELLE="Autoriser la vue sur la Gestion commerciale",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    APP_CONNECTEUR = Enum_Connecteur.GESTION_COMMERCIALE,
                    PARENT_CODE_PERMISSION = "edireport",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-gcom-structures",
                    LIBELLE="Autoriser onglet Structures",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    APP_CONNECTEUR = Enum_Connecteur.GESTION_COMMERCIALE,
                    PARENT_CODE_PERMISSION = "edireport-gcom",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-gcom-mouvements",
                    LIBELLE="Autoriser onglet Mouvements",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    APP_CONNECTEUR = Enum_Connecteur.GESTION_COMMERCIALE,
                    PARENT_CODE_PERMISSION = "edireport-gcom",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-gcom-situation",
                    LIBELLE="Autoriser onglet Situation",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    APP_CONNECTEUR = Enum_Connecteur.GESTION_COMMERCIALE,
                    PARENT_CODE_PERMISSION = "edireport-gcom",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-cpta",
                    LIBELLE="Autoriser la vue sur la Comptabilité",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    APP_CONNECTEUR = Enum_Connecteur.COMPTABILITE,
                    PARENT_CODE_PERMISSION = "edireport",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-cpta-structures",
                    LIBELLE="Autoriser onglet Structures",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    APP_CONNECTEUR = Enum_Connecteur.COMPTABILITE,
                    PARENT_CODE_PERMISSION = "edireport-cpta",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-cpta-mouvements",
                    LIBELLE="Autoriser onglet Mouvements",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    APP_CONNECTEUR = Enum_Connecteur.COMPTABILITE,
                    PARENT_CODE_PERMISSION = "edireport-cpta",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-cpta-situation",
                    LIBELLE="Autoriser onglet Situation",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    APP_CONNECTEUR = Enum_Connecteur.COMPTABILITE,
                    PARENT_CODE_PERMISSION = "edireport-cpta",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-cpta-finance",
                    LIBELLE="Autoriser onglet Finance",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    APP_CONNECTEUR = Enum_Connecteur.COMPTABILITE,
                    PARENT_CODE_PERMISSION = "edireport-cpta",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-paie",
                    LIBELLE="Autoriser la vue sur la Paie",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    APP_CONNECTEUR = Enum_Connecteur.PAIE,
                    PARENT_CODE_PERMISSION = "edireport",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-paie-structures",
                    LIBELLE="Autoriser onglet Structures",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    APP_CONNECTEUR = Enum_Connecteur.PAIE,
                    PARENT_CODE_PERMISSION = "edireport-paie",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-paie-mouvements",
                    LIBELLE="Autoriser onglet Mouvements",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    APP_CONNECTEUR = Enum_Connecteur.PAIE,
                    PARENT_CODE_PERMISSION = "edireport-paie",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-bibliotheque",
                    LIBELLE="Autoriser onglet Bibliothèque",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    PARENT_CODE_PERMISSION = "edireport",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-automate",
                    LIBELLE="Autoriser onglet Automate",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    APP_OPTION = Enum_Option.AUTOMATE,
                    PARENT_CODE_PERMISSION = "edireport",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-caurishub",
                    LIBELLE="Autoriser module NorsatecHub",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    APP_OPTION = Enum_Option.NORSATEC_HUB,
                    PARENT_CODE_PERMISSION = "edireport",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-liaisonsql",
                    LIBELLE="Autoriser consultation Liaison SQL",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    PARENT_CODE_PERMISSION = "edireport",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-liaisonsql-conception",
                    LIBELLE="Autoriser conception Liaison SQL",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    PARENT_CODE_PERMISSION = "edireport",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-univers",
                    LIBELLE=" Autoriser onglet Univers [Consultation]",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    PARENT_CODE_PERMISSION = "edireport",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-univers-dashboard",
                    LIBELLE="Vues issues de l'onglet Dashboard",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    PARENT_CODE_PERMISSION = "edireport-univers",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-univers-gcom",
                    LIBELLE="Vues issues de l'onglet GCOM",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    PARENT_CODE_PERMISSION = "edireport-univers",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-univers-gcom-structures",
                    LIBELLE="Vues issues de l'onglet Structures - GCOM",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    PARENT_CODE_PERMISSION = "edireport-univers-gcom",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-univers-gcom-mouvements",
                    LIBELLE="Vues issues de l'onglet Mouvements - GCOM",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    PARENT_CODE_PERMISSION = "edireport-univers-gcom",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-univers-gcom-situation",
                    LIBELLE="Vues issues de l'onglet Situation - GCOM",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    PARENT_CODE_PERMISSION = "edireport-univers-gcom",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-univers-cpta",
                    LIBELLE="Vues issues de l'onglet CPTA",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    PARENT_CODE_PERMISSION = "edireport-univers",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-univers-cpta-structures",
                    LIBELLE="Vues issues de l'onglet Structures - CPTA",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    PARENT_CODE_PERMISSION = "edireport-univers-cpta",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-univers-cpta-mouvements",
                    LIBELLE="Vues issues de l'onglet Mouvements - CPTA",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    PARENT_CODE_PERMISSION = "edireport-univers-cpta",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edireport-univers-cpta-situation",
                    LIBELLE="Vues issues de l'onglet Situation - CPTA",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIREPORT,
                    PARENT_CODE_PERMISSION = "edireport-univers-cpta",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edisauv",
                    LIBELLE="EdiSauv",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = false,
                    APP_ID = NORSATEC_APPLICATION_ID.EDISAUV,
                    PARENT_CODE_PERMISSION = null,
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edisauv-save",
                    LIBELLE="Autoriser la planification",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDISAUV,
                    PARENT_CODE_PERMISSION = "edisauv",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edisauv-download",
                    LIBELLE="Autoriser le téléchargement",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDISAUV,
                    PARENT_CODE_PERMISSION = "edisauv",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edisauv-externalize",
                    LIBELLE="Autoriser l'externalisation",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDISAUV,
                    APP_OPTION = Enum_Option.EXTERNALISATION_FTP,
                    PARENT_CODE_PERMISSION = "edisauv",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "editrace",
                    LIBELLE="EdiTrace",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = false,
                    APP_ID = NORSATEC_APPLICATION_ID.EDITRACE,
                    PARENT_CODE_PERMISSION = null,
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "editrace-actions-company",
                    LIBELLE="Autoriser les actions sur la société",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDITRACE,
                    PARENT_CODE_PERMISSION = "editrace",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "editrace-dashboard",
                    LIBELLE="Autoriser onglet Dashboard",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDITRACE,
                    PARENT_CODE_PERMISSION = "editrace",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "editrace-alerte-automate",
                    LIBELLE="Autoriser onglet Alerte - Automate",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDITRACE,
                    PARENT_CODE_PERMISSION = "editrace",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "editrace-bibliotheque",
                    LIBELLE="Autoriser onglet Bibliothèque",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDITRACE,
                    PARENT_CODE_PERMISSION = "editrace",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "editrace-gcom",
                    LIBELLE="Autoriser vue sur données historisées GCOM",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDITRACE,
                    APP_CONNECTEUR = Enum_Connecteur.GESTION_COMMERCIALE,
                    PARENT_CODE_PERMISSION = "editrace",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "editrace-gcom-structures",
                    LIBELLE="Autoriser données de structures",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDITRACE,
                    APP_CONNECTEUR = Enum_Connecteur.GESTION_COMMERCIALE,
                    PARENT_CODE_PERMISSION = "editrace-gcom",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "editrace-gcom-autres",
                    LIBELLE="Autoriser mouvements et autres transactions",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDITRACE,
                    APP_CONNECTEUR = Enum_Connecteur.GESTION_COMMERCIALE,
                    PARENT_CODE_PERMISSION = "editrace-gcom",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "editrace-cpta",
                    LIBELLE="Autoriser vue sur données historisées CPTA",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDITRACE,
                    APP_CONNECTEUR = Enum_Connecteur.COMPTABILITE,
                    PARENT_CODE_PERMISSION = "editrace",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "editrace-cpta-structures",
                    LIBELLE="Autoriser données de structures",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDITRACE,
                    APP_CONNECTEUR = Enum_Connecteur.COMPTABILITE,
                    PARENT_CODE_PERMISSION = "editrace-cpta",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "editrace-cpta-autres",
                    LIBELLE="Autoriser mouvements et autres transactions",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDITRACE,
                    APP_CONNECTEUR = Enum_Connecteur.COMPTABILITE,
                    PARENT_CODE_PERMISSION = "editrace-cpta",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "editrace-immo",
                    LIBELLE="Autoriser vue sur données historisées IMMO",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDITRACE,
                    APP_CONNECTEUR = Enum_Connecteur.IMMOBILISATION,
                    PARENT_CODE_PERMISSION = "editrace",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "editrace-immo-structures",
                    LIBELLE="Autoriser données de structures",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDITRACE,
                    APP_CONNECTEUR = Enum_Connecteur.IMMOBILISATION,
                    PARENT_CODE_PERMISSION = "editrace-immo",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "editrace-immo-autres",
                    LIBELLE="Autoriser mouvements et autres transactions",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDITRACE,
                    APP_CONNECTEUR = Enum_Connecteur.IMMOBILISATION,
                    PARENT_CODE_PERMISSION = "editrace-immo",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "editrace-mdp",
                    LIBELLE="Autoriser vue sur données historisées MDP",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDITRACE,
                    APP_CONNECTEUR = Enum_Connecteur.MOYEN_DE_PAIEMENT,
                    PARENT_CODE_PERMISSION = "editrace",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "editrace-mdp-structures",
                    LIBELLE="Autoriser données de structures",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDITRACE,
                    APP_CONNECTEUR = Enum_Connecteur.MOYEN_DE_PAIEMENT,
                    PARENT_CODE_PERMISSION = "editrace-mdp",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "editrace-mdp-autres",
                    LIBELLE="Autoriser mouvements et autres transactions",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDITRACE,
                    APP_CONNECTEUR = Enum_Connecteur.MOYEN_DE_PAIEMENT,
                    PARENT_CODE_PERMISSION = "editrace-mdp",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "editrace-paie",
                    LIBELLE="Autoriser vue sur données historisées PAIE",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDITRACE,
                    APP_CONNECTEUR = Enum_Connecteur.PAIE,
                    PARENT_CODE_PERMISSION = "editrace",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "editrace-paie-structures",
                    LIBELLE="Autoriser données de structures",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDITRACE,
                    APP_CONNECTEUR = Enum_Connecteur.PAIE,
                    PARENT_CODE_PERMISSION = "editrace-paie",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "editrace-paie-autres",
                    LIBELLE="Autoriser mouvements et autres transactions",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDITRACE,
                    APP_CONNECTEUR = Enum_Connecteur.PAIE,
                    PARENT_CODE_PERMISSION = "editrace-paie",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edivirement",
                    LIBELLE="EdiVirement",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = false,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIVIREMENT,
                    PARENT_CODE_PERMISSION = null,
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edivirement-actions-company",
                    LIBELLE="Autoriser les actions sur la société",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIVIREMENT,
                    PARENT_CODE_PERMISSION = "edivirement",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edivirement-configuration",
                    LIBELLE="Autoriser le volet Configuration",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIVIREMENT,
                    PARENT_CODE_PERMISSION = "edivirement",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edivirement-configuration-edit",
                    LIBELLE="Modifier la configuration",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIVIREMENT,
                    PARENT_CODE_PERMISSION = "edivirement-configuration",
                    ALIAS_ID = -1,
                },
                new Model_Permission {
                    CODE_PERMISSION = "edivirement-configuration-anonymous",
                    LIBELLE="Rendre anonyme les données",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIVIREMENT,
                    PARENT_CODE_PERMISSION = "edivirement-configuration",
                    ALIAS_ID = -1,
                },
                 new Model_Permission {
                    CODE_PERMISSION = "edivirement-generation",
                    LIBELLE="Autoriser le volet Génération",
                    IS_CORE_PERMISSION = true, 
                    IS_ALIAS_LINKED = true,
                    APP_ID = NORSATEC_APPLICATION_ID.EDIVIREMENT,
                    PARENT_CODE_PERMISSION = "edivirement",
                    ALIAS_ID = -1,
                },
            };

            // The filter is by APP_ID only, so entries keep the list's parent-before-child order.
            // For EDISAUV the result is edisauv, edisauv-save, edisauv-download and
            // edisauv-externalize.
            return coreAppPermissionsList.Where( p => p.APP_ID == _appId).ToList();
        }

        /// <summary>
        /// Builds the code of the alias node that sits under an application's root. For application
        /// code "edireport" and alias ID 12, the text passed to GenerateSlug is "edireport-12".
        /// </summary>
        string IcclNorsatecPermissionsUtils.GetAliasCodePermission(Model_Alias alias, string appCodePermission) {
            // The alias's direct child copies get PARENT_CODE_PERMISSION "{appCode}-{ID}" without
            // slugging. That is the same text given to GenerateSlug here. A null appCodePermission
            // interpolates as empty, giving "-12".
            return mStringHelper.GenerateSlug( $"{appCodePermission}-{alias.ID}" );
        }

        /// <summary>
        /// Maps an application ID to the code of its root permission. These codes are the same
        /// strings as the catalogue's root CODE_PERMISSION values.
        /// </summary>
        string IcclNorsatecPermissionsUtils.GetAppCodePermission(NORSATEC_APPLICATION_ID _appId) {
            switch (_appId) {
                // CADMIN has a code here but no entries in doGetCoreAppPermissions.
                case NORSATEC_APPLICATION_ID.CADMIN:
                    return "console";
                case NORSATEC_APPLICATION_ID.EDIREPORT:
                    return "edireport";
                case NORSATEC_APPLICATION_ID.EDITRACE:
                    return "editrace";
                case NORSATEC_APPLICATION_ID.EDIVIREMENT:
                    return "edivirement";
                case NORSATEC_APPLICATION_ID.EDISAUV:
                    return "edisauv";
                // Any unlisted ID gives null. In GetAliasPermission, a null code then filters
                // nothing out, and the alias node's parent becomes null.
                default: return null;
            }
        }

        /// <summary>
        /// Walks the tree depth-first and puts each node before its descendants. For edireport →
        /// [gcom → [gcom-structures], cpta], the result is edireport, gcom, gcom-structures, cpta.
        /// The same objects are returned, not copies. A null list, or a null element in it, throws
        /// when ForEach or CHILDS_PERMISSIONS is reached.
        /// </summary>
        List<Model_Permission> IcclNorsatecPermissionsUtils.GetFlatPermissionsListFromTree(List<Model_Permission> permissions) {
            // The lambda below assigns this captured variable again after each Concat. That works
            // because only the output list is replaced, never the input list being iterated.
            var flatPermissionsList = new List<Model_Permission>();
            permissions.ForEach(x=> {
                // Reads the children before clearing them, so the recursion still has the subtree
                // to walk.
                var childPermissions = x.CHILDS_PERMISSIONS;
                // Every node in the output ends up with an empty child list rather than null. This
                // changes the caller's tree in place, so the input tree is taken apart by this
                // call.
                x.CHILDS_PERMISSIONS = new List<Model_Permission>();
                flatPermissionsList.Add(x);
                // Leaves whose child list is null are added and not descended into.
                if (childPermissions != null) {
                    // Concat followed by ToList copies the output so far each time, so the
                    // children's pre-order block follows its parent before the next sibling is
                    // handled.
                    flatPermissionsList = flatPermissionsList.Concat(
                        ((IcclNorsatecPermissionsUtils)this).GetFlatPermissionsListFromTree(childPermissions)).ToList();
                }
            });
            // Returns an empty list for an empty input.
            return flatPermissionsList;
        }

        /// <summary>
        /// Picks the entries whose own code equals parentCodePermission as roots, and fills their
        /// CHILDS_PERMISSIONS with the entries that name them as parent, recursively. The objects
        /// in permissions are changed in place. Passing "edireport" with the EDIREPORT catalogue
        /// gives one root whose children include actions-company, gcom, cpta and univers, in list
        /// order.
        /// </summary>
        List<Model_Permission> IcclNorsatecPermissionsUtils.BuildTreePermissionsListFromFlat(List<Model_Permission> permissions, string parentCodePermission) {
            // Matching is by CODE_PERMISSION, not by PARENT_CODE_PERMISSION, so the result holds
            // the named node itself. If no entry has that code, the result is empty and nothing is
            // linked. If two entries share the code, each becomes a root.
            var parentPermissionsList = permissions.Where( p => p.CODE_PERMISSION == parentCodePermission).ToList();
            // Each root gets its own list of children. The child objects themselves are shared
            // with the flat input list.
            parentPermissionsList.ForEach(parentPermission=> {
                parentPermission.CHILDS_PERMISSIONS = _BuildTreeChildPermissionsListFromFlat(permissions, 
                                                            parentPermission.CODE_PERMISSION);
            });
            // Only the roots are returned. Entries that cannot be reached from them keep whatever
            // CHILDS_PERMISSIONS they had before.
            return parentPermissionsList;
        }

        /// <summary>
        /// Gathers the direct children of one code and recurses into each one. Every level scans
        /// the whole flat list, so the cost grows with the number of entries times the number of
        /// nodes. A parent chain that loops back on itself recurses without end.
        /// </summary>
        private List<Model_Permission> _BuildTreeChildPermissionsListFromFlat(List<Model_Permission> permissions, string parentCodePermission) {
            // A leaf gets an empty list from Where and ToList, never null. After the build, every
            // node in the tree has a non-null CHILDS_PERMISSIONS.
            var childPermissions = permissions.Where(p => p.PARENT_CODE_PERMISSION == parentCodePermission).ToList();
            // If one child object sits under two matched roots, its CHILDS_PERMISSIONS is set
            // again, and the last assignment wins.
            childPermissions.ForEach(childPermission => {
                childPermission.CHILDS_PERMISSIONS = _BuildTreeChildPermissionsListFromFlat(permissions,
                                                            childPermission.CODE_PERMISSION);
            });
            // Children keep their order from the flat list.
            return childPermissions;
        }

        /// <summary>
        /// Produces the permission set for one alias. First comes an alias node under the
        /// application root. Then come copies of each given permission except the root, each with
        /// "-{alias.ID}" on its own code and its parent code. For EDISAUV with alias ID 5:
        /// "edisauv-save" becomes "edisauv-save-5", with parent "edisauv-5".
        /// </summary>
        List<Model_Permission> IcclNorsatecPermissionsUtils.GetAliasPermission(Model_Alias alias, List<Model_Permission> _norsatecAppPermissions) {
            // Uses the alias's APP_ID, not the APP_ID values of the given permissions. If these
            // differ, the root may not be filtered out below.
            var appCodePermission = ((IcclNorsatecPermissionsUtils)this).GetAppCodePermission( alias.APP_ID );
            // The alias node is labelled with the alias's NOM_BASE, is not a core permission, and
            // carries the real alias ID. It hangs under the bare application code, so in a tree
            // built from the root it sits between the root and the copied entries.
            var aliasPermission = new Model_Permission() {
                LIBELLE = alias.NOM_BASE,
                IS_ALIAS_LINKED = true,
                APP_ID = alias.APP_ID,
                IS_CORE_PERMISSION = false,
                CODE_PERMISSION = ((IcclNorsatecPermissionsUtils)this).GetAliasCodePermission(alias, appCodePermission),
                PARENT_CODE_PERMISSION = appCodePermission,
                ALIAS_ID = alias.ID,
            };
            // The alias node goes first, and copies follow in the order of
            // _norsatecAppPermissions.
            var newAliasPermissions = new List<Model_Permission>();
            newAliasPermissions.Add(aliasPermission);
            // The application root is skipped by matching its code, because the alias node takes
            // its place. A direct child of the root, whose parent is "edisauv", gets the parent
            // "edisauv-5", which ties it to the alias node.
            _norsatecAppPermissions.Where( permission => permission.CODE_PERMISSION != appCodePermission ).ToList().ForEach( aPermission => {
                // Each entry's own parent code is passed, so the copy keeps the same shape as the
                // catalogue tree. An entry that still has nested children is copied again together
                // with them. A list that holds both a parent with children and those same children
                // would give duplicate copies, so a flat list such as the one from
                // GetFlatPermissionsListFromTree fits here.
                var newPermissions = ((IcclNorsatecPermissionsUtils)this).CreatePermissionsFromAlias(alias, aPermission, aPermission.PARENT_CODE_PERMISSION);
                // Assigning the captured list again inside the lambda adds each entry's copies in
                // order. This costs a full copy of the list on every step.
                newAliasPermissions = newAliasPermissions.Concat(newPermissions).ToList();
            });
            // Returns a flat list. The copies' CHILDS_PERMISSIONS are empty, so
            // BuildTreePermissionsListFromFlat is needed to nest them again.
            return newAliasPermissions;
        }

        /// <summary>
        /// Copies one permission for an alias, then its nested children depth-first, and returns
        /// them all in one flat list. The code and parent code get "-{alias.ID}" added as plain
        /// text, without the slugging used for the alias node. The source permission is read but
        /// never changed.
        /// </summary>
        List<Model_Permission> IcclNorsatecPermissionsUtils.CreatePermissionsFromAlias(Model_Alias alias, Model_Permission permission, string parentCodePermission) {
            var newPermissions = new List<Model_Permission>();
            // IS_CORE_PERMISSION is not copied, so copies keep Model_Permission's default for it,
            // unlike the catalogue entries, which set it to true.
            var newPermission = new Model_Permission();
            // The alias ID replaces the catalogue's -1, which ties each copy to its alias.
            newPermission.ALIAS_ID = alias.ID;
            // For permission "editrace-gcom" and alias ID 7, the code is "editrace-gcom-7".
            newPermission.CODE_PERMISSION = $"{permission.CODE_PERMISSION}-{alias.ID}";
            newPermission.LIBELLE = permission.LIBELLE;
            newPermission.IS_ALIAS_LINKED = permission.IS_ALIAS_LINKED;
            newPermission.APP_ID = permission.APP_ID;
            newPermission.APP_CONNECTEUR = permission.APP_CONNECTEUR;
            newPermission.APP_OPTION = permission.APP_OPTION;
            // The parent gets the same suffix, so the link points at the parent's copy. A null
            // parentCodePermission gives "-7".
            newPermission.PARENT_CODE_PERMISSION = $"{parentCodePermission}-{alias.ID}";
            // The copy starts with no children, because the child copies are added to the returned
            // flat list rather than nested.
            newPermission.CHILDS_PERMISSIONS = new List<Model_Permission>();
            newPermissions.Add(newPermission);
            // A null or empty child list ends the recursion with just this one copy.
            if (permission.CHILDS_PERMISSIONS != null) {
                permission.CHILDS_PERMISSIONS.ForEach(aChildPermission => {
                    // Child copies are given the parent's original code, to which the recursive call
                    // appends the alias ID, so their parent is the parent's copy ("...-5").
                    newPermissions = newPermissions.Concat( ((IcclNorsatecPermissionsUtils)this).CreatePermissionsFromAlias(alias, aChildPermission, permission.CODE_PERMISSION) ).ToList();
                });
            }
            // The copy of this permission comes first, followed by each child's subtree in child
            // order.
            return newPermissions;
        }
    }
}
