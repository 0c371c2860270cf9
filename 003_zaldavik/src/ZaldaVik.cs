/*
 * Installs, configures and reports on trigger-based change history in client (alias) databases,
 * and keeps an action journal in a central core database. The constructor stores the core
 * connection string. Each alias operation first reads the alias record and its module flags
 * (GESCOM, CPTA, IMMO, MDP, PAIE) from the core database, then opens its own connection to the
 * alias database and runs the matching ZaldaVik_ExecuteQuery helpers. The four
 * GESCOM/CPTA/IMMO/MDP modules share common ERP-level objects, while PAIE has its own separate
 * set. Install and uninstall run embedded SQL scripts against the core database. Most public
 * methods wrap any failure in a CustomInternalException with a code specific to that operation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using melvatra.Common.Exceptions;
using melvatra.Common.Libs.NorsatecCoreLib;
using melvatra.Common.Libs.norsatec_application_lib;
using melvatra.Common.Models;
using melvatra.Utils;
using zaldavik.Utils;
using FluentEmail.Core;

namespace zaldavik
{
    public partial class ZaldaVik : cclNorsatecApplicationLib, IZaldaVik
    {
        /// <summary>
        /// Core database connection string, set once in the constructor and never reassigned. It is
        /// used for alias lookups, install/uninstall scripts and the H_JOURNAL table. Trigger work
        /// always uses the alias connection string passed in by the caller instead.
        /// </summary>
        private string mDbnCoreConnectionString;

        /// <summary>
        /// The application id handed to the base class is the same one every alias lookup below
        /// uses. The core connection string is fetched here, so every method can rely on it without
        /// further setup.
        /// </summary>
        public ZaldaVik() : base(NORSATEC_APPLICATION_ID.EDITRACE)
        {
            mDbnCoreConnectionString = doGetConnectionStringAction();
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////
        private void _doCheckOldTriggerExists(IDbConnection mConnection)
        {
            // The names are already written as N'...' SQL Unicode string literals rather than bare
            // table names. This is the form in which this list overload of doesTableExist receives
            // them.
            List<string> lstOldTableName = new List<string>() { "N'ABS_Eventhist'", "N'ABS_Infoshist'", "N'ABS_Elog'" };
            // When this check reports true, the method throws error 10021 before anything is
            // created or dropped. doConfigureAlias and doHandleTrigger both call it right after
            // opening their connection, so a database with these tables is refused up front.
            if (ZaldaVik_ExecuteQuery.doesTableExist(mConnection, lstOldTableName) == true)
            {
                throw new CustomInternalException(10021, EditraceEnvDaoErrorMessages.ERR_10021);
            }
        }

        /// <summary>
        /// Prepares an alias database by creating history tables for the modules flagged on its
        /// alias record, which is looked up by GUID. An alias with both ERP-type flags and PAIE
        /// gets both sets of tables. Unlike most methods here there is no try/catch, so exceptions
        /// from the check or the queries reach the caller unwrapped.
        /// </summary>
        public override void doConfigureAlias(string _aliasConnectionString, string _aliasGuid, Model_Alias _alias = null)
        {
            //on peut concevoir que l'on a besoin de faire des ajustements par rapport à une base tierce
            using (SqlConnection cnn = new SqlConnection(_aliasConnectionString))
            {
                // The connection must be open before the old-table check and the history queries,
                // because all of them reuse this one connection.
                cnn.Open();

                _doCheckOldTriggerExists(cnn);
                //
                Model_Alias mAlias = ((IcclNorsatecCoreLib)new cclNorsatecCoreLib(mDbnCoreConnectionString)).doGetNorsatecModuleAlias(NORSATEC_APPLICATION_ID.EDITRACE, _aliasGuid);
                //
                if (mAlias.GESCOM == true || mAlias.CPTA == true || mAlias.IMMO == true || mAlias.MDP == true)
                {
                    // Runs once even when several of the four ERP-type flags are set, because they
                    // share one set of history tables.
                    ZaldaVik_ExecuteQuery.runQuery_CreateHistoTables(cnn);
                }
                //
                if (mAlias.PAIE == true)
                {
                    // Checked independently of the ERP branch above, so PAIE tables are added
                    // whether or not any ERP flag is set.
                    ZaldaVik_ExecuteQuery.runQuery_CreateHistoTables_PAIE(cnn);
                }
            }
        }

        /// <summary>
        /// Builds an ordered script list and runs each script against the core database. The order
        /// is the drop-all script, then the create-tables script, then the scripts matching the
        /// insert folder. Dropping first lets a reinstall start from an empty schema, and tables
        /// exist before the insert scripts run.
        /// </summary>
        public override void doInstallApplication()
        {
            try
            {
                //------------------------------
                string CheckScript = @"DbScripts.EditraceEnvQuery_dropAll.sql";
                string CreateScript = @"ccEdiTrace_createTables.sql";
                string FolderInsertScript = @"ccEdiTrace_Insert";

                //Prepare the Upgrade List
                IList<string> ls_script_paths = ccEdiTraceEmbeddedResourceUtils.GetMatchingPaths(CheckScript, true);
                IList<string> ls_script_exec_paths = ccEdiTraceEmbeddedResourceUtils.GetMatchingPaths(CreateScript, true);
                IList<string> ls_creatorinit_script_paths = ccEdiTraceEmbeddedResourceUtils.GetMatchingPaths(FolderInsertScript, false);
                ///
                ls_script_paths.AddRange(ls_script_exec_paths);
                // Appending keeps the order described above, and the execution loop runs scripts
                // in list order.
                ls_script_paths.AddRange(ls_creatorinit_script_paths);
                //Execute Queries
                if (ls_script_paths == null || ls_script_paths.Count == 0) { return; }
                foreach (string currScriptPath in ls_script_paths)
                {
                    // Each embedded script is loaded as text and run as a non-query. The first
                    // failing script ends the loop, leaving later scripts unrun and earlier ones
                    // already applied.
                    ZaldaVik_ExecuteQuery.doExecuteNonQueryScriptsAction(ccEdiTraceEmbeddedResourceUtils.GetString(currScriptPath), mDbnCoreConnectionString);
                }
            }
            catch (Exception e)
            {
                // Only the original message is carried into error 10009. The inner exception and
                // its stack trace are not attached.
                throw new CustomInternalException(10009, e.Message);
            }
        }

        /// <summary>
        /// Resolves the alias by GUID and uses the connection string stored on that alias record,
        /// not the parameter. It then delegates the trigger and table removal to doDisconnectAlias
        /// by numeric id.
        /// </summary>
        public override void doUnconfigureAlias(string _aliasGuid, string _aliasConnectionString = null, bool _confirmDeleteDatas = false)
        {
            Model_Alias mAlias = ((IcclNorsatecCoreLib)new cclNorsatecCoreLib(mDbnCoreConnectionString)).doGetNorsatecModuleAlias(NORSATEC_APPLICATION_ID.EDITRACE, _aliasGuid);
            doDisconnectAlias(mAlias.CONNECTION_STRING, mAlias.ID, _confirmDeleteDatas);
        }

        /// <summary>
        /// Runs only the drop-all script(s) against the core database. Failures become error 10015,
        /// with the original message appended to a fixed prefix.
        /// </summary>
        public override void doUninstallApplication()
        {
            try
            {
                //it must clean everything in the client database that are Tables(and data),Stored Procedure,Function
                string CheckScript = @"DbScripts.EditraceEnvQuery_dropAll.sql";
                IList<string> ls_script_paths = ccEdiTraceEmbeddedResourceUtils.GetMatchingPaths(CheckScript, true); //dbscripts folder

                if (ls_script_paths == null || ls_script_paths.Count == 0) { return; }
                foreach (string currScriptPath in ls_script_paths)
                {
                    ZaldaVik_ExecuteQuery.doExecuteNonQueryScriptsAction(ccEdiTraceEmbeddedResourceUtils.GetString(currScriptPath), mDbnCoreConnectionString);
                }
            }
            catch (Exception e)
            {
                throw new CustomInternalException(10015, "Error while exectuting uninstallation  - " + e.Message);
            }
        }

        /// <summary>
        /// Installs or refreshes the triggers of one connector in an alias database and leaves them
        /// enabled or disabled according to _enabled. Each ERP-type case creates shared functions
        /// and stored procedures, ensures history tables, reinstalls the ERP-level and
        /// module-specific triggers, sets only the module triggers on or off, and finally disables
        /// unused ERP triggers. Example: COMPTABILITE with _enabled false ends with the CPTA
        /// triggers installed but disabled. A connector value not listed in the switch does nothing
        /// after the old-table check.
        /// </summary>
        public void doHandleTrigger(string _aliasConnectionString, int _baseId, Enum_Connecteur _connecteur, bool _enabled)
        {
            try
            {
                Model_Alias mAlias = ((IcclNorsatecCoreLib)new cclNorsatecCoreLib(mDbnCoreConnectionString)).doGetNorsatecModuleAlias(NORSATEC_APPLICATION_ID.EDITRACE, _baseId);
                //
                using (SqlConnection cnnNew = new SqlConnection(_aliasConnectionString))
                {
                    // The check and every query in the switch share this one open connection. It
                    // is disposed when the using block ends, even if a step throws.
                    cnnNew.Open();
                    _doCheckOldTriggerExists(cnnNew);
                    switch (_connecteur)
                    {
                        // Functions and procedures are created, and history tables and extra
                        // columns ensured, before any trigger is installed. Trigger installation
                        // therefore runs against a schema that already contains them.
                        case Enum_Connecteur.GESTION_COMMERCIALE:
                            {
                                //
                                ZaldaVik_ExecuteQuery.runQuery_CreateFunctions_ERP(cnnNew);
                                //
                                ZaldaVik_ExecuteQuery.runQuery_CreateStoredProcedure_ERP(cnnNew);
                                //
                                ZaldaVik_ExecuteQuery.runQuery_CreateHistoTables(cnnNew); //dans le cas où le brol de vhist n'a pas été installé au préalable.
                                ZaldaVik_ExecuteQuery.runQuery_InfosLibresScript_GCOM(cnnNew); //dans le cas où le script des colonnes ajoutées n'a pas été installé en amont.
                                //
                                ZaldaVik_ExecuteQuery.runQuery_DropTriggers_ERP(cnnNew); //préliminaire obligatoire...
                                // Each trigger set is dropped right before it is reinstalled, so
                                // running this method again on an already-configured database
                                // rebuilds the triggers instead of colliding with them.
                                ZaldaVik_ExecuteQuery.installTriggers_ERP(cnnNew);
                                //
                                ZaldaVik_ExecuteQuery.runQuery_DropTriggers_GCOM(cnnNew);
                                ZaldaVik_ExecuteQuery.installTriggers_GCOM(cnnNew);
                                // Only the module-specific triggers follow _enabled. The ERP-level
                                // triggers installed above are not toggled here, and the final
                                // disableNotUsed call runs regardless of _enabled.
                                if (_enabled)
                                {
                                    ZaldaVik_ExecuteQuery.runQuery_EnableTriggers_GCOM(cnnNew);
                                }
                                else
                                {
                                    ZaldaVik_ExecuteQuery.runQuery_DisableTriggers_GCOM(cnnNew);
                                }
                                //
                                ZaldaVik_ExecuteQuery.disableNotUsedTriggers_CC_Track_ERP_ALL(cnnNew);
                            }
                            break;
                        // Same sequence as the commercial case, with the CPTA column script and
                        // CPTA trigger set in place of the GCOM ones.
                        case Enum_Connecteur.COMPTABILITE:
                            {
                                //
                                ZaldaVik_ExecuteQuery.runQuery_CreateFunctions_ERP(cnnNew);
                                //
                                ZaldaVik_ExecuteQuery.runQuery_CreateStoredProcedure_ERP(cnnNew);
                                //
                                ZaldaVik_ExecuteQuery.runQuery_CreateHistoTables(cnnNew); //dans le cas où le brol de vhist n'a pas été installé au préalable.
                                ZaldaVik_ExecuteQuery.runQuery_InfosLibresScript_CPTA(cnnNew); //dans le cas où le script des colonnes ajoutées n'a pas été installé en amont.
                                //
                                ZaldaVik_ExecuteQuery.runQuery_DropTriggers_ERP(cnnNew); //préliminaire obligatoire...
                                ZaldaVik_ExecuteQuery.installTriggers_ERP(cnnNew);
                                //
                                ZaldaVik_ExecuteQuery.runQuery_DropTriggers_CPTA(cnnNew);
                                ZaldaVik_ExecuteQuery.installTriggers_CPTA(cnnNew);
                                if (_enabled)
                                {
                                    ZaldaVik_ExecuteQuery.runQuery_EnableTriggers_CPTA(cnnNew);
                                }
                                else
                                {
                                    ZaldaVik_ExecuteQuery.runQuery_DisableTriggers_CPTA(cnnNew);
                                }
                                //
                                ZaldaVik_ExecuteQuery.disableNotUsedTriggers_CC_Track_ERP_ALL(cnnNew);
                            }
                            break;
                        // Unlike the commercial and accounting cases, there is no extra-columns
                        // script for this module; only history tables are ensured before the
                        // triggers.
                        case Enum_Connecteur.IMMOBILISATION:
                            {
                                //
                                ZaldaVik_ExecuteQuery.runQuery_CreateFunctions_ERP(cnnNew);
                                //
                                ZaldaVik_ExecuteQuery.runQuery_CreateStoredProcedure_ERP(cnnNew);
                                //
                                ZaldaVik_ExecuteQuery.runQuery_CreateHistoTables(cnnNew); //dans le cas où le brol de vhist n'a pas été installé au préalable.
                                //
                                ZaldaVik_ExecuteQuery.runQuery_DropTriggers_ERP(cnnNew); //préliminaire obligatoire...
                                ZaldaVik_ExecuteQuery.installTriggers_ERP(cnnNew);
                                //
                                ZaldaVik_ExecuteQuery.runQuery_DropTriggers_IMMO(cnnNew);
                                ZaldaVik_ExecuteQuery.installTriggers_IMMO(cnnNew);
                                if (_enabled)
                                {
                                    ZaldaVik_ExecuteQuery.runQuery_EnableTriggers_IMMO(cnnNew);
                                }
                                else
                                {
                                    ZaldaVik_ExecuteQuery.runQuery_DisableTriggers_IMMO(cnnNew);
                                }
                                //
                                ZaldaVik_ExecuteQuery.disableNotUsedTriggers_CC_Track_ERP_ALL(cnnNew);
                            }
                            break;
                        // Same structure as the IMMOBILISATION case, using the MDP trigger set.
                        case Enum_Connecteur.MOYEN_DE_PAIEMENT:
                            {
                                //
                                ZaldaVik_ExecuteQuery.runQuery_CreateFunctions_ERP(cnnNew);
                                //
                                ZaldaVik_ExecuteQuery.runQuery_CreateStoredProcedure_ERP(cnnNew);
                                //
                                ZaldaVik_ExecuteQuery.runQuery_CreateHistoTables(cnnNew); //dans le cas où le brol de vhist n'a pas été installé au préalable.
                                //
                                ZaldaVik_ExecuteQuery.runQuery_DropTriggers_ERP(cnnNew); //préliminaire obligatoire...
                                ZaldaVik_ExecuteQuery.installTriggers_ERP(cnnNew);
                                //
                                ZaldaVik_ExecuteQuery.runQuery_DropTriggers_MDP(cnnNew);
                                ZaldaVik_ExecuteQuery.installTriggers_MDP(cnnNew);
                                if (_enabled)
                                {
                                    ZaldaVik_ExecuteQuery.runQuery_EnableTriggers_MDP(cnnNew);
                                }
                                else
                                {
                                    ZaldaVik_ExecuteQuery.runQuery_DisableTriggers_MDP(cnnNew);
                                }
                                //
                                ZaldaVik_ExecuteQuery.disableNotUsedTriggers_CC_Track_ERP_ALL(cnnNew);
                            }
                            break;
                        // PAIE uses none of the shared ERP functions, procedures or triggers. It
                        // has its own history tables and procedures, and its own unused-trigger
                        // cleanup at the end.
                        case Enum_Connecteur.PAIE:
                            {
                                //
                                ZaldaVik_ExecuteQuery.runQuery_CreateHistoTables_PAIE(cnnNew); //dans le cas où le brol de vhist n'a pas été installé au préalable.
                                ZaldaVik_ExecuteQuery.runQuery_CreateStoredProcedure_PAIE(cnnNew); //prise en compte des évolutions de TI59266
                                //
                                ZaldaVik_ExecuteQuery.runQuery_DropTriggers_PAIE(cnnNew); //préliminaire obligatoire...
                                ZaldaVik_ExecuteQuery.installTriggers_PAIE(cnnNew);
                                if (_enabled)
                                {
                                    ZaldaVik_ExecuteQuery.runQuery_EnableTriggers_PAIE(cnnNew);
                                }
                                else
                                {
                                    ZaldaVik_ExecuteQuery.runQuery_DisableTriggers_PAIE(cnnNew);
                                }
                                //
                                ZaldaVik_ExecuteQuery.disableNotUsedTriggers_CC_Track_PAIE_ALL(cnnNew);
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in the lookup, the check or a query surfaces as error 10016 carrying
                // only the original message.
                throw new CustomInternalException(10016, e.Message);
            }
        }

        /// <summary>
        /// Removes triggers from the alias database according to the alias flags. With _dropTable
        /// true, it also drops the history tables and deletes that base's journal rows in the core
        /// database. When any ERP-type flag is set, all five ERP-related trigger sets are dropped,
        /// not just those of flagged modules. An alias with both ERP and PAIE flags therefore calls
        /// runQuery_DeleteJournal in both branches.
        /// </summary>
        public void doDisconnectAlias(string _aliasConnectionString, int _baseId, bool _dropTable)
        {
            try
            {
                Model_Alias mAlias = ((IcclNorsatecCoreLib)new cclNorsatecCoreLib(mDbnCoreConnectionString)).doGetNorsatecModuleAlias(NORSATEC_APPLICATION_ID.EDITRACE, _baseId);

                using (SqlConnection cnn = new SqlConnection(_aliasConnectionString))
                {
                    // Trigger drops use the alias connection. Journal deletion below uses the core
                    // connection string instead, so the two are not in one transaction.
                    cnn.Open();
                    //
                    if (mAlias.GESCOM == true || mAlias.CPTA == true || mAlias.IMMO == true || mAlias.MDP == true)
                    {
                        ZaldaVik_ExecuteQuery.runQuery_DropTriggers_ERP(cnn);
                        //
                        ZaldaVik_ExecuteQuery.runQuery_DropTriggers_GCOM(cnn);
                        ZaldaVik_ExecuteQuery.runQuery_DropTriggers_CPTA(cnn);
                        ZaldaVik_ExecuteQuery.runQuery_DropTriggers_IMMO(cnn);
                        ZaldaVik_ExecuteQuery.runQuery_DropTriggers_MDP(cnn);
                        //
                        if (_dropTable)
                        {
                            // History tables are dropped only after all triggers are gone, so no
                            // remaining trigger still references them.
                            ZaldaVik_ExecuteQuery.runQuery_DropHistoTables(cnn); //drop des V_HIST imposés par Editrace dans le cas où Editrace va être déconnecté.
                            //
                            ZaldaVik_ExecuteQuery.runQuery_DeleteJournal(mDbnCoreConnectionString, _baseId);
                        }
                    }
                    //
                    if (mAlias.PAIE == true)
                    {
                        // Handled after, and independently of, the ERP branch. A PAIE-only alias
                        // skips the ERP drops entirely.
                        ZaldaVik_ExecuteQuery.runQuery_DropTriggers_PAIE(cnn); //préliminaire obligatoire...
                        //
                        if (_dropTable)
                        {
                            ZaldaVik_ExecuteQuery.runQuery_DropHistoTables_PAIE(cnn); //drop des V_HIST_PAIE imposés par Editrace dans le cas où Editrace va être déconnecté.
                            //
                            ZaldaVik_ExecuteQuery.runQuery_DeleteJournal(mDbnCoreConnectionString, _baseId);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new CustomInternalException(10018, "Error while exectuting disconnection alias  - " + e.Message);
            }
        }

        /// <summary>
        /// Returns one trigger-name to status dictionary per flagged module, in the fixed order
        /// PAIE, GCOM, CPTA, IMMO, MDP. The list does not record which module each entry belongs
        /// to, so callers rely on this order and the flags. Example: only CPTA and MDP set gives
        /// [CPTA dictionary, MDP dictionary]. No flags gives an empty list.
        /// </summary>
        public List<IDictionary<string, Enum_TriggerStatus>> doGetTriggersStatus(string _aliasConnectionString, int _baseId)
        {
            try
            {
                List<IDictionary<string, Enum_TriggerStatus>> result = new List<IDictionary<string, Enum_TriggerStatus>>();
                //
                Model_Alias mAlias = ((IcclNorsatecCoreLib)new cclNorsatecCoreLib(mDbnCoreConnectionString)).doGetNorsatecModuleAlias(NORSATEC_APPLICATION_ID.EDITRACE, _baseId);

                using (SqlConnection cnn = new SqlConnection(_aliasConnectionString))
                {
                    cnn.Open();
                    //
                    if (mAlias.PAIE == true)
                    {
                        result.Add(ZaldaVik_ExecuteQuery.doGetTriggerStatus_PAIE(cnn));
                    }
                    //
                    if (mAlias.GESCOM == true)
                    {
                        result.Add(ZaldaVik_ExecuteQuery.doGetTriggerStatus_GCOM(cnn));
                    }
                    //
                    if (mAlias.CPTA == true)
                    {
                        result.Add(ZaldaVik_ExecuteQuery.doGetTriggerStatus_CPTA(cnn));
                    }
                    //
                    if (mAlias.IMMO == true)
                    {
                        result.Add(ZaldaVik_ExecuteQuery.doGetTriggerStatus_IMMO(cnn));
                    }
                    //
                    if (mAlias.MDP == true)
                    {
                        result.Add(ZaldaVik_ExecuteQuery.doGetTriggerStatus_MDP(cnn));
                    }
                }
                //
                return result;
            }
            catch (Exception e)
            {
                // Error 10017 is shared with doGetConnecteurStatus, so the code alone does not
                // tell which of the two failed.
                throw new CustomInternalException(10017, "Error while exectuting status  - " + e.Message);
            }
        }

        /// <summary>
        /// Switches history tracking on or off for an alias and then logs the action. _enabled
        /// equal to 0 disables; any other value, such as 1 or 2, enables. For ERP-type aliases, all
        /// five ERP-related trigger sets are toggled together whatever individual flags are set.
        /// PAIE is toggled separately.
        /// </summary>
        public void doHandleHistorisation(string _aliasConnectionString, int _baseId, string _userId, int _enabled)
        {
            try
            {
                using (SqlConnection cnn = new SqlConnection(_aliasConnectionString))
                {
                    // In this method the alias is looked up after the connection opens, so a bad
                    // alias connection string fails before the core lookup is attempted.
                    cnn.Open();
                    //on gere la désactivation et l'activation des triggers suivant _enabled
                    Model_Alias mAlias = ((IcclNorsatecCoreLib)new cclNorsatecCoreLib(mDbnCoreConnectionString)).doGetNorsatecModuleAlias(NORSATEC_APPLICATION_ID.EDITRACE, _baseId);
                    //
                    if (mAlias.GESCOM == true || mAlias.CPTA == true || mAlias.MDP == true || mAlias.IMMO == true)
                    {
                        if (_enabled == 0)
                        {
                            ZaldaVik_ExecuteQuery.runQuery_DisableTriggers_ERP(cnn);
                            ZaldaVik_ExecuteQuery.runQuery_DisableTriggers_GCOM(cnn);
                            ZaldaVik_ExecuteQuery.runQuery_DisableTriggers_CPTA(cnn);
                            ZaldaVik_ExecuteQuery.runQuery_DisableTriggers_MDP(cnn);
                            ZaldaVik_ExecuteQuery.runQuery_DisableTriggers_IMMO(cnn);
                        }
                        else
                        {
                            ZaldaVik_ExecuteQuery.runQuery_EnableTriggers_ERP(cnn);
                            ZaldaVik_ExecuteQuery.runQuery_EnableTriggers_GCOM(cnn);
                            ZaldaVik_ExecuteQuery.runQuery_EnableTriggers_CPTA(cnn);
                            ZaldaVik_ExecuteQuery.runQuery_EnableTriggers_MDP(cnn);
                            ZaldaVik_ExecuteQuery.runQuery_EnableTriggers_IMMO(cnn);
                        }
                    }
                    //
                    if (mAlias.PAIE == true)
                    {
                        if (_enabled == 0)
                        {
                            ZaldaVik_ExecuteQuery.runQuery_DisableTriggers_PAIE(cnn);
                        }
                        else
                        {
                            ZaldaVik_ExecuteQuery.runQuery_EnableTriggers_PAIE(cnn);
                        }
                    }
                    //On gere le journal
                    ZaldaVik_ExecuteQuery.runQuery_CreateJournal(mDbnCoreConnectionString, _userId, _baseId, _enabled);
                }
            }
            catch (Exception e)
            {
                throw new CustomInternalException(10019, e.Message);
            }
        }

        /// <summary>
        /// Reads every journal entry for one base from the core database's H_JOURNAL table into
        /// Model_EJournal objects. There is no ORDER BY, so the row order is whatever the server
        /// returns.
        /// </summary>
        public List<Model_EJournal> doGetJournaux(long _baseId)
        {
            try
            {
                List<Model_EJournal> mJournals = new List<Model_EJournal>();
                //
                using (SqlConnection cnn = new SqlConnection(mDbnCoreConnectionString))
                {
                    cnn.Open();
                    //on vérifie bien que l'utilisateur n'appuie pas sur le bouton journal sans avoir mit en place l'historisation ou il a été irradiée par le Daemon ^^

                    if (ZaldaVik_ExecuteQuery.doesTableExist(cnn, "H_JOURNAL") == false)
                    {
                        // A missing journal table yields an empty list rather than an error. The
                        // caller cannot tell this apart from a base that has no entries.
                        return mJournals;
                    }

                    using (SqlCommand cmd = cnn.CreateCommand())
                    {
                        // The base id is bound as a parameter rather than concatenated into the
                        // SQL text.
                        cmd.CommandText = "SELECT [ID], [USER_ID], [BASE_ID], [JOURNAL_DATE] ,[JOURNAL_MESSAGE] ,[JOURNAL_STATUS] FROM [H_JOURNAL] WHERE [BASE_ID] = @BASE_ID";
                        //
                        cmd.Parameters.Add(new SqlParameter("BASE_ID", _baseId));
                        //
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Model_EJournal mJournal = new Model_EJournal();
                                //
                                mJournal.ID = DaoUtils.getSafeInt(reader, "ID");
                                mJournal.USER_ID = DaoUtils.getSafeString(reader, "USER_ID");
                                mJournal.BASE_ID = DaoUtils.getSafeInt(reader, "BASE_ID");
                                // The integer is cast straight to the enum. A stored value with no
                                // matching member passes through as an unnamed enum value instead
                                // of failing.
                                mJournal.JOURNAL_STATUS = (Enum_EJournalStatus)DaoUtils.getSafeInt(reader, "JOURNAL_STATUS");
                                mJournal.JOURNAL_MESSAGE = DaoUtils.getSafeString(reader, "JOURNAL_MESSAGE");
                                // If getSafeDateTime returns null for a row, .Value throws
                                // InvalidOperationException. That exception is then reported as
                                // error 10020.
                                mJournal.JOURNAL_DATE = DaoUtils.getSafeDateTime(reader, "JOURNAL_DATE").Value;
                                //
                                mJournals.Add(mJournal);
                            }
                        }
                    }
                }
                return mJournals;
            }
            catch (Exception e)
            {
                throw new CustomInternalException(10020, e.Message);
            }
        }

        /// <summary>
        /// Return the Connecteur Status
        /// </summary>
        /// <param name="_aliasConnectionString"></param>
        /// <param name="_baseId"></param>
        /// <returns></returns>
        public IDictionary<Enum_Connecteur, Enum_ConnecteurStatus> doGetConnecteurStatus(string _aliasConnectionString, int _baseId)
        {
            // Summarises each connector as a single status by folding its trigger statuses through
            // _doGetStatusConnecteur. Only modules flagged on the alias are queried.
            try
            {
                // All five connectors start as INDETERMINE, and only flagged modules are
                // overwritten. An unflagged connector therefore reports the same value as one
                // whose triggers are in a mixed state.
                Dictionary<Enum_Connecteur, Enum_ConnecteurStatus> result = new Dictionary<Enum_Connecteur, Enum_ConnecteurStatus>();
                result.Add(Enum_Connecteur.GESTION_COMMERCIALE, Enum_ConnecteurStatus.INDETERMINE);
                result.Add(Enum_Connecteur.COMPTABILITE, Enum_ConnecteurStatus.INDETERMINE);
                result.Add(Enum_Connecteur.PAIE, Enum_ConnecteurStatus.INDETERMINE);
                result.Add(Enum_Connecteur.IMMOBILISATION, Enum_ConnecteurStatus.INDETERMINE);
                result.Add(Enum_Connecteur.MOYEN_DE_PAIEMENT, Enum_ConnecteurStatus.INDETERMINE);
                //
                Model_Alias mAlias = ((IcclNorsatecCoreLib)new cclNorsatecCoreLib(mDbnCoreConnectionString)).doGetNorsatecModuleAlias(NORSATEC_APPLICATION_ID.EDITRACE, _baseId);

                using (SqlConnection cnn = new SqlConnection(_aliasConnectionString))
                {
                    cnn.Open();
                    //
                    if (mAlias.PAIE == true)
                    {
                        var statusTrigger = ZaldaVik_ExecuteQuery.doGetTriggerStatus_PAIE(cnn);
                        // Each flagged module replaces its INDETERMINE default with the aggregate
                        // of its own trigger dictionary.
                        result[Enum_Connecteur.PAIE] = _doGetStatusConnecteur(statusTrigger);
                    }
                    //
                    if (mAlias.GESCOM == true)
                    {
                        var statusTrigger = ZaldaVik_ExecuteQuery.doGetTriggerStatus_GCOM(cnn);
                        result[Enum_Connecteur.GESTION_COMMERCIALE] = _doGetStatusConnecteur(statusTrigger);
                    }
                    //
                    if (mAlias.CPTA == true)
                    {
                        var statusTrigger = ZaldaVik_ExecuteQuery.doGetTriggerStatus_CPTA(cnn);
                        result[Enum_Connecteur.COMPTABILITE] = _doGetStatusConnecteur(statusTrigger);
                    }
                    //
                    if (mAlias.IMMO == true)
                    {
                        var statusTrigger = ZaldaVik_ExecuteQuery.doGetTriggerStatus_IMMO(cnn);
                        result[Enum_Connecteur.IMMOBILISATION] = _doGetStatusConnecteur(statusTrigger);
                    }
                    //
                    if (mAlias.MDP == true)
                    {
                        var statusTrigger = ZaldaVik_ExecuteQuery.doGetTriggerStatus_MDP(cnn);
                        result[Enum_Connecteur.MOYEN_DE_PAIEMENT] = _doGetStatusConnecteur(statusTrigger);
                    }
                }
                //
                return result;
            }
            catch (Exception e)
            {
                throw new CustomInternalException(10017, e.Message);
            }
        }

        /// <summary>
        /// Reduces one module's trigger statuses to a connector status by testing ENABLED, then
        /// DISABLED, then ABSENT, and returns the first value shared by every trigger. Example:
        /// {ENABLED, ENABLED} gives ENABLED, and {ENABLED, DISABLED} gives INDETERMINE. An empty
        /// dictionary satisfies the first test (0 == 0) and returns ENABLED.
        /// </summary>
        private Enum_ConnecteurStatus _doGetStatusConnecteur(IDictionary<String, Enum_TriggerStatus> statusTriggers)
        {
            if (statusTriggers.Count(s => s.Value == Enum_TriggerStatus.ENABLED) == statusTriggers.Count)
            {
                return Enum_ConnecteurStatus.ENABLED;
            }
            else if (statusTriggers.Count(s => s.Value == Enum_TriggerStatus.DISABLED) == statusTriggers.Count)
            {
                return Enum_ConnecteurStatus.DISABLED;
            }
            else if (statusTriggers.Count(s => s.Value == Enum_TriggerStatus.ABSENT) == statusTriggers.Count)
            {
                return Enum_ConnecteurStatus.NOT_INSTALLED;
            }
            else
            { // Même si toutes les valeurs sont différentes de ABSENT, ENABLED, DISABLED, on retourne quand même INDETERMINE par défaut
                // Reached for any mix of statuses, or when all triggers share some status other
                // than the three tested above.
                return Enum_ConnecteurStatus.INDETERMINE;
            }
        }

    }
}
