/*
 * Resolves an alias from its GUID, then forwards that alias's connection string and ID to a
 * ZaldaVik instance to read or change trigger states, the activity journal, error logs and
 * archives. Every public action starts with the private alias lookup, which throws when no alias
 * matches the GUID, so nothing reaches ZaldaVik without a resolved alias. Read actions turn the
 * results into either startup info or an AbsGrid. An AbsGrid holds column definitions, plus rows
 * that are dictionaries keyed by each column's datasource name. Apart from the injected unit of
 * work and the ZaldaVik instance made in the constructor, the actions share no state, and they
 * need no calling order.
 */
namespace cadmin_api.Services.EditraceService
{
    using zaldavik;
    using zaldavik.Utils;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using cadmin_api.StartupInfos;
    using melvatra.Common.Models;
    using cadmin_api.Models;
    using System.Diagnostics;

    /// <summary>
    /// Each action is independent; the only shared members are the two readonly fields set once in
    /// the constructor.
    /// </summary>
    public class EditraceService : IEditraceService
    {

        #region Attributes ================================

        /// <summary>
        /// Supplies AliasDao for the GUID lookup and UserDao for resolving users in the
        /// historisation actions.
        /// </summary>
        private readonly Data.UnitOfWork.IUnitOfWork mUnitOfWork;
        /// <summary>
        /// Every trigger, journal, error log and archive operation in this class goes through this
        /// instance.
        /// </summary>
        private readonly IZaldaVik mZaldaVik;

        #endregion

        #region Constructors ==============================

        public EditraceService(Data.UnitOfWork.IUnitOfWork _unitOfWork)
        {
            this.mUnitOfWork = _unitOfWork;
            // ZaldaVik is constructed here rather than injected, so each EditraceService instance
            // owns its own copy, and swapping it for another implementation means changing this
            // line.
            this.mZaldaVik = new ZaldaVik();
        }

        #endregion

        #region Actions ===================================

        /// <summary>
        /// Contains no await, so it completes synchronously and returns an already completed task.
        /// Example: an alias with PAIE and CPTA true and the other three flags false ends with two
        /// label entries, and the statuses are filtered down by the same two flags.
        /// </summary>
        public async Task<StartupInfos_Editrace> doGetStartupInfosAction_EdiTrace(string _aliasGuid)
        {
            Model_Alias iAlias = this._doGetAliasAction_Editrace(_aliasGuid);

            StartupInfos_Editrace iStartupInfos = new StartupInfos_Editrace
            {
                mConnecteursStatutsLabels = new Dictionary<Enum_Connecteur, string>
                {
                    {Enum_Connecteur.PAIE,"Activer les déclencheurs Paie"},
                    {Enum_Connecteur.GESTION_COMMERCIALE,"Activer les déclencheurs Gescom"},
                    {Enum_Connecteur.COMPTABILITE,"Activer les déclencheurs Comptabilité"},
                    {Enum_Connecteur.IMMOBILISATION,"Activer les déclencheurs Immobilisation"},
                    {Enum_Connecteur.MOYEN_DE_PAIEMENT,"Activer les déclencheurs Moyen de Paiement"}
                }
            };

            // The five alias flags prune the label dictionary first; the same flags are applied
            // again to the statuses below, because the status dictionary comes from a separate
            // call.
            if (!iAlias.PAIE) iStartupInfos.mConnecteursStatutsLabels.Remove(Enum_Connecteur.PAIE);
            if (!iAlias.GESCOM) iStartupInfos.mConnecteursStatutsLabels.Remove(Enum_Connecteur.GESTION_COMMERCIALE);
            if (!iAlias.CPTA) iStartupInfos.mConnecteursStatutsLabels.Remove(Enum_Connecteur.COMPTABILITE);
            if (!iAlias.IMMO) iStartupInfos.mConnecteursStatutsLabels.Remove(Enum_Connecteur.IMMOBILISATION);
            if (!iAlias.MDP) iStartupInfos.mConnecteursStatutsLabels.Remove(Enum_Connecteur.MOYEN_DE_PAIEMENT);

            // This assignment replaces the statuses object, so the pruning must come after it
            // rather than before.
            iStartupInfos.mConnecteursStatuts = mZaldaVik.doGetConnecteurStatus(iAlias.CONNECTION_STRING, iAlias.ID);

            if (!iAlias.PAIE) iStartupInfos.mConnecteursStatuts.Remove(Enum_Connecteur.PAIE);
            if (!iAlias.GESCOM) iStartupInfos.mConnecteursStatuts.Remove(Enum_Connecteur.GESTION_COMMERCIALE);
            if (!iAlias.CPTA) iStartupInfos.mConnecteursStatuts.Remove(Enum_Connecteur.COMPTABILITE);
            if (!iAlias.IMMO) iStartupInfos.mConnecteursStatuts.Remove(Enum_Connecteur.IMMOBILISATION);
            if (!iAlias.MDP) iStartupInfos.mConnecteursStatuts.Remove(Enum_Connecteur.MOYEN_DE_PAIEMENT);

            return iStartupInfos;
        }

        /// <summary>
        /// Unlike the other actions, this one also requires the alias to be connected and to have a
        /// non-empty connection string before ZaldaVik is called.
        /// </summary>
        public List<Enum_GlobalState> doGetAliasStatutAction_Editrace(string _aliasGuid)
        {
            Model_Alias iAlias = this._doGetAliasAction_Editrace(_aliasGuid);

            // Either failed check throws a CustomInternalException with code -1 and the stack
            // trace captured at this point.
            if (!iAlias.IS_CONNECTED || String.IsNullOrEmpty(iAlias.CONNECTION_STRING))
                throw new melvatra.Common.Exceptions.CustomInternalException(-1, "L'alias sélectionné n'est pas configuré", new StackTrace().ToString());

            return mZaldaVik.doGetGlobalStates(iAlias.CONNECTION_STRING, iAlias.ID);
        }

        /// <summary>
        /// Passes true to doHandleTrigger once per connector, in list order. An empty list makes no
        /// calls, a duplicate connector is handled twice, and a null list throws when the foreach
        /// starts.
        /// </summary>
        public  void doEnableTriggerStatutAction_Editrace(string _aliasGuid, List<Enum_Connecteur> _connecteurs)
        {
            Model_Alias iAlias = this._doGetAliasAction_Editrace(_aliasGuid);

            foreach (var item in _connecteurs)
            {
                 mZaldaVik.doHandleTrigger(iAlias.CONNECTION_STRING, iAlias.ID, item, true);
            }
        }

        /// <summary>
        /// Only the Id of the given user is read. It is looked up again through UserDao, and the
        /// reloaded user's Id is what gets forwarded.
        /// </summary>
        public async Task doSaveTriggerHistorisationAction_Editrace(string _aliasGuid, Model_User _user, bool _enabled)
        {
            Model_Alias iAlias = this._doGetAliasAction_Editrace(_aliasGuid);
            // If FindByIdAsync returns null, reading user.Id on the next line throws a
            // NullReferenceException.
            Model_User user = await this.mUnitOfWork.UserDao.FindByIdAsync(_user.Id, System.Threading.CancellationToken.None);
            // The flag is sent as an integer: true becomes 1, false becomes 0.
            mZaldaVik.doHandleHistorisation(iAlias.CONNECTION_STRING, iAlias.ID, user.Id, (_enabled) ? 1 : 0);
        }

        /// <summary>
        /// Builds a three-column grid with one row per trigger. The raw status is kept in the
        /// hidden is_disabled column, and the visible Statut column shows its label.
        /// </summary>
        public AbsGrid doBuildGridTriggerStatutsAction_Editrace(string _aliasGuid)
        {
            Model_Alias iAlias = this._doGetAliasAction_Editrace(_aliasGuid);

            AbsGrid iAbsGrid = new AbsGrid();
            List<AbsColumn> iAbsColumns = new List<AbsColumn>();

            iAbsColumns.Add(new AbsColumn { mDatasource = "name", mTitle = "Déclencheur", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.STRING, mVisible = true });
            iAbsColumns.Add(new AbsColumn { mDatasource = "is_disabled", mTitle = "is_disabled", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.BOOLEAN, mVisible = false });
            iAbsColumns.Add(new AbsColumn { mDatasource = "is_disabled_LIBELLE", mTitle = "Statut", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.STRING, mVisible = true });
            
            iAbsGrid.mAbsColumns = iAbsColumns;
            // mColumns and mColumnNames both receive the datasource keys, not the titles. The row
            // dictionaries below use exactly these keys, so renaming a datasource means changing
            // the matching row key too.
            iAbsGrid.mColumns = iAbsColumns.Select(k => k.mDatasource).ToList();
            iAbsGrid.mColumnNames = iAbsColumns.Select(k => k.mDatasource).ToList();

            // Each list element is a dictionary that can hold several triggers. The nested loops
            // flatten them, so two dictionaries with 2 and 3 entries give 5 rows.
            List<IDictionary<string, Enum_TriggerStatus>> iDbmItems = mZaldaVik.doGetTriggersStatus(iAlias.CONNECTION_STRING, iAlias.ID);
           
            List<Dictionary<string, object>> iData = new List<Dictionary<string, object>>();
            Dictionary<string, object> iRow;
            foreach (var iDbmItem in iDbmItems)
            {
                foreach (var item in iDbmItem)
                {
                    // A fresh dictionary is needed for each trigger, because reusing one would
                    // make Add throw on the duplicate "name" key.
                    iRow = new Dictionary<string, object>();
                    iRow.Add("name", item.Key);
                    iRow.Add("is_disabled", item.Value);
                    // The labels map ENABLED to "Activé" and DISABLED to "Désactivé"; every other
                    // status reads "Absent". Changing the labels changes what the status column
                    // shows.
                    iRow.Add("is_disabled_LIBELLE", item.Value == Enum_TriggerStatus.ENABLED ? "Activé" : item.Value == Enum_TriggerStatus.DISABLED ? "Désactivé"  : "Absent");
                    iData.Add(iRow);
                }
            }
           
            iAbsGrid.mData = iData;
           
            return iAbsGrid;
        }

        /// <summary>
        /// Builds the activity journal grid. The users are looked up one at a time, each awaited in
        /// turn, so the number of UserDao queries equals the number of journal entries.
        /// </summary>
        public async Task<AbsGrid> doBuildGridTriggerHistorisationAction_Editrace(string _aliasGuid)
        {
            Model_Alias iAlias = this._doGetAliasAction_Editrace(_aliasGuid);

            AbsGrid _absGrid = new AbsGrid();
            List<AbsColumn> _absColumns = new List<AbsColumn>();

            // The ID, USER_ID and JOURNAL_STATUS columns stay hidden but are still filled in each
            // row, so the client can read the raw values.
            _absColumns.Add(new AbsColumn { mDatasource = "ID", mTitle = "ID", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.NUMERIQUE, mVisible = false });
            _absColumns.Add(new AbsColumn { mDatasource = "USER_ID", mTitle = "USER_ID", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.STRING, mVisible = false});
            _absColumns.Add(new AbsColumn { mDatasource = "JOURNAL_DATE", mTitle = "Date", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.DATETIME, mVisible = true });
            _absColumns.Add(new AbsColumn { mDatasource = "USERNAME", mTitle = "Utilisateur", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.STRING, mVisible = true }); 
            _absColumns.Add(new AbsColumn { mDatasource = "JOURNAL_MESSAGE", mTitle = "Activité", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.STRING, mVisible = true });
            _absColumns.Add(new AbsColumn { mDatasource = "JOURNAL_STATUS", mTitle = "JOURNAL_STATUS", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.STRING, mVisible = false });
            _absColumns.Add(new AbsColumn { mDatasource = "JOURNAL_STATUS_LIBELLE", mTitle = "Statut", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.STRING, mVisible = true });

            _absGrid.mAbsColumns = _absColumns;
            _absGrid.mColumns = _absColumns.Select(k => k.mDatasource).ToList();
            _absGrid.mColumnNames = _absColumns.Select(k => k.mDatasource).ToList();

            // The journal is fetched by alias ID alone, without the alias connection string.
            List<Model_EJournal> _dbmItems = mZaldaVik.doGetJournaux(iAlias.ID);

            List<Dictionary<string, object>> _data = new List<Dictionary<string, object>>();
            foreach (Model_EJournal _dbmItem in _dbmItems)
            {
                // This lookup can return null, which the USERNAME expression below handles.
                var user = await this.mUnitOfWork.UserDao.FindByIdAsync(_dbmItem.USER_ID, System.Threading.CancellationToken.None);
                Dictionary<string, object> _row = new Dictionary<string, object>();
                _row.Add("ID", _dbmItem.ID);
                _row.Add("USER_ID", _dbmItem.USER_ID);
                _row.Add("JOURNAL_DATE", _dbmItem.JOURNAL_DATE);
                // The name falls back in three steps: the found user's UserName; "Utilisateur
                // Système" when no user is found and USER_ID is "0"; otherwise an empty string.
                // For example, USER_ID "0" with no stored user gives "Utilisateur Système".
                _row.Add("USERNAME", user != null ? user.UserName : _dbmItem.USER_ID == "0" ? "Utilisateur Système" :  String.Empty) ;
                _row.Add("JOURNAL_MESSAGE", _dbmItem.JOURNAL_MESSAGE);
                _row.Add("JOURNAL_STATUS", _dbmItem.JOURNAL_STATUS);
                // Only ACTIVATION reads as "Activation"; every other status is labelled
                // "Désactivation".
                _row.Add("JOURNAL_STATUS_LIBELLE", _dbmItem.JOURNAL_STATUS == Enum_EJournalStatus.ACTIVATION ? "Activation" : "Désactivation");
               
                _data.Add(_row);
            }

            _absGrid.mData = _data;

            return _absGrid;
        }

        /// <summary>
        /// Builds the error log grid. Only ID, date, trigger name, message and notification are
        /// visible; the other error fields are carried in hidden columns.
        /// </summary>
        public AbsGrid doBuildGridTriggerActivitiesAction_Editrace(string _aliasGuid)
        {
            Model_Alias iAlias = this._doGetAliasAction_Editrace(_aliasGuid);

            AbsGrid _absGrid = new AbsGrid();
            List<AbsColumn> _absColumns = new List<AbsColumn>();

            // ID is typed STRING here but NUMERIQUE in the journal grid, so clients read the two
            // ID columns with different data types.
            _absColumns.Add(new AbsColumn { mDatasource = "ID", mTitle = "ID", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.STRING, mVisible = false });
            _absColumns.Add(new AbsColumn { mDatasource = "ERROR_DATE", mTitle = "Date", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.DATETIME, mVisible = true });
            _absColumns.Add(new AbsColumn { mDatasource = "TRIGGER_NAME", mTitle = "Déclencheur", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.STRING, mVisible = true });
            _absColumns.Add(new AbsColumn { mDatasource = "ERROR_NUMBER", mTitle = "ERROR_NUMBER", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.STRING, mVisible = false });
            _absColumns.Add(new AbsColumn { mDatasource = "ERROR_SEVERITY", mTitle = "ERROR_SEVERITY", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.STRING, mVisible = false });
            _absColumns.Add(new AbsColumn { mDatasource = "ERROR_LINE", mTitle = "ERROR_LINE", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.STRING, mVisible = false });
            _absColumns.Add(new AbsColumn { mDatasource = "ERROR_MESSAGE", mTitle = "Message", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.STRING, mVisible = true });           
            _absColumns.Add(new AbsColumn { mDatasource = "UTILISATEUR", mTitle = "UTILISATEUR", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.STRING, mVisible = false });            
            _absColumns.Add(new AbsColumn { mDatasource = "OP_CBUSERNAME", mTitle = "OP_CBUSERNAME", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.STRING, mVisible = false });            
            _absColumns.Add(new AbsColumn { mDatasource = "REACTIVATED_TRIGGER", mTitle = "REACTIVATED_TRIGGER", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.STRING, mVisible = false });
            _absColumns.Add(new AbsColumn { mDatasource = "IS_MAILED", mTitle = "Notification", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.STRING, mVisible = true });

            _absGrid.mAbsColumns = _absColumns;
            _absGrid.mColumns = _absColumns.Select(k => k.mDatasource).ToList();
            _absGrid.mColumnNames = _absColumns.Select(k => k.mDatasource).ToList();

            // Error logs are read through the alias connection string alone; the alias ID is not
            // passed.
            List<Model_ELog> _dbmItems = mZaldaVik.doGetErrorLogs(iAlias.CONNECTION_STRING);
            
            List<Dictionary<string, object>> _data = new List<Dictionary<string, object>>();
            foreach (Model_ELog _dbmItem in _dbmItems)
            {
                Dictionary<string, object> _row = new Dictionary<string, object>();
                _row.Add("ID", _dbmItem.ID);
                _row.Add("ERROR_DATE", _dbmItem.ERROR_DATE);
                _row.Add("TRIGGER_NAME", _dbmItem.TRIGGER_NAME);
                _row.Add("ERROR_NUMBER", _dbmItem.ERROR_NUMBER);
                _row.Add("ERROR_SEVERITY", _dbmItem.ERROR_SEVERITY);
                _row.Add("ERROR_LINE", _dbmItem.ERROR_LINE);
                _row.Add("ERROR_MESSAGE", _dbmItem.ERROR_MESSAGE);
                _row.Add("UTILISATEUR", _dbmItem.UTILISATEUR);
                _row.Add("OP_CBUSERNAME", _dbmItem.OP_CBUSERNAME);
                _row.Add("REACTIVATED_TRIGGER", _dbmItem.REACTIVATED_TRIGGER);
                // The IS_MAILED boolean is stored as its label instead of the raw value, so this
                // column holds "Envoyé" or "Non envoyé" rather than true or false.
                _row.Add("IS_MAILED", _dbmItem.IS_MAILED ? "Envoyé": "Non envoyé");
                _data.Add(_row);
            }

            _absGrid.mData = _data;

            return _absGrid;
        }

        /// <summary>
        /// Forwards the alias connection string and ID to doSendErrorLogs and returns nothing.
        /// </summary>
        public void doSendErrorLogsAction_Editrace(string _aliasGuid)
        {
            Model_Alias iAlias = this._doGetAliasAction_Editrace(_aliasGuid);
            mZaldaVik.doSendErrorLogs(iAlias.CONNECTION_STRING, iAlias.ID);
        }

        /// <summary>
        /// Builds the archive history grid. Each Model_Archive field is copied unchanged into the
        /// row under the key of the same name.
        /// </summary>
        public AbsGrid doBuildGridArchivesAction_Editrace(string _aliasGuid)
        {
            Model_Alias iAlias = this._doGetAliasAction_Editrace(_aliasGuid);

            AbsGrid _absGrid = new AbsGrid();
            List<AbsColumn> _absColumns = new List<AbsColumn>();

            _absColumns.Add(new AbsColumn { mDatasource = "ID", mTitle = "ID", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.STRING, mVisible = false });
            _absColumns.Add(new AbsColumn { mDatasource = "BASE_ID", mTitle = "BASE_ID", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.NUMERIQUE, mVisible = false });
            _absColumns.Add(new AbsColumn { mDatasource = "DATE_CREATION", mTitle = "Date", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.DATETIME, mVisible = true });
            _absColumns.Add(new AbsColumn { mDatasource = "LIBELLE", mTitle = "Libellé", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.STRING, mVisible = true });            
            _absColumns.Add(new AbsColumn { mDatasource = "NOM_BASE", mTitle = "NOM_BASE", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.STRING, mVisible = false });            
            _absColumns.Add(new AbsColumn { mDatasource = "NOM_BASE_ARCHIVE", mTitle = "NOM_BASE_ARCHIVE", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.STRING, mVisible = false });            
            _absColumns.Add(new AbsColumn { mDatasource = "DATE_ARCHIVE_FROM", mTitle = "Borne Inf.", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.DATETIME, mVisible = true });            
            _absColumns.Add(new AbsColumn { mDatasource = "DATE_ARCHIVE_TO", mTitle = "Borne Sup.", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.DATETIME, mVisible = true });            
            _absColumns.Add(new AbsColumn { mDatasource = "EVENTHIST_DATA", mTitle = "EVENTHIST_DATA", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.NUMERIQUE, mVisible = false });            
            _absColumns.Add(new AbsColumn { mDatasource = "INFOSHIST_DATA", mTitle = "INFOSHIST_DATA", mType = TYPE_COLONNE.DIMENSION, mTypeDonnees = TYPE_DONNEE.NUMERIQUE, mVisible = false });
            _absGrid.mAbsColumns = _absColumns;
            _absGrid.mColumns = _absColumns.Select(k => k.mDatasource).ToList();
            _absGrid.mColumnNames = _absColumns.Select(k => k.mDatasource).ToList();

            // The archive history is fetched by alias ID alone.
            List<Model_Archive> _dbmItems = mZaldaVik.doGetArchiveHistory(iAlias.ID);

            List<Dictionary<string, object>> _data = new List<Dictionary<string, object>>();
            foreach (Model_Archive _dbmItem in _dbmItems)
            {
                Dictionary<string, object> _row = new Dictionary<string, object>();
                _row.Add("ID", _dbmItem.ID);
                _row.Add("BASE_ID", _dbmItem.BASE_ID);
                _row.Add("DATE_CREATION", _dbmItem.DATE_CREATION);
                _row.Add("LIBELLE", _dbmItem.LIBELLE);
                _row.Add("NOM_BASE", _dbmItem.NOM_BASE);
                _row.Add("NOM_BASE_ARCHIVE", _dbmItem.NOM_BASE_ARCHIVE);
                _row.Add("DATE_ARCHIVE_FROM", _dbmItem.DATE_ARCHIVE_FROM);
                _row.Add("DATE_ARCHIVE_TO", _dbmItem.DATE_ARCHIVE_TO);
                _row.Add("EVENTHIST_DATA", _dbmItem.EVENTHIST_DATA);
                _row.Add("INFOSHIST_DATA", _dbmItem.INFOSHIST_DATA);                
                _data.Add(_row);
            }

            _absGrid.mData = _data;
            
            return _absGrid;
        }

        /// <summary>
        /// The two bounds go to doArchiveData exactly as received; this method neither checks nor
        /// reorders them.
        /// </summary>
        public void doArchiveDataAction_Editrace(string _aliasGuid, DateTime _borneInf, DateTime _borneSup)
        {
            Model_Alias iAlias = this._doGetAliasAction_Editrace(_aliasGuid);
            mZaldaVik.doArchiveData(iAlias.CONNECTION_STRING, iAlias.ID, _borneInf, _borneSup);
        }

        // -- ABSTRACT ACTIONS --
        
        private Model_Alias _doGetAliasAction_Editrace(string _aliasGuid)
        {
            // Shared first step of every action. It looks the alias up by GUID and throws a
            // CustomInternalException with code -1 when none is found, so callers never receive a
            // null alias.
            Model_Alias _alias = this.mUnitOfWork.AliasDao.runQuery_doGetAliasByGuid(_aliasGuid);
            if (_alias == null) throw new melvatra.Common.Exceptions.CustomInternalException(-1,"Aucun alias associé !",new StackTrace().ToString());
            return _alias;
        }

        #endregion
    }
}
