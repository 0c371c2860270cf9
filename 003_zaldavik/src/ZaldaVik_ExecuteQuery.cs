/*
 * Installs, switches and inspects change-tracking triggers, functions, procedures and tables in a
 * SQL Server database, mostly by running SQL scripts embedded in this assembly. Most public
 * methods pass a resource name to runQuery, which loads the first matching embedded script and
 * runs it as one command on the caller's connection. The install methods check that a key table
 * exists, run a fixed list of scripts, then choose layout-dependent variants by probing columns.
 * Static trigger-name lists feed both the status readers, which report each name as ABSENT,
 * ENABLED or DISABLED, and the disable methods, which switch off every CC_Track trigger not
 * listed. The journal methods open their own connection from a connection string, and no state is
 * kept between calls.
 */
using melvatra.Common.Exceptions;
using melvatra.Utils;
using zaldavik.Utils;
using FluentEmail.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Resources;

namespace zaldavik
{
    /// <summary>
    /// Holds only static methods and no fields. The methods that take an IDbConnection only create
    /// commands on it and never open, close or dispose it. The caller therefore owns the connection
    /// and must open it before calling any method that runs a command. The parameters added are
    /// SqlParameter instances, so in practice the connection is a SqlConnection.
    /// </summary>
    public class ZaldaVik_ExecuteQuery
    {
        /// <summary>
        /// Runs one embedded script through runQuery. Like every wrapper here, it does nothing when
        /// no resource matches the name, and it throws a CustomInternalException with code 1003
        /// when the script fails.
        /// </summary>
        public static void runQuery_InfosLibresScript(IDbConnection aliasConnection)
        {
            runQuery(aliasConnection, "DbScripts.EditraceEnvQuery_createChampsLibres.sql");
        }


        /// <summary>
        /// Works like runQuery_InfosLibresScript with a different resource. The three variants are
        /// independent, and nothing in this code limits which of them a caller runs or fixes their
        /// order.
        /// </summary>
        public static void runQuery_InfosLibresScript_GCOM(IDbConnection aliasConnection)
        {
            runQuery(aliasConnection, "DbScripts.EditraceEnvQuery_createChampsLibres_GCOM.sql");
        }
        /// <summary>
        /// Another single-script wrapper. It shares the silent skip on a missing resource and the
        /// 1003 error on failure.
        /// </summary>
        public static void runQuery_InfosLibresScript_CPTA(IDbConnection aliasConnection)
        {
            runQuery(aliasConnection, "DbScripts.EditraceEnvQuery_createChampsLibres_CPTA.sql");
        }
        /// <summary>
        /// CreatingTables
        /// </summary>
        /// <param name="aliasConnection"></param>
        public static void runQuery_CreateHistoTables(IDbConnection aliasConnection)
        {
            // Runs the creation script for the history tables in one command. The script's content
            // decides what happens if the tables already exist, since no existence check is made
            // here.
            runQuery(aliasConnection, "DbScripts.EditraceEnvQuery_createHistoTables.sql");
        }

        /// <summary>
        /// PAIE counterpart of runQuery_CreateHistoTables. It uses a separate resource, so creating
        /// one set does not create the other.
        /// </summary>
        public static void runQuery_CreateHistoTables_PAIE(IDbConnection aliasConnection)
        {
            // Missing resources are skipped without error, so a renamed script makes this call a
            // silent no-op.
            runQuery(aliasConnection, "DbScripts.EditraceEnvQuery_createHistoTables_PAIE.sql");
        }

        /// <summary>
        /// Deletes our tracking tables
        /// </summary>
        /// <param name="aliasConnection"></param>
        public static void runQuery_DropHistoTables(IDbConnection aliasConnection)
        {
            // Runs the drop script for the history tables. No check is made first, so the outcome
            // on an already empty database depends on the script alone.
            runQuery(aliasConnection, "DbScripts.EditraceEnvQuery_dropHistoTables.sql");
        }

        /// <summary>
        /// PAIE counterpart of runQuery_DropHistoTables. It touches only what its own script names.
        /// </summary>
        public static void runQuery_DropHistoTables_PAIE(IDbConnection aliasConnection)
        {
            // Runs as its own command and its own batch, separate from the non-PAIE drop.
            runQuery(aliasConnection, "DbScripts.EditraceEnvQuery_dropHistoTables_PAIE.sql");
        }


        /// <summary>
        /// Functions
        /// </summary>
        /// <param name="aliasConnection"></param>
        public static void runQuery_CreateFunctions_ERP(IDbConnection aliasConnection)
        {

            // The drop script runs first, then the two definition scripts, each as a separate
            // command with no enclosing transaction. If one throws, runQuery raises code 1003, the
            // later scripts are skipped and the earlier ones stay applied.
            runQuery(aliasConnection, "Functions.ERP.EditraceFunctions_DROP_FUNCTIONS.sql");


            // These two definitions run only after the drop above has succeeded, because an
            // exception there ends the method before this line.
            runQuery(aliasConnection, "Functions.ERP.CC_DocumentHistory.sql");
            runQuery(aliasConnection, "Functions.ERP.CC_StatTransformationERP.sql");
        }

       

        /// <summary>
        /// Stored Procedures
        /// </summary>
        /// <param name="aliasConnection"></param>
        public static void runQuery_CreateStoredProcedure_ERP(IDbConnection aliasConnection)
        {
      
            // The same drop-then-define order as for the functions. The drop must succeed before
            // either procedure script runs.
            runQuery(aliasConnection, "StoredProcedure.ERP.EditraceStoredProcedure_ERP_DROP_SP.sql");

            // Both the OFF and the ON procedure scripts run for ERP. They are independent calls,
            // so a failure in the OFF script leaves the ON script not run.
            runQuery(aliasConnection, "StoredProcedure.ERP.EditraceStoredProcedure_ERP_CC_OFF_ALLMODULE.sql");
            runQuery(aliasConnection, "StoredProcedure.ERP.EditraceStoredProcedure_ERP_CC_ON_ALLMODULE.sql");
 
        }

        public static void runQuery_CreateStoredProcedure_PAIE(IDbConnection aliasConnection)
        {
      
            // The PAIE drop script runs before its single definition script.
            runQuery(aliasConnection, "StoredProcedure.PAIE.EditraceStoredProcedure_PAIE_DROP_SP.sql");

            // Only the OFF procedure script exists in this PAIE sequence. No ON counterpart is run
            // here.
            runQuery(aliasConnection, "StoredProcedure.PAIE.EditraceStoredProcedure_PAIE_CC_OFF_ALLMODULE.sql");
         

        }



        /// <summary>
        /// Disables, in one server-side batch, every trigger whose name starts with CC_Track and is
        /// not in listTriggers_ERP_ALL. Listed triggers are left in whatever state they are in, and
        /// nothing is ever enabled. Because the PAIE names are not in the ERP list, CC_Track
        /// triggers from the PAIE set are disabled by this call too.
        /// </summary>
        public static void disableNotUsedTriggers_CC_Track_ERP_ALL(IDbConnection aliasConnection)
        {
            using (IDbCommand queryCommand = aliasConnection.CreateCommand())
            {
                // The merged list repeats shared names such as CC_Track_COMPTEA_1234 once per
                // module. Repeats inside a NOT IN list change nothing.
                var triggers = listTriggers_ERP_ALL();
                // Each name is wrapped in single quotes and the results are joined by commas. For
                // example, the names CC_Track_A and CC_Track_B become 'CC_Track_A','CC_Track_B',
                // which is pasted straight into the NOT IN clause, so any name added to a list
                // must be a plain literal containing no quote.
                string tablesName = String.Join(",", triggers.Select(x => string.Format("'{0}'", x)).ToList());
                // The SELECT appends one ALTER TABLE statement per matching row to @SQL, using
                // OBJECT_NAME(parent_id) for the owning table. A trigger CC_Track_X on table F_X
                // adds ALTER TABLE [F_X] DISABLE TRIGGER CC_Track_X; to the batch. If no row
                // matches, @SQL stays empty and sp_executesql runs nothing.
                string stmt = @"DECLARE @SQL nvarchar(MAX) = ''
                                    SELECT @SQL = @SQL + 'ALTER TABLE [' + OBJECT_NAME(parent_id) + '] DISABLE TRIGGER ' + name + ';' 
                                    FROM sys.triggers
                                    WHERE name like 'CC_Track%' AND name NOT IN (" + tablesName + @")
                                    EXEC sp_executesql @SQL";
                queryCommand.CommandText = stmt;
                // No CommandTimeout is set here, so the provider default applies (30 seconds for
                // SqlCommand), whereas runQuery sets none at all.
                queryCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Same batch as the ERP version, but it keeps only the PAIE names enabled. Every other
        /// CC_Track trigger, including all the ERP-side ones, gets disabled by this call.
        /// </summary>
        public static void disableNotUsedTriggers_CC_Track_PAIE_ALL(IDbConnection aliasConnection)
        {
            using (IDbCommand queryCommand = aliasConnection.CreateCommand())
            {
                // Only the PAIE list is used, so the NOT IN clause excludes just those names.
                var triggers = listTriggers_PAIE_ALL();
                // Quoting and joining work the same as in the ERP version, and the same
                // plain-literal rule holds for the names.
                string tablesName = String.Join(",", triggers.Select(x => string.Format("'{0}'", x)).ToList());
                string stmt = @"DECLARE @SQL nvarchar(MAX) = ''
                                    SELECT @SQL = @SQL + 'ALTER TABLE [' + OBJECT_NAME(parent_id) + '] DISABLE TRIGGER ' + name + ';' 
                                    FROM sys.triggers
                                    WHERE name like 'CC_Track%' AND name NOT IN (" + tablesName + @")
                                    EXEC sp_executesql @SQL";
                queryCommand.CommandText = stmt;
                queryCommand.ExecuteNonQuery();
            }
        }

      


        /// <summary>
        /// Triggers
        /// </summary>
        /// <param name="aliasConnection"></param>
        /// 
        public static void installTriggers_ERP(IDbConnection aliasConnection)
        {
           
            // Installs the single ERP trigger script. Unlike the module installers, it checks for
            // no table first.
            runQuery(aliasConnection, "Triggers.ERP.EditraceTriggers_TRIGGER_CBUSERSESSION.sql");
        }

        public static void runQuery_EnableTriggers_ERP(IDbConnection aliasConnection)
        {
            // Runs one script to enable the ERP triggers. doGetTriggerStatus_ERP can confirm the
            // result name by name.
            runQuery(aliasConnection, "Triggers.ERP.EditraceTriggers_ENABLE_ERP_TRIGGERS.sql");
        }

        public static void runQuery_DisableTriggers_ERP(IDbConnection aliasConnection)
        {
            // The disable script for ERP. It is separate from
            // disableNotUsedTriggers_CC_Track_ERP_ALL, which disables only unlisted CC_Track
            // triggers.
            runQuery(aliasConnection, "Triggers.ERP.EditraceTriggers_DISABLE_ERP_TRIGGERS.sql");
        }

        public static void runQuery_DropTriggers_ERP(IDbConnection aliasConnection)
        {
            // Drops the ERP trigger through its script. Afterwards the status reader reports it as
            // ABSENT.
            runQuery(aliasConnection, "Triggers.ERP.EditraceTriggers_DROP_ERP_TRIGGERS.sql");
        }


        /// <summary>
        /// Runs the module's fixed trigger scripts in order, then calls
        /// installTriggers_AMBIGUOUS_GCOM for the triggers whose script depends on the table
        /// layout. A script failure throws from runQuery and stops the sequence, and the triggers
        /// created up to that point stay in place.
        /// </summary>
        public static void installTriggers_GCOM(IDbConnection aliasConnection)
        {
            // Precondition: F_DOCLIGNE must exist as a user table. Otherwise error 10010 is thrown
            // before any script runs, so a failed check leaves the database unchanged.
            if (doesTableExist(aliasConnection, "F_DOCLIGNE") == false)
            {
                throw new CustomInternalException(10010, EditraceEnvDaoErrorMessages.ERR_10010);
            }

            // Each script runs as its own command. A missing resource is skipped without error, so
            // a misspelt name in this list installs nothing and raises nothing.
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_ABOENTETE_1.sql");
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_ABOLIGNE_1.sql");
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_ABONNEMENT_1.sql");
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_ARTCLIENT_1.sql");
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_ARTCOMPTA_1.sql");
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_FAMCOMPTA_1.sql");
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_ARTFOURNISS_1.sql");
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_ARTICLE_1.sql");
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_ARTICLERESSOURCE_1.sql");
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_ARTSTOCK_1.sql");
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_BANQUE_124.sql");
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_TAXE_124.sql");
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_CREGLEMENT_1.sql");
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_REGLECH_1.sql");
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_DEPOT_1.sql");
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_FAMILLE_1.sql");
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_NOMENCLAT_1.sql");
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_RESSOURCEPROD_1.sql");
            // These shared-table scripts come from the GestionCommerciale folder. Other modules
            // run their own resources with the same file names from their own folders.
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_COMPTEG_1234.sql");
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_COMPTEGA_1234.sql");
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_JOURNAUX_1234.sql");
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_COMPTET_234.sql");

            // Runs last, so the layout-dependent variants are chosen only after every fixed script
            // has succeeded.
            installTriggers_AMBIGUOUS_GCOM(aliasConnection);
        }

        /// <summary>
        /// Chooses script variants by probing the live schema. The two F_COMPTEA checks are
        /// independent: if both columns exist both COMPTEA scripts run, and if neither exists
        /// neither does. The DO_NetAPayer check is a strict choice between two sets of six scripts.
        /// </summary>
        public static void installTriggers_AMBIGUOUS_GCOM(IDbConnection aliasConnection)
        {
            // doesColumnExist compares names without regard to case, so a column stored as
            // ca_datecreate also selects this script.
            if (doesColumnExist(aliasConnection, "F_COMPTEA", "CA_DateCreate") == true)
            {
                runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_COMPTEA_1234.sql");
            }

            // Not an else branch, so it is tested even when the previous check already installed a
            // COMPTEA script.
            if (doesColumnExist(aliasConnection, "F_COMPTEA", "cbCreation") == true)
            {
                runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_COMPTEA_V5_1234.sql");
            }

            // A missing DO_NetAPayer column selects the unsuffixed scripts. For example, a schema
            // whose F_DOCENTETE has DO_NetAPayer skips these six and runs the six _V5_ scripts
            // below instead.
            if (doesColumnExist(aliasConnection, "F_DOCENTETE", "DO_NetAPayer") == false)
            {
                runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_COLLABORATEUR_12.sql");
                runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_DOCENTETE_1.sql");
                runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_DOCLIGNE_1.sql");
                runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_DOCREGL_1.sql");
                runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_EPROTECTIONCIAL_1.sql");
                runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_PROTECTIONCIAL_1.sql");
            }
            else
            {
                // The V5 set runs in the same order as the unsuffixed set: COLLABORATEUR,
                // DOCENTETE, DOCLIGNE, DOCREGL, EPROTECTIONCIAL, PROTECTIONCIAL.
                runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_COLLABORATEUR_V5_12.sql");
                runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_DOCENTETE_V5_1.sql");
                runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_DOCLIGNE_V5_1.sql");
                runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_DOCREGL_V5_1.sql");
                runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_EPROTECTIONCIAL_V5_1.sql");
                runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_PROTECTIONCIAL_V5_1.sql");
            }
        }

        public static void runQuery_EnableTriggers_GCOM(IDbConnection aliasConnection)
        {
            // Enables the GCOM triggers through one script. doGetTriggerStatus_GCOM reports the
            // resulting state of each listed name.
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_ENABLE_GCOM_TRIGGERS.sql");
        }

        public static void runQuery_DisableTriggers_GCOM(IDbConnection aliasConnection)
        {
            // Disables the GCOM triggers through one script.
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_DISABLE_GCOM_TRIGGERS.sql");
        }

        public static void runQuery_DropTriggers_GCOM(IDbConnection aliasConnection)
        {
            // Drops the GCOM triggers through one script. A later status read shows the dropped
            // names as ABSENT.
            runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_DROP_GCOM_TRIGGERS.sql");
        }




        /// <summary>
        /// Runs the Generale scripts, then the Budgetaire ones, then the layout-dependent ones, all
        /// as separate commands without a transaction. Any failure stops the remaining scripts.
        /// </summary>
        public static void installTriggers_CPTA(IDbConnection aliasConnection)
        {
            // Precondition: F_ECRITUREC must exist, otherwise error 10011 is thrown before any
            // script runs.
            if (doesTableExist(aliasConnection, "F_ECRITUREC") == false)
            {
                throw new CustomInternalException(10011, EditraceEnvDaoErrorMessages.ERR_10011);
            }

            runQuery(aliasConnection, "Triggers.Comptabilite.Generale.EditraceTriggers_TRIGGER_COMPTEG_1234.sql");
            runQuery(aliasConnection, "Triggers.Comptabilite.Generale.EditraceTriggers_TRIGGER_COMPTER_2.sql");
            runQuery(aliasConnection, "Triggers.Comptabilite.Generale.EditraceTriggers_TRIGGER_COMPTET_234.sql");
            runQuery(aliasConnection, "Triggers.Comptabilite.Generale.EditraceTriggers_TRIGGER_DOSSIER_2.sql");
            runQuery(aliasConnection, "Triggers.Comptabilite.Generale.EditraceTriggers_TRIGGER_ECRITUREA_2.sql");
            runQuery(aliasConnection, "Triggers.Comptabilite.Generale.EditraceTriggers_TRIGGER_ECRITUREC_2.sql");
            runQuery(aliasConnection, "Triggers.Comptabilite.Generale.EditraceTriggers_TRIGGER_JOURNAUX_1234.sql");
            runQuery(aliasConnection, "Triggers.Comptabilite.Generale.EditraceTriggers_TRIGGER_TAXE_124.sql");
            runQuery(aliasConnection, "Triggers.Comptabilite.Generale.EditraceTriggers_TRIGGER_BANQUE_124.sql");
            runQuery(aliasConnection, "Triggers.Comptabilite.Generale.EditraceTriggers_TRIGGER_COMPTEGA_1234.sql");
            runQuery(aliasConnection, "Triggers.Comptabilite.Generale.EditraceTriggers_TRIGGER_JMOUV_2.sql");
            // The Budgetaire scripts follow the Generale ones in the same unguarded sequence, so a
            // Generale failure leaves them not installed.
            runQuery(aliasConnection, "Triggers.Comptabilite.Budgetaire.EditraceTriggers_TRIGGER_BUDGET_2.sql");
            runQuery(aliasConnection, "Triggers.Comptabilite.Budgetaire.EditraceTriggers_TRIGGER_COMPTEABUDGET_2.sql");
            runQuery(aliasConnection, "Triggers.Comptabilite.Budgetaire.EditraceTriggers_TRIGGER_COMPTEABUDGETG_2.sql");
            runQuery(aliasConnection, "Triggers.Comptabilite.Budgetaire.EditraceTriggers_TRIGGER_COMPTEGBUDGET_2.sql");
            runQuery(aliasConnection, "Triggers.Comptabilite.Budgetaire.EditraceTriggers_TRIGGER_COMPTEGBUDGETA_2.sql");
            runQuery(aliasConnection, "Triggers.Comptabilite.Budgetaire.EditraceTriggers_TRIGGER_EBUDGET_2.sql");

            // Called only after all fixed scripts have succeeded.
            installTriggers_AMBIGUOUS_CPTA(aliasConnection);

        }

        /// <summary>
        /// Makes the same three probes as the GCOM variant and reuses the GestionCommerciale
        /// COMPTEA scripts, but the DO_NetAPayer branch installs Comptabilite scripts. The
        /// COLLABORATEUR script runs first in the non-V5 branch and last in the V5 branch.
        /// </summary>
        public static void installTriggers_AMBIGUOUS_CPTA(IDbConnection aliasConnection)
        {
            if (doesColumnExist(aliasConnection, "F_COMPTEA", "CA_DateCreate") == true)
            {
                // The resource path points into the GestionCommerciale folder, so this runs the
                // same script that installTriggers_AMBIGUOUS_GCOM runs.
                runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_COMPTEA_1234.sql");
            }

            if (doesColumnExist(aliasConnection, "F_COMPTEA", "cbCreation") == true)
            {
                runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_COMPTEA_V5_1234.sql");
            }

            // An absent column selects the three unsuffixed Comptabilite scripts, and a present
            // one selects their V5 versions.
            if (doesColumnExist(aliasConnection, "F_DOCENTETE", "DO_NetAPayer") == false)
            {
                runQuery(aliasConnection, "Triggers.Comptabilite.Generale.EditraceTriggers_TRIGGER_COLLABORATEUR_12.sql");
                runQuery(aliasConnection, "Triggers.Comptabilite.Generale.EditraceTriggers_TRIGGER_PROTECTIONCPTA_2.sql");
                runQuery(aliasConnection, "Triggers.Comptabilite.Generale.EditraceTriggers_TRIGGER_EPROTECTIONCPTA_2.sql");
            }
            else
            {
                runQuery(aliasConnection, "Triggers.Comptabilite.Generale.EditraceTriggers_TRIGGER_PROTECTIONCPTA_V5_2.sql");
                runQuery(aliasConnection, "Triggers.Comptabilite.Generale.EditraceTriggers_TRIGGER_EPROTECTIONCPTA_V5_2.sql");
                runQuery(aliasConnection, "Triggers.Comptabilite.Generale.EditraceTriggers_TRIGGER_COLLABORATEUR_V5_12.sql");
            }
        }

        public static void runQuery_EnableTriggers_CPTA(IDbConnection aliasConnection)
        {
            // Enables the CPTA triggers through one script in the Comptabilite folder.
            runQuery(aliasConnection, "Triggers.Comptabilite.EditraceTriggers_ENABLE_CPTA_TRIGGERS.sql");
        }

        public static void runQuery_DisableTriggers_CPTA(IDbConnection aliasConnection)
        {
            // Disables the CPTA triggers through one script.
            runQuery(aliasConnection, "Triggers.Comptabilite.EditraceTriggers_DISABLE_CPTA_TRIGGERS.sql");
        }

        public static void runQuery_DropTriggers_CPTA(IDbConnection aliasConnection)
        {
            // Drops the CPTA triggers through one script.
            runQuery(aliasConnection, "Triggers.Comptabilite.EditraceTriggers_DROP_CPTA_TRIGGERS.sql");
        }




        /// <summary>
        /// Installs the Immobilisation scripts in order, then the layout-dependent ones. It shares
        /// the stop-on-first-failure behaviour of the other installers.
        /// </summary>
        public static void installTriggers_IMMO(IDbConnection aliasConnection)
        {
            // Precondition: F_IMMOBILISATION must exist, otherwise error 10012 is thrown before
            // anything runs.
            if (doesTableExist(aliasConnection, "F_IMMOBILISATION") == false)
            {
                throw new CustomInternalException(10012, EditraceEnvDaoErrorMessages.ERR_10012);
            }


            runQuery(aliasConnection, "Triggers.Immobilisation.EditraceTriggers_TRIGGER_DOTATION_3.sql");
            runQuery(aliasConnection, "Triggers.Immobilisation.EditraceTriggers_TRIGGER_FAMILLEIMMO_3.sql");
            runQuery(aliasConnection, "Triggers.Immobilisation.EditraceTriggers_TRIGGER_IMMOAMORT_3.sql");
            runQuery(aliasConnection, "Triggers.Immobilisation.EditraceTriggers_TRIGGER_IMMOANAL_3.sql");
            runQuery(aliasConnection, "Triggers.Immobilisation.EditraceTriggers_TRIGGER_IMMOBILISATION_3.sql");
            runQuery(aliasConnection, "Triggers.Immobilisation.EditraceTriggers_TRIGGER_IMMOSERIE_3.sql");
            // These shared-table scripts are Immobilisation resources, separate from the
            // same-named files in other module folders.
            runQuery(aliasConnection, "Triggers.Immobilisation.EditraceTriggers_TRIGGER_COMPTEG_1234.sql");
            runQuery(aliasConnection, "Triggers.Immobilisation.EditraceTriggers_TRIGGER_COMPTEGA_1234.sql");
            runQuery(aliasConnection, "Triggers.Immobilisation.EditraceTriggers_TRIGGER_COMPTET_234.sql");
            runQuery(aliasConnection, "Triggers.Immobilisation.EditraceTriggers_TRIGGER_JOURNAUX_1234.sql");

            installTriggers_AMBIGUOUS_IMMO(aliasConnection);

        }

        /// <summary>
        /// Makes the same COMPTEA probes as the other modules and reuses the GestionCommerciale
        /// scripts for them. The DO_NetAPayer probe then picks between the Immobilisation
        /// protection script pairs.
        /// </summary>
        public static void installTriggers_AMBIGUOUS_IMMO(IDbConnection aliasConnection)
        {
            if (doesColumnExist(aliasConnection, "F_COMPTEA", "CA_DateCreate") == true)
            {
                runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_COMPTEA_1234.sql");
            }

            if (doesColumnExist(aliasConnection, "F_COMPTEA", "cbCreation") == true)
            {
                runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_COMPTEA_V5_1234.sql");
            }

            // Without DO_NetAPayer the unsuffixed pair runs, and with it the V5 pair runs. Exactly
            // one pair is installed.
            if (doesColumnExist(aliasConnection, "F_DOCENTETE", "DO_NetAPayer") == false)
            {
                runQuery(aliasConnection, "Triggers.Immobilisation.EditraceTriggers_TRIGGER_EPROTECTIONIMMO_3.sql");
                runQuery(aliasConnection, "Triggers.Immobilisation.EditraceTriggers_TRIGGER_PROTECTIONIMMO_3.sql");
            }
            else
            {
                runQuery(aliasConnection, "Triggers.Immobilisation.EditraceTriggers_TRIGGER_EPROTECTIONIMMO_V5_3.sql");
                runQuery(aliasConnection, "Triggers.Immobilisation.EditraceTriggers_TRIGGER_PROTECTIONIMMO_V5_3.sql");
            }

        }

        public static void runQuery_EnableTriggers_IMMO(IDbConnection aliasConnection)
        {
            // Enables the IMMO triggers through one script.
            runQuery(aliasConnection, "Triggers.Immobilisation.EditraceTriggers_ENABLE_IMMO_TRIGGERS.sql");
        }

        public static void runQuery_DisableTriggers_IMMO(IDbConnection aliasConnection)
        {
            // Disables the IMMO triggers through one script.
            runQuery(aliasConnection, "Triggers.Immobilisation.EditraceTriggers_DISABLE_IMMO_TRIGGERS.sql");
        }

        public static void runQuery_DropTriggers_IMMO(IDbConnection aliasConnection)
        {
            // Drops the IMMO triggers through one script.
            runQuery(aliasConnection, "Triggers.Immobilisation.EditraceTriggers_DROP_IMMO_TRIGGERS.sql");
        }

        /// <summary>
        /// Runs three groups in order: Mdp, Tresorerie, then Commons. Each script is a separate
        /// command, so a failure leaves the earlier groups installed and skips the rest.
        /// </summary>
        public static void installTriggers_MDP(IDbConnection aliasConnection)
        {
            // Precondition: F_ECHEANCES must exist, otherwise error 10013 is thrown before any
            // script runs.
            if (doesTableExist(aliasConnection, "F_ECHEANCES") == false)
            {
                throw new CustomInternalException(10013, EditraceEnvDaoErrorMessages.ERR_10013);
            }

            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Mdp.EditraceTriggers_TRIGGER_ECHEANCES_4.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Mdp.EditraceTriggers_TRIGGER_ELOTS_4.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Mdp.EditraceTriggers_TRIGGER_ENTETES_4.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Mdp.EditraceTriggers_TRIGGER_ESCOMPTES_4.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Mdp.EditraceTriggers_TRIGGER_LECRITURES_4.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Mdp.EditraceTriggers_TRIGGER_LOTS_4.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Mdp.EditraceTriggers_TRIGGER_LRELEVELCR_4.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Mdp.EditraceTriggers_TRIGGER_MONTANTS_4.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Mdp.EditraceTriggers_TRIGGER_RELEVELCR_4.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Mdp.EditraceTriggers_TRIGGER_TREMISES_4.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Mdp.EditraceTriggers_TRIGGER_TSCHEMAS_4.sql");

            // The Tresorerie group runs only once every Mdp script has succeeded.
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Tresorerie.EditraceTriggers_TRIGGER_EMODELEAT_5.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Tresorerie.EditraceTriggers_TRIGGER_EREGROUPEMENT_5.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Tresorerie.EditraceTriggers_TRIGGER_EUNION_5.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Tresorerie.EditraceTriggers_TRIGGER_HISTOOPCVM_5.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Tresorerie.EditraceTriggers_TRIGGER_HISTOTAUXREFERENCE_5.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Tresorerie.EditraceTriggers_TRIGGER_HISTOVENTEOPCVM_5.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Tresorerie.EditraceTriggers_TRIGGER_MODELEAT_5.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Tresorerie.EditraceTriggers_TRIGGER_NATFINANCEMENT_5.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Tresorerie.EditraceTriggers_TRIGGER_NATPLACEMENT_5.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Tresorerie.EditraceTriggers_TRIGGER_OPCVM_5.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Tresorerie.EditraceTriggers_TRIGGER_OPCVMEBANQUE_5.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Tresorerie.EditraceTriggers_TRIGGER_OPFINANCEMENT_5.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Tresorerie.EditraceTriggers_TRIGGER_OPPLACEMENT_5.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Tresorerie.EditraceTriggers_TRIGGER_PREVTRESO_5.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Tresorerie.EditraceTriggers_TRIGGER_REGROUPEMENT_5.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Tresorerie.EditraceTriggers_TRIGGER_TAUXREFERENCE_5.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Tresorerie.EditraceTriggers_TRIGGER_TRANSACTIONOPCVM_5.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Tresorerie.EditraceTriggers_TRIGGER_UNION_5.sql");

            // The Commons scripts for the shared tables come from their own folder under
            // MoyenDePaiement.
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Commons.EditraceTriggers_TRIGGER_BANQUE_124.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Commons.EditraceTriggers_TRIGGER_COMPTEG_1234.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Commons.EditraceTriggers_TRIGGER_COMPTEGA_1234.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Commons.EditraceTriggers_TRIGGER_COMPTET_234.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Commons.EditraceTriggers_TRIGGER_JOURNAUX_1234.sql");
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.Commons.EditraceTriggers_TRIGGER_TAXE_124.sql");

            installTriggers_AMBIGUOUS_MDP(aliasConnection);

        }

        /// <summary>
        /// Makes the same COMPTEA probes as the other modules. The DO_NetAPayer test is written
        /// with == true first, but the split is the same: V5 scripts when the column exists,
        /// unsuffixed scripts when it does not.
        /// </summary>
        public static void installTriggers_AMBIGUOUS_MDP(IDbConnection aliasConnection)
        {
            if (doesColumnExist(aliasConnection, "F_COMPTEA", "CA_DateCreate") == true)
            {
                runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_COMPTEA_1234.sql");
            }

            if (doesColumnExist(aliasConnection, "F_COMPTEA", "cbCreation") == true)
            {
                runQuery(aliasConnection, "Triggers.GestionCommerciale.EditraceTriggers_TRIGGER_COMPTEA_V5_1234.sql");
            }

            // A present column selects the V5 protection pair, and an absent column selects the
            // plain pair in the else branch.
            if (doesColumnExist(aliasConnection, "F_DOCENTETE", "DO_NetAPayer") == true)
            {
                runQuery(aliasConnection, "Triggers.MoyenDePaiement.Mdp.EditraceTriggers_TRIGGER_EPROTECTIONTRES_V5_4.sql");
                runQuery(aliasConnection, "Triggers.MoyenDePaiement.Mdp.EditraceTriggers_TRIGGER_PROTECTIONTRES_V5_4.sql");
            }
            else
            {
                runQuery(aliasConnection, "Triggers.MoyenDePaiement.Mdp.EditraceTriggers_TRIGGER_EPROTECTIONTRES_4.sql");
                runQuery(aliasConnection, "Triggers.MoyenDePaiement.Mdp.EditraceTriggers_TRIGGER_PROTECTIONTRES_4.sql");
            }
        }

        public static void runQuery_EnableTriggers_MDP(IDbConnection aliasConnection)
        {
            // Enables the MDP triggers through one script.
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.EditraceTriggers_ENABLE_MDP_TRIGGERS.sql");
        }

        public static void runQuery_DisableTriggers_MDP(IDbConnection aliasConnection)
        {
            // Disables the MDP triggers through one script.
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.EditraceTriggers_DISABLE_MDP_TRIGGERS.sql");
        }

        public static void runQuery_DropTriggers_MDP(IDbConnection aliasConnection)
        {
            // Drops the MDP triggers through one script.
            runQuery(aliasConnection, "Triggers.MoyenDePaiement.EditraceTriggers_DROP_MDP_TRIGGERS.sql");
        }


        /// <summary>
        /// Unlike the other module installers, no table check comes before these scripts, and no
        /// layout-dependent variants follow. The scripts run in listed order in three groups: base,
        /// Formation, then Gestion_Analytique.
        /// </summary>
        public static void installTriggers_PAIE(IDbConnection aliasConnection)
        {
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_BNSSAL.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_HST_CONTRAT.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_ECR.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_HST_ETABLISSEMENT.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_GHR.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_GHRSAL.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_HST_AFFECTATION.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_HST_DADSU.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_HST_FAMILLE.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_HST_INFOSSOCIETE.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_INFOBANQUE.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_MOD.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_PAI.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_RUB.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_AMORTIS.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_CST.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_CUMSAL.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_EVT_PRET.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_PRET.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_SAL.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_VALEURSGHRSAL.sql");


            // These scripts continue the base group. They run only if every script above
            // succeeded.
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_ALRT.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_ARRET.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_COTSAL.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_ENF.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_HST_NATIONALITE.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_HST_SALAIRE.sql");
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_TRIGGER_HST_SECU.sql");
            

            // The Formation scripts come from their own subfolder and run after the whole base
            // group.
            runQuery(aliasConnection, "Triggers.Paie.Formation.EditraceTriggers_TRIGGER_FORMATION.sql");
            runQuery(aliasConnection, "Triggers.Paie.Formation.EditraceTriggers_TRIGGER_ORGFOR.sql");
            runQuery(aliasConnection, "Triggers.Paie.Formation.EditraceTriggers_TRIGGER_PARCAL.sql");
            runQuery(aliasConnection, "Triggers.Paie.Formation.EditraceTriggers_TRIGGER_PARFOR_ETA.sql");
            runQuery(aliasConnection, "Triggers.Paie.Formation.EditraceTriggers_TRIGGER_PARFOR_PER.sql");
            runQuery(aliasConnection, "Triggers.Paie.Formation.EditraceTriggers_TRIGGER_PARFOR_PG.sql");
            runQuery(aliasConnection, "Triggers.Paie.Formation.EditraceTriggers_TRIGGER_PARTICIPANT.sql");
            runQuery(aliasConnection, "Triggers.Paie.Formation.EditraceTriggers_TRIGGER_STAGE.sql");

            // The Gestion_Analytique scripts run last. A failure here leaves every earlier PAIE
            // trigger installed.
            runQuery(aliasConnection, "Triggers.Paie.Gestion_Analytique.EditraceTriggers_TRIGGER_ANA.sql");
            runQuery(aliasConnection, "Triggers.Paie.Gestion_Analytique.EditraceTriggers_TRIGGER_AXE.sql");
            runQuery(aliasConnection, "Triggers.Paie.Gestion_Analytique.EditraceTriggers_TRIGGER_CPA.sql");
            runQuery(aliasConnection, "Triggers.Paie.Gestion_Analytique.EditraceTriggers_TRIGGER_HVAN.sql");
            runQuery(aliasConnection, "Triggers.Paie.Gestion_Analytique.EditraceTriggers_TRIGGER_VAN.sql");
          

        }

       
        public static void runQuery_EnableTriggers_PAIE(IDbConnection aliasConnection)
        {
            // Enables the PAIE triggers through one script.
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_ENABLE_PAIE_TRIGGERS.sql");
        }

        public static void runQuery_DisableTriggers_PAIE(IDbConnection aliasConnection)
        {
            // Disables the PAIE triggers through one script.
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_DISABLE_PAIE_TRIGGERS.sql");
        }

        public static void runQuery_DropTriggers_PAIE(IDbConnection aliasConnection)
        {
            // Drops the PAIE triggers through one script.
            runQuery(aliasConnection, "Triggers.Paie.EditraceTriggers_DROP_PAIE_TRIGGERS.sql");
        }


        /// <summary>
        /// Concatenates the five ERP-side lists, in a fixed order, into a new list. Names shared
        /// between modules appear more than once, which is harmless for the NOT IN filter that
        /// consumes this list but would break any caller that adds the entries to a dictionary.
        /// </summary>
        public static IList<string> listTriggers_ERP_ALL()
        {
            List<string> triggers = new List<string>();
            triggers.AddRange(listTriggers_ERP());
            triggers.AddRange(listTriggers_GCOM());
            triggers.AddRange(listTriggers_CPTA());
            triggers.AddRange(listTriggers_IMMO());
            triggers.AddRange(listTriggers_MDP());
            return triggers;
        }

        /// <summary>
        /// Returns a new list holding only the PAIE names. It is the set that
        /// disableNotUsedTriggers_CC_Track_PAIE_ALL keeps enabled.
        /// </summary>
        public static IList<string> listTriggers_PAIE_ALL()
        {
            List<string> triggers = new List<string>();
            triggers.AddRange(listTriggers_PAIE());
            return triggers;
        }

        /// <summary>
        /// Each list method builds a new list on every call, so callers may change the result
        /// without affecting later calls. The names must match the created trigger names exactly,
        /// because the status readers look them up with the dictionary's case-sensitive comparison.
        /// </summary>
        public static IList<string> listTriggers_ERP()
        {
            return new List<string>() { @"CC_Track_cbUserSession" };
        }

        /// <summary>
        /// Must hold no repeated name, because doGetTriggerStatus_GCOM adds each name with
        /// Dictionary.Add, which throws on a duplicate key. A name with no matching trigger is
        /// simply reported as ABSENT.
        /// </summary>
        public static IList<string> listTriggers_GCOM()
        {
            return new List<string>() { @"CC_Track_ABOENTETE_1",
                                        @"CC_Track_ABOLIGNE_1",
                                        @"CC_Track_ABONNEMENT_1",
                                        @"CC_Track_ARTCLIENT_1",
                                        @"CC_Track_ARTCOMPTA_1",
                                        @"CC_Track_FAMCOMPTA_1",
                                        @"CC_Track_ARTFOURNISS_1",
                                        @"CC_Track_ARTICLE_1",
                                        @"CC_Track_ARTICLERESSOURCE_1",
                                        @"CC_Track_ARTSTOCK_1",
                                        @"CC_Track_BANQUE_124",
                                        @"CC_Track_COLLABORATEUR_12",
                                        @"CC_Track_CREGLEMENT_1",
                                        @"CC_Track_REGLECH_1",
                                        @"CC_Track_DEPOT_1",
                                        @"CC_Track_DOCENTETE_1",
                                        @"CC_Track_DOCLIGNE_1",
                                        @"CC_Track_FAMILLE_1",
                                        @"CC_Track_NOMENCLAT_1",
                                        @"CC_Track_RESSOURCEPROD_1",
                                        @"CC_Track_COMPTEA_1234",
                                        @"CC_Track_COMPTEG_1234",
                                        @"CC_Track_COMPTEGA_1234",
                                        @"CC_Track_JOURNAUX_1234",
                                        @"CC_Track_COMPTET_234",
                                        @"CC_Track_DOCREGL_1",
                                        @"CC_Track_PROTECTIONCIAL_1",
                                        @"CC_Track_EPROTECTIONCIAL_1"
            };
        }

        /// <summary>
        /// Feeds doGetTriggerStatus_CPTA and the ERP-wide NOT IN filter, and the same no-duplicate
        /// rule applies. Shared names such as CC_Track_COMPTEA_1234 also appear in other module
        /// lists.
        /// </summary>
        public static IList<string> listTriggers_CPTA()
        {
            return new List<string>() { @"CC_Track_COMPTEA_1234",
                                        @"CC_Track_COMPTEG_1234",
                                        @"CC_Track_COMPTER_2",
                                        @"CC_Track_COMPTET_234",
                                        @"CC_Track_PDOSSIER_2",
                                        @"CC_Track_ECRITUREA_2",
                                        @"CC_Track_ECRITUREC_2",
                                        @"CC_Track_JOURNAUX_1234",
                                        @"CC_Track_TAXE_124",
                                        @"CC_Track_COLLABORATEUR_12",
                                        @"CC_Track_BANQUE_124",
                                        @"CC_Track_BUDGET_2",
                                        @"CC_Track_COMPTEABUDGET_2",
                                        @"CC_Track_COMPTEABUDGETG_2",
                                        @"CC_Track_COMPTEGA_1234",
                                        @"CC_Track_COMPTEGBUDGET_2",
                                        @"CC_Track_COMPTEGBUDGETA_2",
                                        @"CC_Track_EBUDGET_2",
                                        @"CC_Track_JMOUV_2",
                                        @"CC_Track_PROTECTIONCPTA_2",
                                        @"CC_Track_EPROTECTIONCPTA_2"
            };
        }

        /// <summary>
        /// Names for the IMMO status reader and the ERP-wide filter. They must stay unique within
        /// this list.
        /// </summary>
        public static IList<string> listTriggers_IMMO()
        {
            return new List<string>() { @"CC_Track_DOTATION_3",
                                        @"CC_Track_FAMILLEIMMO_3",
                                        @"CC_Track_IMMOAMORT_3",
                                        @"CC_Track_IMMOANAL_3",
                                        @"CC_Track_IMMOBILISATION_3",
                                        @"CC_Track_IMMOSERIE_3",
                                        @"CC_Track_COMPTEA_1234",
                                        @"CC_Track_COMPTEG_1234",
                                        @"CC_Track_COMPTEGA_1234",
                                        @"CC_Track_COMPTET_234",
                                        @"CC_Track_JOURNAUX_1234",
                                        @"CC_Track_PROTECTIONIMMO_3",
                                        @"CC_Track_EPROTECTIONIMMO_3"
            };
        }

        /// <summary>
        /// The inline comments only group the names. Every entry goes into the same list, which
        /// must stay free of repeats for doGetTriggerStatus_MDP.
        /// </summary>
        public static IList<string> listTriggers_MDP()
        {
            return new List<string>() { @"CC_Track_ECHEANCES_4",
                                        @"CC_Track_ELOTS_4",
                                        @"CC_Track_ENTETES_4",
                                        @"CC_Track_ESCOMPTES_4",
                                        @"CC_Track_LECRITURES_4",
                                        @"CC_Track_LOTS_4",
                                        @"CC_Track_LRELEVELCR_4",
                                        @"CC_Track_MONTANTS_4",
                                        @"CC_Track_RELEVELCR_4",
                                        @"CC_Track_TREMISES_4",
                                        @"CC_Track_TSCHEMAS_4",
                                         //5
                                        @"CC_Track_EMODELEAT_5",
                                        @"CC_Track_EREGROUPEMENT_5",
                                        @"CC_Track_EUNION_5",
                                        @"CC_Track_HISTOOPCVM_5",
                                        @"CC_Track_HISTOTAUXREFERENCE_5",
                                        @"CC_Track_HISTOVENTEOPCVM_5",
                                        @"CC_Track_MODELEAT_5",
                                        @"CC_Track_NATFINANCEMENT_5",
                                        @"CC_Track_NATPLACEMENT_5",
                                        @"CC_Track_OPCVM_5",
                                        @"CC_Track_OPCVMEBANQUE_5",
                                        @"CC_Track_OPFINANCEMENT_5",
                                        @"CC_Track_OPPLACEMENT_5",
                                        @"CC_Track_PREVTRESO_5",
                                        @"CC_Track_REGROUPEMENT_5",
                                        @"CC_Track_TAUXREFERENCE_5",
                                        @"CC_Track_TRANSACTIONOPCVM_5",
                                        @"CC_Track_UNION_5",
                                        // Commons
                                        @"CC_Track_BANQUE_124",
                                        @"CC_Track_COMPTEG_1234",
                                        @"CC_Track_COMPTEGA_1234",
                                        @"CC_Track_COMPTEA_1234",
                                        @"CC_Track_COMPTET_234",
                                        @"CC_Track_TAXE_124",
                                        @"CC_Track_JOURNAUX_1234",

                                        @"CC_Track_PROTECTIONTRES_4",
                                        @"CC_Track_EPROTECTIONTRES_4"
            };
        }

       
        /// <summary>
        /// Feeds doGetTriggerStatus_PAIE and the PAIE disable filter. The names are compared
        /// exactly, letter case included, against the sys.triggers rows.
        /// </summary>
        public static IList<string> listTriggers_PAIE()
        {
            return new List<string>() { @"CC_Track_BNSSAL",
                                        @"CC_Track_HST_CONTRAT",
                                        @"CC_Track_ECR",
                                        @"CC_Track_HST_ETABLISSEMENT",
                                        @"CC_Track_GHR",
                                        @"CC_Track_GHRSAL",
                                        @"CC_Track_HST_AFFECTATION",
                                        @"CC_Track_HST_DADSU",
                                        @"CC_Track_HST_FAMILLE",
                                        @"CC_Track_HST_INFOSSOCIETE",
                                        @"CC_Track_INFOBANQUE",
                                        @"CC_Track_MOD",
                                        @"CC_Track_PAI",
                                        @"CC_Track_RUB",
                                        @"CC_Track_AMORTIS",
                                        @"CC_Track_CST",
                                        @"CC_Track_CUMSAL",
                                        @"CC_Track_EVT_PRET",
                                        @"CC_Track_PRET",
                                        @"CC_Track_SAL",
                                        @"CC_Track_VALEURSGHRSAL",
                                        @"CC_Track_ALRT",
                                        @"CC_Track_ARRET",
                                        @"CC_Track_ENF",
                                        @"CC_Track_HST_NATIONALITE",
                                        @"CC_Track_HST_SALAIRE",
                                        @"CC_Track_HST_SECU",
                                        @"CC_Track_COTSAL",
                                        @"CC_Track_FORMATION",
                                        @"CC_Track_ORGFOR",
                                        @"CC_Track_PARCAL",
                                        @"CC_Track_PARFOR_ETA",
                                        @"CC_Track_PARFOR_PER",
                                        @"CC_Track_PARFOR_PG",
                                        @"CC_Track_PARTICIPANT",
                                        @"CC_Track_Stage",
                                        @"CC_Track_ANA",
                                        @"CC_Track_AXE",
                                        @"CC_Track_CPA",
                                        @"CC_Track_HVAN",
                                        @"CC_Track_VAN"
            };
        }

        /// <summary>
        /// Starts every listed name at ABSENT and overwrites only the names found in sys.triggers,
        /// so the result always has one entry per listed name. For example, if
        /// CC_Track_cbUserSession exists and is disabled the map holds DISABLED for it, and if it
        /// does not exist the entry stays ABSENT.
        /// </summary>
        public static IDictionary<string, Enum_TriggerStatus> doGetTriggerStatus_ERP(IDbConnection aliasConnection)
        {
            try
            {
                IDictionary<String, Enum_TriggerStatus> mapTriggersName_Status = new Dictionary<string, Enum_TriggerStatus>();
                using (IDbCommand queryCommand = aliasConnection.CreateCommand())
                {
                    var triggers = listTriggers_ERP();
                    foreach (string triggerName in triggers)
                    {
                        // Dictionary.Add throws on a repeated name, so a duplicate in the source
                        // list makes the method fail with error 10016.
                        mapTriggersName_Status.Add(triggerName, Enum_TriggerStatus.ABSENT);
                    }
                    List<String> objectsIDs = new List<String>();
                    foreach (string triggerName in mapTriggersName_Status.Keys)
                    {
                        // OBJECT_ID returns NULL for a name with no object, and NULL never matches
                        // inside IN, so a missing trigger simply produces no row. The names are
                        // concatenated into the SQL text and must contain no quote.
                        objectsIDs.Add(@"OBJECT_ID(N'" + triggerName + @"')");
                    }

                    // A single round trip fetches the state of every listed trigger. is_disabled
                    // gives DISABLED when true and ENABLED when false.
                    queryCommand.CommandText = @"SELECT name, is_disabled FROM sys.triggers WHERE object_id IN (" + String.Join(@",", objectsIDs) + @")";
                    using (IDataReader queryReader = queryCommand.ExecuteReader())
                    {
                        while (queryReader.Read())
                        {
                            // The ContainsKey check skips any returned row whose name does not
                            // equal a key exactly under the dictionary's default case-sensitive
                            // comparison, so such a trigger keeps its ABSENT entry.
                            string name = DaoUtils.getSafeString(queryReader, "name");
                            if (mapTriggersName_Status.ContainsKey(name))
                                mapTriggersName_Status[name] = ((bool)queryReader["is_disabled"] == true) ? Enum_TriggerStatus.DISABLED : Enum_TriggerStatus.ENABLED;

                        }
                    }
                }
                return mapTriggersName_Status;
            }
            catch (Exception aliasException)
            {
                // Any failure, from a duplicate name to a lost connection, is rethrown as code
                // 10016 with the original message appended. Only the message text carries over to
                // the new exception.
                throw new CustomInternalException(10016, "Error while exectuting activation / deactivaton  ERP - " + aliasException.Message);
            }
        }

        /// <summary>
        /// Same algorithm as doGetTriggerStatus_ERP, applied to listTriggers_GCOM.
        /// </summary>
        public static IDictionary<string, Enum_TriggerStatus> doGetTriggerStatus_GCOM(IDbConnection aliasConnection)
        {
            try
            {
                IDictionary<String, Enum_TriggerStatus> mapTriggersName_Status = new Dictionary<string, Enum_TriggerStatus>();
                using (IDbCommand queryCommand = aliasConnection.CreateCommand())
                {
                    var triggers = listTriggers_GCOM();
                    foreach (string triggerName in triggers)
                    {
                        mapTriggersName_Status.Add(triggerName, Enum_TriggerStatus.ABSENT);
                    }
                    List<String> objectsIDs = new List<String>();
                    foreach (string triggerName in mapTriggersName_Status.Keys)
                    {
                        objectsIDs.Add(@"OBJECT_ID(N'" + triggerName + @"')");
                    }

                    // An empty list would produce IN (), so every list passed here must hold at
                    // least one name.
                    queryCommand.CommandText = @"SELECT name, is_disabled FROM sys.triggers WHERE object_id IN (" + String.Join(@",", objectsIDs) + @")";
                    using (IDataReader queryReader = queryCommand.ExecuteReader())
                    {
                        while (queryReader.Read())
                        {
                            string name = DaoUtils.getSafeString(queryReader, "name");
                            if (mapTriggersName_Status.ContainsKey(name))
                                mapTriggersName_Status[name] = ((bool)queryReader["is_disabled"] == true) ? Enum_TriggerStatus.DISABLED : Enum_TriggerStatus.ENABLED;

                        }
                    }
                }
                return mapTriggersName_Status;
            }
            catch (Exception aliasException)
            {
                // Shares code 10016 with the ERP, CPTA and IMMO readers. Only the module label in
                // the message tells them apart.
                throw new CustomInternalException(10016, "Error while exectuting activation / deactivaton  GCOM - " + aliasException.Message);
            }
        }

        /// <summary>
        /// Same seed-then-overwrite algorithm, applied to listTriggers_CPTA.
        /// </summary>
        public static IDictionary<string, Enum_TriggerStatus> doGetTriggerStatus_CPTA(IDbConnection aliasConnection)
        {
            try
            {
                IDictionary<String, Enum_TriggerStatus> mapTriggersName_Status = new Dictionary<string, Enum_TriggerStatus>();
                using (IDbCommand queryCommand = aliasConnection.CreateCommand())
                {
                    var triggers = listTriggers_CPTA();
                    foreach (string triggerName in triggers)
                    {
                        mapTriggersName_Status.Add(triggerName, Enum_TriggerStatus.ABSENT);
                    }
                    List<String> objectsIDs = new List<String>();
                    foreach (string triggerName in mapTriggersName_Status.Keys)
                    {
                        objectsIDs.Add(@"OBJECT_ID(N'" + triggerName + @"')");
                    }

                    queryCommand.CommandText = @"SELECT name, is_disabled FROM sys.triggers WHERE object_id IN (" + String.Join(@",", objectsIDs) + @")";
                    using (IDataReader queryReader = queryCommand.ExecuteReader())
                    {
                        while (queryReader.Read())
                        {
                            string name = DaoUtils.getSafeString(queryReader, "name");
                            if (mapTriggersName_Status.ContainsKey(name))
                                mapTriggersName_Status[name] = ((bool)queryReader["is_disabled"] == true) ? Enum_TriggerStatus.DISABLED : Enum_TriggerStatus.ENABLED;

                        }
                    }
                }
                return mapTriggersName_Status;
            }
            catch (Exception aliasException)
            {
                // Also code 10016. The CPTA label in the message tells it apart from the other
                // readers.
                throw new CustomInternalException(10016, "Error while exectuting activation / deactivaton  CPTA - " + aliasException.Message);
            }
        }

        /// <summary>
        /// Same algorithm, applied to listTriggers_IMMO.
        /// </summary>
        public static IDictionary<string, Enum_TriggerStatus> doGetTriggerStatus_IMMO(IDbConnection aliasConnection)
        {
            try
            {
                IDictionary<String, Enum_TriggerStatus> mapTriggersName_Status = new Dictionary<string, Enum_TriggerStatus>();
                using (IDbCommand queryCommand = aliasConnection.CreateCommand())
                {
                    var triggers = listTriggers_IMMO();
                    foreach (string triggerName in triggers)
                    {
                        mapTriggersName_Status.Add(triggerName, Enum_TriggerStatus.ABSENT);
                    }
                    List<String> objectsIDs = new List<String>();
                    foreach (string triggerName in mapTriggersName_Status.Keys)
                    {
                        objectsIDs.Add(@"OBJECT_ID(N'" + triggerName + @"')");
                    }

                    queryCommand.CommandText = @"SELECT name, is_disabled FROM sys.triggers WHERE object_id IN (" + String.Join(@",", objectsIDs) + @")";
                    using (IDataReader queryReader = queryCommand.ExecuteReader())
                    {
                        while (queryReader.Read())
                        {
                            string name = DaoUtils.getSafeString(queryReader, "name");
                            if (mapTriggersName_Status.ContainsKey(name))
                                mapTriggersName_Status[name] = ((bool)queryReader["is_disabled"] == true) ? Enum_TriggerStatus.DISABLED : Enum_TriggerStatus.ENABLED;

                        }
                    }
                }
                return mapTriggersName_Status;
            }
            catch (Exception aliasException)
            {
                // Code 10016 again, with the IMMO label.
                throw new CustomInternalException(10016, "Error while exectuting activation / deactivaton  IMMO - " + aliasException.Message);
            }
        }

        /// <summary>
        /// Same algorithm, applied to listTriggers_MDP, but without a try/catch. A query error or a
        /// duplicate name reaches the caller as the original exception, not as a
        /// CustomInternalException.
        /// </summary>
        public static IDictionary<string, Enum_TriggerStatus> doGetTriggerStatus_MDP(IDbConnection aliasConnection)
        {
            IDictionary<String, Enum_TriggerStatus> mapTriggersName_Status = new Dictionary<string, Enum_TriggerStatus>();
            using (IDbCommand queryCommand = aliasConnection.CreateCommand())
            {
                var triggers = listTriggers_MDP();
                foreach (string triggerName in triggers)
                {
                    mapTriggersName_Status.Add(triggerName, Enum_TriggerStatus.ABSENT);
                }
                List<String> objectsIDs = new List<String>();
                foreach (string triggerName in mapTriggersName_Status.Keys)
                {
                    objectsIDs.Add(@"OBJECT_ID(N'" + triggerName + @"')");
                }

                queryCommand.CommandText = @"SELECT name, is_disabled FROM sys.triggers WHERE object_id IN (" + String.Join(@",", objectsIDs) + @")";
                using (IDataReader queryReader = queryCommand.ExecuteReader())
                {
                    while (queryReader.Read())
                    {
                        string name = DaoUtils.getSafeString(queryReader, "name");
                        // As in the other readers, a name with no returned row keeps its ABSENT
                        // entry.
                        if (mapTriggersName_Status.ContainsKey(name))
                            mapTriggersName_Status[name] = ((bool)queryReader["is_disabled"] == true) ? Enum_TriggerStatus.DISABLED : Enum_TriggerStatus.ENABLED;

                    }
                }
            }
            return mapTriggersName_Status;
        }


        /**** JOURNAL ****/

    
        public static void runQuery_CreateJournal(string _aliasConnection, string userId, Int64 baseId, int enabled)
        {
            // A value of 0 selects the stop message, and any other value, such as 1 or -1, selects
            // the resume message. The apostrophe is doubled because the text is placed inside a
            // single-quoted SQL literal, where a single apostrophe would end it.
            string message = enabled == 0 ? "Arrêt manuel de l''historisation" : "Reprise de l''historisation";
            // baseId, the message and enabled are formatted into the statement text, while the
            // user id and the date go as parameters. With baseId 42 and enabled 1, the VALUES part
            // becomes @UserId, 42, @JournalDate, the quoted resume message, and 1, so
            // JOURNAL_STATUS stores the raw enabled value.
            string sqlQuery = string.Format(@"INSERT INTO [H_JOURNAL]([USER_ID], [BASE_ID], [JOURNAL_DATE], [JOURNAL_MESSAGE], [JOURNAL_STATUS]) 
                                VALUES(@UserId, {0}, @JournalDate, '{1}', {2})", baseId, message, enabled);
            // A null user id is stored as an empty string, so USER_ID never receives NULL from
            // this method. The date goes as a parameter, whatever the culture formats it as.
            doExecuteNonQueryScriptsAction(sqlQuery, _aliasConnection, new SqlParameter("@UserId", userId ?? string.Empty), new SqlParameter("@JournalDate", DateTime.Now));
        }

        /// <summary>
        /// Deletes every H_JOURNAL row for the base, not only the latest, and a base with no rows
        /// is a no-op. Like runQuery_CreateJournal, it takes a connection string and runs on a new
        /// connection of its own.
        /// </summary>
        public static void runQuery_DeleteJournal(string _aliasConnection, Int64 _baseId)
        {
            // The Int64 id is formatted straight into the WHERE clause, so no parameter is needed.
            string sqlQuery = string.Format(@"DELETE FROM [H_JOURNAL] WHERE BASE_ID = {0}", _baseId);
            doExecuteNonQueryScriptsAction(sqlQuery, _aliasConnection);
        }

        /// <summary>
        /// Same seed-then-overwrite algorithm as the other readers, applied to listTriggers_PAIE,
        /// with its own error code.
        /// </summary>
        public static IDictionary<string, Enum_TriggerStatus> doGetTriggerStatus_PAIE(IDbConnection aliasConnection)
        {
            try
            {
                IDictionary<String, Enum_TriggerStatus> mapTriggersName_Status = new Dictionary<string, Enum_TriggerStatus>();
                using (IDbCommand queryCommand = aliasConnection.CreateCommand())
                {
                    var triggers = listTriggers_PAIE();
                    foreach (string triggerName in triggers)
                    {
                        mapTriggersName_Status.Add(triggerName, Enum_TriggerStatus.ABSENT);
                    }
                    List<String> objectsIDs = new List<String>();
                    foreach (string triggerName in mapTriggersName_Status.Keys)
                    {
                        objectsIDs.Add(@"OBJECT_ID(N'" + triggerName + @"')");
                    }

                    queryCommand.CommandText = @"SELECT name, is_disabled FROM sys.triggers WHERE object_id IN (" + String.Join(@",", objectsIDs) + @")";
                    using (IDataReader queryReader = queryCommand.ExecuteReader())
                    {
                        while (queryReader.Read())
                        {
                            string name = DaoUtils.getSafeString(queryReader, "name");
                            if (mapTriggersName_Status.ContainsKey(name))
                                mapTriggersName_Status[name] = ((bool)queryReader["is_disabled"] == true) ? Enum_TriggerStatus.DISABLED : Enum_TriggerStatus.ENABLED;

                        }
                    }
                }
                return mapTriggersName_Status;
            }
            catch (Exception aliasException)
            {
                // Failures here carry code 10017, unlike the ERP-side readers, which use 10016.
                throw new CustomInternalException(10017, "Error while exectuting status  PAIE - " + aliasException.Message);
            }
        }

        /// <summary>
        /// Utils methods
        /// </summary>

        public static Boolean doesTableExist(IDbConnection aliasConnection, string tableName)
        {

            // Looks in the current database's sys.tables for a user table (Type U) named exactly
            // the trimmed input, in any schema, and returns true at the first row. For example, '
            // F_DOCLIGNE ' is trimmed to F_DOCLIGNE. A null name throws at Trim before any query
            // is sent.
            using (IDbCommand queryCommand = aliasConnection.CreateCommand())
            {
                queryCommand.CommandText = @"SELECT 1 FROM sys.Tables WHERE  Name = @TableName AND Type = N'U'";

                // The name is sent as a parameter, so any characters in it are compared as data.
                queryCommand.Parameters.Add(new SqlParameter("@TableName", tableName.Trim()));

                using (IDataReader queryReader = queryCommand.ExecuteReader())
                {
                    // One row is enough. The reader is disposed when the using block exits, before
                    // the true result is returned.
                    if (queryReader.Read() == true)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true if at least one of the names exists as a user table. The names are joined
        /// verbatim with commas, so each must arrive already quoted as a SQL literal, as in
        /// 'F_ECRITUREC','F_ECHEANCES'; unquoted names would be read as identifiers. An empty list
        /// gives IN (), so callers must pass at least one name.
        /// </summary>
        public static Boolean doesTableExist(IDbConnection aliasConnection, List<string> tableNames)
        {

            using (IDbCommand queryCommand = aliasConnection.CreateCommand())
            {
                // Unlike the single-name overload, this one does not trim the names.
                queryCommand.CommandText = @"SELECT 1 FROM sys.Tables WHERE Name IN (" + String.Join(",", tableNames.ToArray())
                                                  + @") AND Type = N'U'";
                using (IDataReader queryReader = queryCommand.ExecuteReader())
                {
                    if (queryReader.Read() == true)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks INFORMATION_SCHEMA.COLUMNS, which covers views as well as tables in any schema,
        /// and compares both names without regard to case through UPPER. For example, asking for
        /// f_comptea and ca_datecreate matches a column CA_DateCreate.
        /// </summary>
        public static Boolean doesColumnExist(IDbConnection aliasConnection, string tableName,
                                                        string columnName)
        {

            using (IDbCommand queryCommand = aliasConnection.CreateCommand())
            {
                queryCommand.CommandText = @"SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE "
                                           + @"UPPER(TABLE_NAME) = UPPER(@TableName) AND "
                                           + @"UPPER(COLUMN_NAME) = UPPER(@ColumnName)";

                // Both values are sent as parameters, so no quoting is needed. As with
                // doesTableExist, the command must accept SqlParameter objects.
                queryCommand.Parameters.Add(new SqlParameter("@TableName", tableName));
                queryCommand.Parameters.Add(new SqlParameter("@ColumnName", columnName));



                using (IDataReader queryReader = queryCommand.ExecuteReader())
                {
                    // The first row is enough, because the query only tests whether any row
                    // exists.
                    if (queryReader.Read() == true)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Loads an embedded SQL script by name and runs it as a single command on the caller's
        /// open connection. It is the shared path for every install, enable, disable and drop
        /// wrapper in this class.
        /// </summary>
        public static void runQuery(IDbConnection aliasConnection, string embeddedResourceFileName)
        {
            try
            {
                // The match list may hold several paths, but only ressources[0] runs, so two
                // resources matching one name leave the choice to the helper's ordering.
                IList<String> ressources = ccEdiTraceEmbeddedResourceUtils.GetMatchingPaths
                    (typeof(ZaldaVik_ExecuteQuery).Assembly, embeddedResourceFileName, true);

                // No match means a silent return: no script runs and no error is raised, so a
                // caller cannot tell a skipped script from a successful one.
                if (ressources == null || ressources.Count == 0)
                {
                    return;
                }

                // The whole resource text becomes the command text. The GO separator used by
                // client tools is not T-SQL, so each script must be a single batch.
                string queryString = ccEdiTraceEmbeddedResourceUtils.GetString
                (typeof(ZaldaVik_ExecuteQuery).Assembly, ressources[0]);

                using (IDbCommand queryCommand = aliasConnection.CreateCommand())
                {
                    queryCommand.CommandText = queryString;
                    // Zero means no time limit, so a long script runs to completion, but a blocked
                    // script also blocks the caller indefinitely.
                    queryCommand.CommandTimeout = 0;
                    queryCommand.ExecuteNonQuery();
                }
            }
            catch (Exception aliasException)
            {
                // Every failure, including one while loading the resource, becomes code 1003 with
                // the resource name in front, for example
                // Triggers.Paie.EditraceTriggers_TRIGGER_SAL.sql - followed by the server's
                // message.
                throw new CustomInternalException(1003, embeddedResourceFileName + " - " + aliasException.Message);
            }
        }



        /// <summary>
        /// Convenience overload that passes an empty parameter array, for statements with every
        /// value already formatted into the text.
        /// </summary>
        public static void doExecuteNonQueryScriptsAction(string _sqlQuery, string _connectionString)
        {
            doExecuteNonQueryScriptsAction(_sqlQuery, _connectionString, new SqlParameter[0]);
        }

        /// <summary>
        /// Opens a new SqlConnection from the connection string for each call, and the using blocks
        /// dispose it on success or on failure. The caller therefore holds no connection, and each
        /// call runs as a separate session.
        /// </summary>
        public static void doExecuteNonQueryScriptsAction(string _sqlQuery, string _connectionString, params SqlParameter[] _parameters)
        {
            try
            {
                using (SqlConnection aliasClientSqlConnection = new SqlConnection(_connectionString))
                {
                    aliasClientSqlConnection.Open();
                    using (SqlCommand myCommand = aliasClientSqlConnection.CreateCommand())
                    {
                        myCommand.CommandText = _sqlQuery;
                        myCommand.CommandTimeout = 0;
                        // Only a null array passed explicitly reaches this test, because the
                        // params form otherwise supplies an empty array.
                        if (_parameters != null)
                            myCommand.Parameters.AddRange(_parameters);
                        // No CommandTimeout limit applies, because it is set to 0 above, so the
                        // statement runs until the server finishes it.
                        myCommand.ExecuteNonQuery();
                    }

                }
            }
            catch (Exception aliasException)
            {
                // Any error, from opening the connection to running the statement, is rethrown as
                // code 10007 with the original message appended.
                throw new CustomInternalException(10007, "Error While Executing Query  - " + aliasException.Message);
            }
        }


    }
}
