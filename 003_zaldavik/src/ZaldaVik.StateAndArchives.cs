/*
 * ZaldaVik, continued: the global state of an alias, its error log (read and mailed) and
 * the archives of its history tables.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using melvatra.Common.Exceptions;
using melvatra.Common.Libs.NorsatecCoreLib;
using melvatra.Common.Models;
using melvatra.Common.Utils.EmailUtils;
using melvatra.Utils;
using zaldavik.Utils;

namespace zaldavik
{
    public partial class ZaldaVik
    {
        /// <summary>
        /// One state per distinct status among the connectors of the alias, then ERRORS_LOGGED when
        /// the error log holds rows.
        /// </summary>
        public List<Enum_GlobalState> doGetGlobalStates(string _aliasConnectionString, int _baseId)
        {
            try
            {
                // Reads this base's alias from the core database; its PAIE, GESCOM, CPTA, IMMO and
                // MDP flags decide which connector statuses count.
                Model_Alias mAlias = ((IcclNorsatecCoreLib)new cclNorsatecCoreLib(mDbnCoreConnectionString)).doGetNorsatecModuleAlias(NORSATEC_APPLICATION_ID.EDITRACE, _baseId);
                // The statuses come from the alias's own database. When a chosen connector has no
                // entry here, the lookup below throws KeyNotFoundException, and that ends as error
                // 10017.
                IDictionary<Enum_Connecteur, Enum_ConnecteurStatus> mStatus = doGetConnecteurStatus(_aliasConnectionString, _baseId);
                // The connectors the alias does not use read INDETERMINE there, so they are left out.
                List<Enum_Connecteur> mConnecteurs = new List<Enum_Connecteur>();
                // Only a flag equal to true adds a connector. With no flag set, the list stays
                // empty and the result holds at most ERRORS_LOGGED. Example: PAIE and CPTA both
                // ENABLED give a single ENABLED, while PAIE DISABLED and CPTA ENABLED give both
                // states.
                if (mAlias.PAIE == true) mConnecteurs.Add(Enum_Connecteur.PAIE);
                if (mAlias.GESCOM == true) mConnecteurs.Add(Enum_Connecteur.GESTION_COMMERCIALE);
                if (mAlias.CPTA == true) mConnecteurs.Add(Enum_Connecteur.COMPTABILITE);
                if (mAlias.IMMO == true) mConnecteurs.Add(Enum_Connecteur.IMMOBILISATION);
                if (mAlias.MDP == true) mConnecteurs.Add(Enum_Connecteur.MOYEN_DE_PAIEMENT);
                //
                List<Enum_GlobalState> result = mConnecteurs.Select(c => (Enum_GlobalState)mStatus[c]).Distinct().ToList();
                // The whole log is read only so it can be counted, and a database without CC_ELOG
                // counts as zero. A failure there arrives already wrapped as 10022 and is wrapped
                // again below as 10017.
                if (doGetErrorLogs(_aliasConnectionString).Count > 0)
                {
                    result.Add(Enum_GlobalState.ERRORS_LOGGED);
                }
                return result;
            }
            catch (Exception e)
            {
                // Every exception raised in the block, whatever its type or code, leaves as code
                // 10017 with its message appended to the text.
                throw new CustomInternalException(10017, "Error while exectuting status  - " + e.Message);
            }
        }

        /// <summary>
        /// Rows of the client database's error log, newest first; none when the table is absent.
        /// </summary>
        public List<Model_ELog> doGetErrorLogs(string _aliasConnectionString)
        {
            try
            {
                List<Model_ELog> mLogs = new List<Model_ELog>();
                // Each call opens a new connection to the client database, and the using closes it
                // on the early return as well.
                using (SqlConnection cnn = new SqlConnection(_aliasConnectionString))
                {
                    cnn.Open();
                    // A database without the CC_ELOG table gives an empty list instead of an SQL
                    // error on the SELECT.
                    if (ZaldaVik_ExecuteQuery.doesTableExist(cnn, "CC_ELOG") == false)
                    {
                        return mLogs;
                    }

                    using (SqlCommand cmd = cnn.CreateCommand())
                    {
                        // Rows come newest first, and rows that share the same ERROR_DATE are
                        // ordered by ID descending, so the order is stable.
                        cmd.CommandText = "SELECT [ID], [ERROR_DATE], [TRIGGER_NAME], [ERROR_NUMBER], [ERROR_SEVERITY], [ERROR_LINE], [ERROR_MESSAGE], [UTILISATEUR], [OP_CBUSERNAME], [REACTIVATED_TRIGGER], [IS_MAILED] FROM [CC_ELOG] ORDER BY [ERROR_DATE] DESC, [ID] DESC";
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Model_ELog mLog = new Model_ELog();
                                //
                                mLog.ID = DaoUtils.getSafeInt(reader, "ID");
                                // Value throws InvalidOperationException when getSafeDateTime
                                // gives null, and that fails the whole read as 10022.
                                mLog.ERROR_DATE = DaoUtils.getSafeDateTime(reader, "ERROR_DATE").Value;
                                mLog.TRIGGER_NAME = DaoUtils.getSafeString(reader, "TRIGGER_NAME");
                                mLog.ERROR_NUMBER = DaoUtils.getSafeInt(reader, "ERROR_NUMBER");
                                mLog.ERROR_SEVERITY = DaoUtils.getSafeInt(reader, "ERROR_SEVERITY");
                                mLog.ERROR_LINE = DaoUtils.getSafeInt(reader, "ERROR_LINE");
                                mLog.ERROR_MESSAGE = DaoUtils.getSafeString(reader, "ERROR_MESSAGE");
                                mLog.UTILISATEUR = DaoUtils.getSafeString(reader, "UTILISATEUR");
                                mLog.OP_CBUSERNAME = DaoUtils.getSafeString(reader, "OP_CBUSERNAME");
                                // If getSafeBool gives null, comparing to true counts it as false,
                                // so doSendErrorLogs treats such a row as not yet mailed and sends
                                // it.
                                mLog.REACTIVATED_TRIGGER = DaoUtils.getSafeBool(reader, "REACTIVATED_TRIGGER") == true;
                                mLog.IS_MAILED = DaoUtils.getSafeBool(reader, "IS_MAILED") == true;
                                //
                                mLogs.Add(mLog);
                            }
                        }
                    }
                }
                return mLogs;
            }
            catch (Exception e)
            {
                // Any failure, a refused connection included, becomes 10022; doGetGlobalStates and
                // doSendErrorLogs catch it and wrap it again under their own codes.
                throw new CustomInternalException(10022, EditraceEnvDaoErrorMessages.ERR_10022 + "- " + e.Message);
            }
        }

        /// <summary>
        /// Mails the error-log rows not sent yet to the notification address of the settings, then
        /// marks them IS_MAILED. Nothing is sent when every row was already mailed.
        /// </summary>
        public void doSendErrorLogs(string _aliasConnectionString, int _baseId)
        {
            try
            {
                // The full log is read and then filtered in memory, which keeps the newest-first
                // order that the DETAILS lines follow.
                List<Model_ELog> mLogs = doGetErrorLogs(_aliasConnectionString).Where(l => l.IS_MAILED == false).ToList();
                // Leaving before the core database is read means no SMTP settings or alias are
                // needed when nothing is pending.
                if (mLogs.Count == 0) { return; }
                //
                cclNorsatecCoreLib mCoreLib = new cclNorsatecCoreLib(mDbnCoreConnectionString);
                // One core library instance supplies the parameters, the alias and, further down,
                // the SMTP password.
                Model_Params mParams = ((IcclNorsatecCoreLib)mCoreLib).doGetAppParams();
                Model_Alias mAlias = ((IcclNorsatecCoreLib)mCoreLib).doGetNorsatecModuleAlias(NORSATEC_APPLICATION_ID.EDITRACE, _baseId);
                // A fresh config is built for this send only, filled from the core parameters;
                // EMAIL_NOTIFICATION is set here and is also used as the recipient.
                cclEmailConfig mEmailConfig = new cclEmailConfig();
                mEmailConfig.SMTP_HOST = mParams.SMTP_HOST;
                mEmailConfig.SMTP_PORT = mParams.SMTP_PORT;
                mEmailConfig.SMTP_USERNAME = mParams.SMTP_USERNAME;
                // A server without login needs no password (doGetSMTPPasswordAction throws when it is empty).
                mEmailConfig.SMTP_PASSWORD = String.IsNullOrEmpty(mParams.SMTP_USERNAME) ? null : mCoreLib.doGetSMTPPasswordAction();
                mEmailConfig.EMAIL_NOTIFICATION = mParams.EMAIL_NOTIFICATION;
                //
                Dictionary<string, object> mModel = new Dictionary<string, object>()
                {
                    { "NOM_BASE", mAlias.NOM_BASE },
                    { "NB_ERREURS", mLogs.Count },
                    { "DETAILS", String.Join(Environment.NewLine, mLogs.Select(l => String.Format("{0:dd/MM/yyyy HH:mm:ss} - {1} - {2} : {3}", l.ERROR_DATE, l.TRIGGER_NAME, l.ERROR_NUMBER, l.ERROR_MESSAGE))) }
                };
                // The model holds the base name, the number of rows sent and one DETAILS line per
                // row: the row's date as dd/MM/yyyy HH:mm:ss, then the trigger name, the error
                // number and the message, joined by ' - ' and ' : '.
                IcclEmailUtils mEmailUtils = new cclEmailUtils(typeof(ZaldaVik).Assembly, mEmailConfig);
                // GetAwaiter().GetResult() blocks until the send ends, so a failed send throws
                // here before the UPDATE and the rows stay unmarked for a later call. Example:
                // pending IDs 12, 9 and 7 give @LAST_ID 12.
                mEmailUtils.doSendEmailAction_cclEmailUtils(mParams.EMAIL_NOTIFICATION, "Editrace - erreurs des déclencheurs de la base " + mAlias.NOM_BASE, "error-logs.cshtml", mModel).GetAwaiter().GetResult();
                // Only the rows just sent are marked; a row logged meanwhile waits for the next sending.
                ZaldaVik_ExecuteQuery.doExecuteNonQueryScriptsAction("UPDATE [CC_ELOG] SET [IS_MAILED] = 1 WHERE [IS_MAILED] = 0 AND [ID] <= @LAST_ID", _aliasConnectionString, new SqlParameter("@LAST_ID", mLogs.Max(l => l.ID)));
            }
            catch (Exception e)
            {
                // A failure at any step is reported as 10023. If only the UPDATE fails, the mail
                // has already gone, and the same rows are mailed again on the next call.
                throw new CustomInternalException(10023, EditraceEnvDaoErrorMessages.ERR_10023 + "- " + e.Message);
            }
        }

        /// <summary>
        /// The archivings of a base recorded in the core database, newest first.
        /// </summary>
        public List<Model_Archive> doGetArchiveHistory(int _baseId)
        {
            try
            {
                List<Model_Archive> mArchives = new List<Model_Archive>();
                // The query reads the core database rather than a client one, so the base id alone
                // selects the rows.
                using (SqlConnection cnn = new SqlConnection(mDbnCoreConnectionString))
                {
                    cnn.Open();
                    // A core database without H_ARCHIVE gives an empty list.
                    if (ZaldaVik_ExecuteQuery.doesTableExist(cnn, "H_ARCHIVE") == false)
                    {
                        return mArchives;
                    }

                    using (SqlCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT [ID], [BASE_ID], [DATE_CREATION], [LIBELLE], [NOM_BASE], [NOM_BASE_ARCHIVE], [DATE_ARCHIVE_FROM], [DATE_ARCHIVE_TO], [EVENTHIST_DATA], [INFOSHIST_DATA] FROM [H_ARCHIVE] WHERE [BASE_ID] = @BASE_ID ORDER BY [DATE_CREATION] DESC, [ID] DESC";
                        // The parameter is named without '@', which SqlClient accepts, and it
                        // binds to @BASE_ID in the query.
                        cmd.Parameters.Add(new SqlParameter("BASE_ID", _baseId));
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Model_Archive mArchive = new Model_Archive();
                                //
                                mArchive.ID = DaoUtils.getSafeInt(reader, "ID");
                                mArchive.BASE_ID = DaoUtils.getSafeInt(reader, "BASE_ID");
                                // Value throws when a date comes back null, and that fails the
                                // whole history as 10024; DATE_ARCHIVE_FROM and DATE_ARCHIVE_TO
                                // below are read the same way.
                                mArchive.DATE_CREATION = DaoUtils.getSafeDateTime(reader, "DATE_CREATION").Value;
                                mArchive.LIBELLE = DaoUtils.getSafeString(reader, "LIBELLE");
                                mArchive.NOM_BASE = DaoUtils.getSafeString(reader, "NOM_BASE");
                                mArchive.NOM_BASE_ARCHIVE = DaoUtils.getSafeString(reader, "NOM_BASE_ARCHIVE");
                                mArchive.DATE_ARCHIVE_FROM = DaoUtils.getSafeDateTime(reader, "DATE_ARCHIVE_FROM").Value;
                                mArchive.DATE_ARCHIVE_TO = DaoUtils.getSafeDateTime(reader, "DATE_ARCHIVE_TO").Value;
                                mArchive.EVENTHIST_DATA = DaoUtils.getSafeInt(reader, "EVENTHIST_DATA");
                                mArchive.INFOSHIST_DATA = DaoUtils.getSafeInt(reader, "INFOSHIST_DATA");
                                //
                                mArchives.Add(mArchive);
                            }
                        }
                    }
                }
                return mArchives;
            }
            catch (Exception e)
            {
                // Any failure becomes 10024, with the inner message appended.
                throw new CustomInternalException(10024, EditraceEnvDaoErrorMessages.ERR_10024 + "- " + e.Message);
            }
        }

        /// <summary>
        /// Moves the history rows dated from _dateFrom to _dateTo (both included) into the archive
        /// tables of the same client database, in one transaction, then records the archiving with
        /// its row counts in H_ARCHIVE.
        /// </summary>
        public void doArchiveData(string _aliasConnectionString, int _baseId, DateTime _dateFrom, DateTime _dateTo)
        {
            try
            {
                // The alias is read before anything moves, only for the NOM_BASE written to
                // H_ARCHIVE; a null NOM_BASE is stored as NULL.
                Model_Alias mAlias = ((IcclNorsatecCoreLib)new cclNorsatecCoreLib(mDbnCoreConnectionString)).doGetNorsatecModuleAlias(NORSATEC_APPLICATION_ID.EDITRACE, _baseId);
                int nbEventHist, nbInfosHist;
                string nomBaseArchive;
                using (SqlConnection cnn = new SqlConnection(_aliasConnectionString))
                {
                    cnn.Open();
                    // This is the name of the client database the connection opened. The _ARCHIVE
                    // tables sit in this same database, and this name becomes NOM_BASE_ARCHIVE.
                    nomBaseArchive = cnn.Database;
                    // If either table's move throws, Commit is skipped and disposing the
                    // uncommitted SqlTransaction rolls both moves back, so no table is left half
                    // moved.
                    using (SqlTransaction transaction = cnn.BeginTransaction())
                    {
                        // Each call returns the number of rows copied into the table's _ARCHIVE
                        // twin; these two counts become EVENTHIST_DATA and INFOSHIST_DATA.
                        nbEventHist = _doArchiveTable(transaction, "CC_EVENTHIST", _dateFrom, _dateTo);
                        nbInfosHist = _doArchiveTable(transaction, "CC_INFOSHIST", _dateFrom, _dateTo);
                        // The H_ARCHIVE row is written after this commit, on a separate connection
                        // to the core database. If that insert fails, the rows stay moved and no
                        // record of the archiving exists.
                        transaction.Commit();
                    }
                }
                //
                ZaldaVik_ExecuteQuery.doExecuteNonQueryScriptsAction(@"INSERT INTO [H_ARCHIVE]([BASE_ID], [DATE_CREATION], [LIBELLE], [NOM_BASE], [NOM_BASE_ARCHIVE], [DATE_ARCHIVE_FROM], [DATE_ARCHIVE_TO], [EVENTHIST_DATA], [INFOSHIST_DATA])
                                VALUES(@BASE_ID, @DATE_CREATION, @LIBELLE, @NOM_BASE, @NOM_BASE_ARCHIVE, @DATE_ARCHIVE_FROM, @DATE_ARCHIVE_TO, @EVENTHIST_DATA, @INFOSHIST_DATA)", mDbnCoreConnectionString,
                    new SqlParameter("@BASE_ID", _baseId),
                    new SqlParameter("@DATE_CREATION", DateTime.Now),
                    new SqlParameter("@LIBELLE", String.Format("Archivage du {0:dd/MM/yyyy} au {1:dd/MM/yyyy}", _dateFrom, _dateTo)),
                    new SqlParameter("@NOM_BASE", (object)mAlias.NOM_BASE ?? DBNull.Value),
                    new SqlParameter("@NOM_BASE_ARCHIVE", nomBaseArchive),
                    new SqlParameter("@DATE_ARCHIVE_FROM", _dateFrom),
                    new SqlParameter("@DATE_ARCHIVE_TO", _dateTo),
                    new SqlParameter("@EVENTHIST_DATA", nbEventHist),
                    new SqlParameter("@INFOSHIST_DATA", nbInfosHist));
            }
            catch (Exception e)
            {
                // The move and the record reach this point alike on failure. LIBELLE shows only
                // the day of each bound, as dd/MM/yyyy, while the move compared full date-times;
                // DATE_CREATION is the local time of the machine running this code.
                throw new CustomInternalException(10025, EditraceEnvDaoErrorMessages.ERR_10025 + "- " + e.Message);
            }
        }

        /// <summary>
        /// Copies the rows of the period into the table's _ARCHIVE twin, deletes them, and returns
        /// how many were moved. The table name comes from this class only.
        /// </summary>
        private static int _doArchiveTable(SqlTransaction _transaction, string _tableName, DateTime _dateFrom, DateTime _dateTo)
        {
            // One list serves both the INSERT and the SELECT, so columns pair by position, and the
            // _ARCHIVE table must accept explicit values for all eight columns, ID included.
            const string columns = "[ID], [TRIGGER_NAME], [TABLE_NAME], [OPERATION], [ROWS_COUNT], [EVENT_DATE], [UTILISATEUR], [POSTE]";
            // Both bounds are inclusive and compare full date-times, so with _dateTo at midnight,
            // events later that same day stay in place. The INSERT and the DELETE share this
            // filter.
            const string period = " WHERE [EVENT_DATE] >= @DATE_FROM AND [EVENT_DATE] <= @DATE_TO";
            using (SqlCommand cmd = _transaction.Connection.CreateCommand())
            {
                // SqlClient refuses to run a command whose Transaction is not set when its
                // connection has a pending local transaction.
                cmd.Transaction = _transaction;
                // The parameters are added once and kept for both statements, since only
                // CommandText changes between them.
                cmd.Parameters.Add(new SqlParameter("@DATE_FROM", _dateFrom));
                cmd.Parameters.Add(new SqlParameter("@DATE_TO", _dateTo));
                // Identifiers cannot be SQL parameters, so the table name is joined into the text
                // inside brackets.
                cmd.CommandText = "INSERT INTO [" + _tableName + "_ARCHIVE] (" + columns + ") SELECT " + columns + " FROM [" + _tableName + "]" + period;
                // The count reported is the INSERT's; the DELETE's affected-row count is not used.
                int count = cmd.ExecuteNonQuery();
                cmd.CommandText = "DELETE FROM [" + _tableName + "]" + period;
                cmd.ExecuteNonQuery();
                return count;
            }
        }
    }
}
