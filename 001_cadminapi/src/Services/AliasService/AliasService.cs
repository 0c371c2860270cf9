/*
 * Manages aliases: per-application slots that are bound to a SQL Server database, or freed from
 * one. Connecting first checks the request against a "master" connection and the rules in
 * _doVerifyAliasConfiguration. It then reads the company name and database kind flags, lets the
 * resolved application library configure the alias, grants the alias's permission codes to every
 * user, saves, and formats the result. Disconnecting runs the same steps in reverse. Every public
 * method loads the alias by GUID through the shared unit of work. The company parameters are read
 * once, in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using cadmin_api.Controllers.ReqParams;
using cadmin_api.Data.UnitOfWork;
using cadmin_api.Exceptions;
using cadmin_api.Helpers;
using cadmin_api.Helpers.NorsatecApplicationLibResolver;
using cadmin_api.StartupInfos;
using melvatra.Common.Exceptions;
using melvatra.Common.Libs.norsatec_application_lib;
using melvatra.Common.Models;
using melvatra.Common.Utils.NorsatecLicenceUtils;
using melvatra.Common.Utils.PermissionsUtils;
using norsatec_keygen_lib.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using AliasPermission = melvatra.Common.Models.Model_Permission;
using Permission = melvatra.Common.Models.Model_Permission;

namespace cadmin_api.Services.AliasService
{
/// <summary>
/// Holds no per-request state besides the injected unit of work, so every method re-reads aliases,
/// apps and licence keys from the DAOs instead of caching them.
/// </summary>
public class AliasService : IAliasService
{
    private readonly IUnitOfWork mUnitOfWork;
    /// <summary>
    /// Loaded once at construction; _doVerifyAliasConfiguration compares its NOM_SOCIETE with the
    /// company name read from a database, so a parameter change made after this instance exists is
    /// not seen by it.
    /// </summary>
    private readonly Model_Params mAppParams;
    private readonly UserManager<Model_User> mUserManager;
    private readonly IcclNorsatecLicenceUtils mNorsatecLicenceUtils;
    private readonly IcclNorsatecPermissionsUtils mNorsatecPermissionsUtils;

    /// <summary>
    /// Runs a parameters query during construction, so a database failure here makes the service
    /// itself fail to build.
    /// </summary>
    public AliasService(IUnitOfWork _unitOfWork, UserManager<Model_User> userManager)
    {
        mUnitOfWork = _unitOfWork;
        mAppParams = _unitOfWork.ParamsDao.runQuery_doGetParams();
        mUserManager = userManager;
		// Both helpers are created here rather than injected; the permission install and uninstall
		// paths create their own permissions helper again instead of using this field.
		mNorsatecLicenceUtils = new cclNorsatecLicenceUtils();
		mNorsatecPermissionsUtils = new cclNorsatecPermissionsUtils();
	}

	/// <summary>
	/// Builds the start-up view. It lists every installed app. For each app with a non-empty
	/// licence key, it attaches the app's aliases and decoded licence. It then collects the
	/// distinct SQL Server instances named by the main connection and by every alias connection
	/// string.
	/// </summary>
	public StartupInfos_Alias doGetStartupInfosAction()
	{
		StartupInfos_Alias t_StartupInfosAlias = new StartupInfos_Alias();
		t_StartupInfosAlias.mInstalledApps = mUnitOfWork.AppDao.runQuery_doGetAppsAction(null);
		t_StartupInfosAlias.mInstalledApps.ForEach((Model_App x) =>
		{
			string t_AppLicenceKey = mUnitOfWork.AppDao.runQuery_doGetAppLicenceKeyAction(x.APP_ID);
			// Apps with a null or empty licence key are left as AppDao returned them, without
			// alias formatting or licence information.
			if (!string.IsNullOrEmpty(t_AppLicenceKey))
			{
				x.ALIASES = mUnitOfWork.AliasDao.runQuery_doGetAliasesOfApplication(x.APP_ID);
				x.ALIASES.ForEach((Model_Alias a) =>
				{
					// Assigning to a does not replace the list element; the display fields persist
					// only because _doFormatAlias edits the object it receives and returns that
					// same object.
					a = _doFormatAlias(a);
				});
				x.LICENCE_INFOS = mNorsatecLicenceUtils.doGetLicenceAction_cclNorsatecLicenceUtils(t_AppLicenceKey);
			}
		});
		// The unit of work's own instance is seeded first, so it stays at the head of the list;
		// Distinct keeps the first occurrence of each name in order.
		List<string> t_InstancesSql = new List<string>() { mUnitOfWork.doGetInstanceSqlFromConnectionString() };
		t_StartupInfosAlias.mInstalledApps.ForEach((Model_App app) =>
		{
			// Each app's instance names are sorted before being appended, so order is alphabetical
			// only within one app's contribution. Example: main "SRV1", then an app with "SRV3"
			// and "SRV1", then one with "SRV2" gives ["SRV1","SRV3","SRV2"]. Matching is
			// case-sensitive, so "srv1" and "SRV1" both stay.
			var t_AliasInstancesSql = app.ALIASES
				.Where(x => !string.IsNullOrEmpty(x.CONNECTION_STRING))
				.Select(x =>
				{
					SqlConnectionStringBuilder t_ConnectionStringBuilder = new SqlConnectionStringBuilder(x.CONNECTION_STRING);
					return t_ConnectionStringBuilder.DataSource;
				})
				.OrderBy(a => a).ToList();
			t_InstancesSql = t_InstancesSql.Concat(t_AliasInstancesSql).Distinct().ToList();
		});
		t_StartupInfosAlias.mInstancesSql = t_InstancesSql;

		return t_StartupInfosAlias;
	}

	/// <summary>
	/// Checks a pasted connection string and returns the alias filled from it without saving; the
	/// caller decides what to persist.
	/// </summary>
	public Model_Alias doValidateConnectionStringAction(ReqParams_AliasConfiguration _reqParams)
	{
		AliasServiceUtils.CheckConnectionString(new SqlConnectionStringBuilder(_reqParams.SQL_ConnectionString));

		// Two builders parse the same string: one keeps the requested catalog for queries inside
		// the alias database, the other is pointed at "master" so the server's database list can
		// be read with the same credentials.
		SqlConnectionStringBuilder t_SqlConnectionStringBuilder = new SqlConnectionStringBuilder(_reqParams.SQL_ConnectionString);
		SqlConnectionStringBuilder t_SqlConnectionStringToMasterDB = new SqlConnectionStringBuilder(_reqParams.SQL_ConnectionString);
		t_SqlConnectionStringToMasterDB.InitialCatalog = "master";
		// The request fields are overwritten from the parsed string because
		// _doVerifyAliasConfiguration looks up _reqParams.SQL_Database in the master listing.
		_reqParams.SQL_Instance = t_SqlConnectionStringBuilder.DataSource;
		_reqParams.SQL_Database = t_SqlConnectionStringBuilder.InitialCatalog;
		// Integrated security (Windows login) maps to SERVER; any other login maps to SQL, with
		// UserID as the account.
		_reqParams.SQL_TypeAuthentification = t_SqlConnectionStringBuilder.IntegratedSecurity ? Enum_TypeAuthentificationSQL.SERVER :
			Enum_TypeAuthentificationSQL.SQL;
		_reqParams.SQL_Username = t_SqlConnectionStringBuilder.UserID;
		Model_Alias t_CurrentAlias = mUnitOfWork.AliasDao.runQuery_doGetAliasByGuid(_reqParams.ALIAS_ID);
		_doVerifyAliasConfiguration(_reqParams, t_CurrentAlias, t_SqlConnectionStringBuilder, t_SqlConnectionStringToMasterDB);

		// Unlike _doFormatAlias, this path also copies the password onto the returned alias.
		t_CurrentAlias.CONNECTION_STRING = _reqParams.SQL_ConnectionString;
		t_CurrentAlias.SQL_Instance = t_SqlConnectionStringBuilder.DataSource;
		t_CurrentAlias.SQL_Database = t_SqlConnectionStringBuilder.InitialCatalog;
		t_CurrentAlias.SQL_TypeAuthentification = t_SqlConnectionStringBuilder.IntegratedSecurity ? Enum_TypeAuthentificationSQL.SERVER :
			Enum_TypeAuthentificationSQL.SQL;
		t_CurrentAlias.SQL_Username = t_SqlConnectionStringBuilder.UserID;
		t_CurrentAlias.SQL_Password = t_SqlConnectionStringBuilder.Password;
		return t_CurrentAlias;
	}

	/// <summary>
	/// The only value this method returns is true; a missing alias or a failing check comes back as
	/// an exception from the lookup or from CheckConnectionString.
	/// </summary>
	public bool doCheckIfAliasIsAlwaysConnected(string _aliasGuid)
	{
		Model_Alias t_CurrentAlias = mUnitOfWork.AliasDao.runQuery_doGetAliasByGuid(_aliasGuid);
		AliasServiceUtils.CheckConnectionString(new SqlConnectionStringBuilder(t_CurrentAlias.CONNECTION_STRING));
		return true;
	}

	/// <summary>
	/// Returns the application's aliases that the given user may see. The user is loaded by
	/// blocking on the async DAO call.
	/// </summary>
	public List<Model_Alias> doGetAliasesOfUserAction(NORSATEC_APPLICATION_ID _appId, string _userId)
	{
		List<Model_Alias> t_Aliases = mUnitOfWork.AliasDao.runQuery_doGetAliasesOfApplication(_appId);
		// An alias is the user's when the user holds one of its permissions.
		Model_User t_User = mUnitOfWork.UserDao.FindByIdAsync(_userId, CancellationToken.None).GetAwaiter().GetResult();
		// The full core permission list is used here, without the licence and company filtering
		// applied when permissions are installed. Example: user codes ["A1"] and alias permission
		// codes ["A1","A2"] keep the alias; user codes ["B1"] drop it.
		List<Permission> t_AppPermissions = mNorsatecPermissionsUtils.doGetCoreAppPermissions(_appId);
		t_Aliases = t_Aliases.Where(a => mNorsatecPermissionsUtils.GetAliasPermission(a, t_AppPermissions).Any(p => t_User.CODES_PERMISSIONS.Contains(p.CODE_PERMISSION))).ToList();

		return t_Aliases;
	}

	/// <summary>
	/// Lists the databases on the requested server through a "master" connection, then keeps only
	/// the kinds the alias's application can use.
	/// </summary>
	public List<Model_AliasSqlDatabase> doGetDatabasesAction(ReqParams_AliasConfiguration _reqParams)
	{
		Model_Alias t_CurrentAlias = mUnitOfWork.AliasDao.runQuery_doGetAliasByGuid(_reqParams.ALIAS_ID);
		SqlConnectionStringBuilder t_ConnectionStringToValidateBuilder = AliasServiceUtils.TestSqlConfigurationAction(_reqParams, "master");
		List<Model_AliasSqlDatabase> t_SqlDatabases = mUnitOfWork.AliasDao.runQuery_doGetAliasSqlDatabases(t_ConnectionStringToValidateBuilder.ConnectionString);

		// DECLIC keeps payroll databases, ERP keeps commercial, accounting or payroll ones, and
		// ERP_SAGE also keeps IMMO and MDP; any other application id has no case and gets the
		// whole list.
		switch (t_CurrentAlias.APP_ID)
		{
			case NORSATEC_APPLICATION_ID.NORSATEC_DECLIC:
				t_SqlDatabases = t_SqlDatabases.Where(d => d.PAIE).ToList();
				break;
			case NORSATEC_APPLICATION_ID.NORSATEC_ERP:
				t_SqlDatabases = t_SqlDatabases.Where(d => d.GESCOM || d.CPTA || d.PAIE).ToList();
				break;
			case NORSATEC_APPLICATION_ID.NORSATEC_ERP_SAGE:
				t_SqlDatabases = t_SqlDatabases.Where(d => d.GESCOM || d.CPTA || d.PAIE || d.IMMO || d.MDP).ToList();
				break;
		}

		return t_SqlDatabases;
	}

	/// <summary>
	/// Binds an alias to a database. All rule checks run before anything is written, so a rejection
	/// leaves the alias and users untouched. A failure in the application library happens before
	/// permissions are granted and before the save. A failure while granting can leave some users
	/// updated and the alias unsaved.
	/// </summary>
	public async Task<Model_Alias> doConnectAliasAction(ReqParams_AliasConfiguration _reqParams)
	{
		SqlConnectionStringBuilder csBuilderToMasterDB = AliasServiceUtils.TestSqlConfigurationAction(_reqParams, "master");
		// csBuilderToAliasDB is a copy, so the "master" builder keeps listing the server's databases.
		SqlConnectionStringBuilder csBuilderToAliasDB = new SqlConnectionStringBuilder(csBuilderToMasterDB.ConnectionString);

		csBuilderToAliasDB.InitialCatalog = _reqParams.SQL_Database;

		Model_Alias currentAlias = mUnitOfWork.AliasDao.runQuery_doGetAliasByGuid(_reqParams.ALIAS_ID);
		_doVerifyAliasConfiguration(_reqParams, currentAlias, csBuilderToAliasDB, csBuilderToMasterDB);

		//Check if alias required to application is valid
		Model_AliasSqlDatabase aliasSqlDatabase = mUnitOfWork.AliasDao.runQuery_doGetAliasSqlDatabase(csBuilderToMasterDB.ConnectionString, _reqParams.SQL_Database);
		// The requested display name is the fallback company name. PAIE is tested first, so a
		// database flagged both PAIE and GESCOM reads the company name through the payroll query.
		string companyRaisonSocial = _reqParams.NOM_BASE; //(using for ERP)
		if (aliasSqlDatabase.PAIE)
		{
			companyRaisonSocial = mUnitOfWork.AliasDao.runQuery_doGetRaisonSocialFromPaieDatabase(csBuilderToAliasDB.ConnectionString);
		}
		else if (aliasSqlDatabase.CPTA || aliasSqlDatabase.GESCOM)
		{
			companyRaisonSocial = mUnitOfWork.AliasDao.runQuery_doGetRaisonSocialFromERPDatabase(csBuilderToAliasDB.ConnectionString);
		}
		currentAlias.RAISON_SOCIALE = companyRaisonSocial;
		currentAlias.NOM_BASE = _reqParams.NOM_BASE;

		// The saved string is the tested server login with the chosen database as catalog, not the
		// raw string sent by the client.
		currentAlias.CONNECTION_STRING = csBuilderToAliasDB.ConnectionString;

		// Local server time, matching the rename and disconnect paths.
		currentAlias.DATE_MODIFICATION = DateTime.Now;
		currentAlias.IS_CONNECTED = true;
		currentAlias.GESCOM = aliasSqlDatabase.GESCOM;
		currentAlias.CPTA = aliasSqlDatabase.CPTA;
		currentAlias.PAIE = aliasSqlDatabase.PAIE;
		currentAlias.IMMO = aliasSqlDatabase.IMMO;
		currentAlias.MDP = aliasSqlDatabase.MDP;

		// The application library receives the alias after its connection string and database kind
		// flags are set, since it is given both the string and the alias object.
		_doConfigureNorsatecApplicationAction(currentAlias);

		//Second, grant alias permissions to users
		await _doInstallAliasPermissionsAction(currentAlias);

		// save changes to DB
		currentAlias = _doSaveAliasAction(currentAlias);
		// The formatted copy is built from the object the save returned, not from currentAlias as
		// it was before saving.
		return _doFormatAlias(currentAlias);
	}

	/// <summary>
	/// Renaming changes only NOM_BASE and the modification date; no connection or rule check runs.
	/// </summary>
	public Model_Alias doRenameAliasAction(string _baseId, string _aliasName)
	{
		Model_Alias t_CurrentAlias = mUnitOfWork.AliasDao.runQuery_doGetAliasByGuid(_baseId);
		t_CurrentAlias.NOM_BASE = _aliasName;

		t_CurrentAlias.DATE_MODIFICATION = DateTime.Now;
		t_CurrentAlias = _doSaveAliasAction(t_CurrentAlias);
		return _doFormatAlias(t_CurrentAlias);

	}

	/// <summary>
	/// Frees an alias. The first alias cannot be freed while more than one alias is connected.
	/// Otherwise the application library unconfigures the alias and the alias's permission codes
	/// are removed from all users. The alias then gets a default name and is saved as disconnected.
	/// </summary>
	public async Task<Model_Alias> doDisconnectAliasAction(string _baseId, bool _confirmDeleteDatas)
	{
		Model_Alias t_CurrentAlias = mUnitOfWork.AliasDao.runQuery_doGetAliasByGuid(_baseId);
		// Here the list keeps the DAO's order, while _doVerifyAliasConfiguration sorts by ID
		// before taking its first alias.
		List<Model_Alias> t_Aliases = mUnitOfWork.AliasDao.runQuery_doGetAliasesOfApplication(t_CurrentAlias.APP_ID);

		int t_AliasIndex = t_Aliases.FindIndex(a => a.ID == t_CurrentAlias.ID);
		//Check if alias is first configured alias
		if (t_CurrentAlias.ID == t_Aliases[0].ID && t_Aliases.Where(a => a.IS_CONNECTED).Count() > 1)
		{
			throw new CustomInternalException(CommonErrorCodes.ERR_CONFIGURATION_ALIAS, AliasServiceErrorMessages.ERR_ALIAS_0006, new StackTrace().ToString());
		}

		// When this fails, the alias is still unconfigured and its permissions are still revoked,
		// but the application library is handed a null connection string.
		try
		{
			SqlConnectionStringBuilder csBuilder = new SqlConnectionStringBuilder(t_CurrentAlias.CONNECTION_STRING);
			AliasServiceUtils.CheckConnectionString(csBuilder);
		}
		catch (Exception)
		{
			//parsing error or timeout will not allow database connection
			t_CurrentAlias.CONNECTION_STRING = null;
		}

		//First, run unconfigure process
		_doUnconfigureNorsatecApplicationAction(t_CurrentAlias, _confirmDeleteDatas);

		//Second, revoke alias permissions from users
		await _doUninstallAliasPermissionsAction(t_CurrentAlias);

		// The default name is the alias's position plus one, e.g. the third alias in the list
		// becomes "Base 3".
		t_CurrentAlias.NOM_BASE = $"Base {(t_AliasIndex + 1).ToString()}";
		t_CurrentAlias.CONNECTION_STRING = null;
		t_CurrentAlias.DATE_MODIFICATION = DateTime.Now;
		// The GESCOM, CPTA, PAIE, IMMO and MDP flags and RAISON_SOCIALE are left as they were;
		// only the connection and the connected state are cleared.
		t_CurrentAlias.IS_CONNECTED = false;
		t_CurrentAlias = _doSaveAliasAction(t_CurrentAlias);
		return _doFormatAlias(t_CurrentAlias);

	}

	//----------------private methods-----------

	private Model_Alias _doSaveAliasAction(Model_Alias _alias)
	{
		// Callers continue with the object returned by the DAO, so any values the update sets are
		// what they format and return.
		return mUnitOfWork.AliasDao.runQuery_doUpdateAliasAction(_alias);
	}

	/// <summary>
	/// Fills the display fields (instance, login, authentication kind, database) from the stored
	/// connection string, editing and returning the same object. The password is not exposed here.
	/// </summary>
	private Model_Alias _doFormatAlias(Model_Alias _alias)
	{
		SqlConnectionStringBuilder t_CSBuilderToAliasDB = new SqlConnectionStringBuilder(_alias.CONNECTION_STRING);
		_alias.SQL_Instance = t_CSBuilderToAliasDB.DataSource;
		_alias.SQL_Username = t_CSBuilderToAliasDB.UserID;
		_alias.SQL_TypeAuthentification = t_CSBuilderToAliasDB.IntegratedSecurity ? Enum_TypeAuthentificationSQL.SERVER :
			Enum_TypeAuthentificationSQL.SQL;
		_alias.SQL_Database = t_CSBuilderToAliasDB.InitialCatalog;

		return _alias;
	}

	/// <summary>
	/// Throws CustomInternalException with ERR_CONFIGURATION_ALIAS on the first rule that fails.
	/// Otherwise it returns without changing anything. The database lookup and the license decoding
	/// run before the first rule is tested.
	/// </summary>
	private void _doVerifyAliasConfiguration(
		ReqParams_AliasConfiguration _reqParams,
		Model_Alias _currentAlias,
		SqlConnectionStringBuilder _csBuilderToAliasDB,
		SqlConnectionStringBuilder _csBuilderToMasterDB)
	{
		// Sorting by ID makes t_Aliases[0] the lowest-ID alias, the one every other alias depends
		// on.
		List<Model_Alias> t_Aliases = mUnitOfWork.AliasDao.runQuery_doGetAliasesOfApplication(_currentAlias.APP_ID).OrderBy(a => a.ID).ToList();
		Model_App t_Application = mUnitOfWork.AppDao.runQuery_doGetAppAction(_currentAlias.APP_ID);
		string t_AppLicenceKey = mUnitOfWork.AppDao.runQuery_doGetAppLicenceKeyAction(t_Application.APP_ID);
		Licence_Model t_AppLicenceInfos = mNorsatecLicenceUtils.doGetLicenceAction_cclNorsatecLicenceUtils(t_AppLicenceKey);
		List<Model_AliasSqlDatabase> t_SQLDatabases = mUnitOfWork.AliasDao.runQuery_doGetAliasSqlDatabases(_csBuilderToMasterDB.ConnectionString);
		// First() throws InvalidOperationException when the requested database name is not on the
		// server, before any of the rules below.
		Model_AliasSqlDatabase? t_SqlDatabase = t_SQLDatabases.Where(d => d.DATABASE_NAME == _reqParams.SQL_Database).First();
		List<Model_App> t_InstalledApps = mUnitOfWork.AppDao.runQuery_doGetAppsAction(null);
		int t_InstalledAliasesCount = mUnitOfWork.AliasDao.runQuery_doCountInstalledAlias();

		//Check if Alias is Available
		if (t_Aliases.Count == 0)
		{
			throw new CustomInternalException(CommonErrorCodes.ERR_CONFIGURATION_ALIAS, "Aucun alias associé à l'application trouvé !", new StackTrace().ToString());
		}

		//Check if first with valid licence configured
		if (_currentAlias.ID != t_Aliases[0].ID && !t_Aliases[0].IS_CONNECTED)
		{
			throw new CustomInternalException(CommonErrorCodes.ERR_CONFIGURATION_ALIAS, "Veuillez configurer la première base", new StackTrace().ToString());
		}

		//Check if raison sociale linked from RH/ERP DB is same as license
		if (t_InstalledAliasesCount == 0)
		{
			string? t_CompayRaisonSocial = null;
			// Any database not flagged PAIE is read with the ERP query, including one with none of
			// the kind flags.
			t_CompayRaisonSocial = t_SqlDatabase.PAIE
				? mUnitOfWork.AliasDao.runQuery_doGetRaisonSocialFromPaieDatabase(_csBuilderToAliasDB.ConnectionString)
				: mUnitOfWork.AliasDao.runQuery_doGetRaisonSocialFromERPDatabase(_csBuilderToAliasDB.ConnectionString);
			if (String.IsNullOrEmpty(t_CompayRaisonSocial))
			{
				throw new CustomInternalException(CommonErrorCodes.ERR_CONFIGURATION_ALIAS,
				$"{"Impossible de récupérer la raison sociale liée de la société à l'application. Contactez un administrateur"} [{t_Application.APP_NAME}]",
				new StackTrace().ToString());
			}

			// Exact, case-sensitive comparison with the company name stored in the parameters
			// loaded by the constructor.
			if (t_CompayRaisonSocial != mAppParams.NOM_SOCIETE)
			{
				throw new CustomInternalException(CommonErrorCodes.ERR_CONFIGURATION_ALIAS,
					"La base sélectionnée ne correspond pas à la licence de la société",
					new StackTrace().ToString());
			}
		}


		//------------------check availability for ERP avec GESCOM-BASE/COMPTA-BASE/PAIE-BASE ------------------
		{
			// NATIF accepts any database kind and DECLIC accepts only payroll; application ids
			// without a case pass with no kind check.
			switch (t_Aliases[0].APP_ID)
			{
				case NORSATEC_APPLICATION_ID.NORSATEC_NATIF:
					break;
				case NORSATEC_APPLICATION_ID.NORSATEC_DECLIC:
					if (!t_SqlDatabase.PAIE)
						throw new CustomInternalException(CommonErrorCodes.ERR_CONFIGURATION_ALIAS, "La base sélectionnée doit être une base PAIE", new StackTrace().ToString());
					break;
				// The licence rules fire only for the exact connector sets tested. All three
				// connectors require at least one of the three kinds. A single connector requires
				// the one flag named in its check. Mixed pairs fall through. Example: connectors
				// COMPTABILITE_SAGE and PAIE_SAGE with a CPTA database hit none of the four rules
				// and go on to the column check.
				case NORSATEC_APPLICATION_ID.NORSATEC_ERP:
					//---Control GESCOM/COMPTA/PAIE-BASE depending on licence---//
					if (t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.COMPTABILITE_SAGE) &&
						t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.GESTION_COMMERCIALE_SAGE100) &&
						t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.PAIE_SAGE) &&
						(!t_SqlDatabase.GESCOM && !t_SqlDatabase.CPTA && !t_SqlDatabase.PAIE))
						throw new CustomInternalException(CommonErrorCodes.ERR_CONFIGURATION_ALIAS, "Veuillez vous assurez que la base à connecter est une base SAGE Gestion Commerciale ou SAGE Comptabilité ou SAGE Paie", new StackTrace().ToString());

					if (t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.COMPTABILITE_SAGE) &&
						!t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.GESTION_COMMERCIALE_SAGE100) &&
						!t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.PAIE_SAGE)
						&& !t_SqlDatabase.GESCOM)
						throw new CustomInternalException(CommonErrorCodes.ERR_CONFIGURATION_ALIAS, "Veuillez vous assurez que la base à connecter est une base SAGE Gestion Commerciale", new StackTrace().ToString());

					if (t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.GESTION_COMMERCIALE_SAGE100) &&
						!t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.COMPTABILITE_SAGE) &&
						!t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.PAIE_SAGE)
						&& !t_SqlDatabase.CPTA)
						throw new CustomInternalException(CommonErrorCodes.ERR_CONFIGURATION_ALIAS, "Veuillez vous assurez que la base à connecter est une base SAGE Comptabilité", new StackTrace().ToString());

					if (t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.PAIE_SAGE) &&
						!t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.GESTION_COMMERCIALE_SAGE100) &&
						!t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.COMPTABILITE_SAGE)
						&& !t_SqlDatabase.PAIE)
						throw new CustomInternalException(CommonErrorCodes.ERR_CONFIGURATION_ALIAS, "Veuillez vous assurez que la base à connecter est une base SAGE Paie", new StackTrace().ToString());

					//---Control if required function exists in SQL GESCOM/COMPTA-BASE
					if (t_SqlDatabase.GESCOM)
					{
						bool t_HasAliasRequiredFunctions = mUnitOfWork.AliasDao.runQuery_doCheckIfAliasHasRequiredGescomColumnsAction(_csBuilderToAliasDB);
						if (!t_HasAliasRequiredFunctions)
							throw new CustomInternalException(CommonErrorCodes.ERR_CONFIGURATION_ALIAS, "Veuillez vous assurez que la base à connecter est une base GESCOM SAGE compatible (>= V5)", new StackTrace().ToString());
					}
					else if (t_SqlDatabase.CPTA)
					{
						bool t_HasAliasRequiredFunctions = mUnitOfWork.AliasDao.runQuery_doCheckIfAliasHasRequiredComptaColumnsAction(_csBuilderToAliasDB);
						if (!t_HasAliasRequiredFunctions)
							throw new CustomInternalException(CommonErrorCodes.ERR_CONFIGURATION_ALIAS, "Veuillez vous assurez que la base à connecter est une base CPTA SAGE compatible (>= V5)", new StackTrace().ToString());
					}

					// Last guard for application kinds that reach here without a licence rule
					// firing: a database with none of the three flags is refused.
					if (!t_SqlDatabase.CPTA && !t_SqlDatabase.GESCOM && !t_SqlDatabase.PAIE)
						throw new CustomInternalException(CommonErrorCodes.ERR_CONFIGURATION_ALIAS, "La base sélectionnée doit être une base GESCOM, COMPTA ou PAIE", new StackTrace().ToString());
					break;
				// Same rules as the ERP case, written out again; a change to one branch needs the
				// same change in the other to keep them aligned.
				case NORSATEC_APPLICATION_ID.NORSATEC_ERP_SAGE:

					//---Control GESCOM/COMPTA/PAIE-BASE dependency with licence---//
					if (t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.COMPTABILITE_SAGE) &&
						t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.GESTION_COMMERCIALE_SAGE100) &&
						t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.PAIE_SAGE) &&
						(!t_SqlDatabase.GESCOM && !t_SqlDatabase.CPTA && !t_SqlDatabase.PAIE))
						throw new CustomInternalException(CommonErrorCodes.ERR_CONFIGURATION_ALIAS, "Veuillez vous assurez que la base à connecter est une base SAGE Gestion Commerciale ou SAGE Comptabilité ou SAGE Paie", new StackTrace().ToString());

					if (t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.COMPTABILITE_SAGE) &&
						!t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.GESTION_COMMERCIALE_SAGE100) &&
						!t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.PAIE_SAGE)
						&& !t_SqlDatabase.GESCOM)
						throw new CustomInternalException(CommonErrorCodes.ERR_CONFIGURATION_ALIAS, "Veuillez vous assurez que la base à connecter est une base SAGE Gestion Commerciale", new StackTrace().ToString());

					if (t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.GESTION_COMMERCIALE_SAGE100) &&
						!t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.COMPTABILITE_SAGE) &&
						!t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.PAIE_SAGE)
						&& !t_SqlDatabase.CPTA)
						throw new CustomInternalException(CommonErrorCodes.ERR_CONFIGURATION_ALIAS, "Veuillez vous assurez que la base à connecter est une base SAGE Comptabilité", new StackTrace().ToString());

					if (t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.PAIE_SAGE) &&
						!t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.GESTION_COMMERCIALE_SAGE100) &&
						!t_AppLicenceInfos.CONNECTEUR_IDS.Contains(Enum_Connecteur.COMPTABILITE_SAGE)
						&& !t_SqlDatabase.PAIE)
						throw new CustomInternalException(CommonErrorCodes.ERR_CONFIGURATION_ALIAS, "Veuillez vous assurez que la base à connecter est une base SAGE Paie", new StackTrace().ToString());

					//---Control if it function exists in SQL GESCOM/COMPTA-BASE
					if (t_SqlDatabase.GESCOM)
					{
						bool t_HasAliasRequiredFunctions = mUnitOfWork.AliasDao.runQuery_doCheckIfAliasHasRequiredGescomColumnsAction(_csBuilderToAliasDB);
						if (!t_HasAliasRequiredFunctions)
							throw new CustomInternalException(CommonErrorCodes.ERR_CONFIGURATION_ALIAS, "Veuillez vous assurez que la base à connecter est une base GESCOM SAGE compatible (>= V5)", new StackTrace().ToString());
					}
					else if (t_SqlDatabase.CPTA)
					{
						bool t_HasAliasRequiredFunctions = mUnitOfWork.AliasDao.runQuery_doCheckIfAliasHasRequiredComptaColumnsAction(_csBuilderToAliasDB);
						if (!t_HasAliasRequiredFunctions)
							throw new CustomInternalException(CommonErrorCodes.ERR_CONFIGURATION_ALIAS, "Veuillez vous assurez que la base à connecter est une base CPTA SAGE compatible (>= V5)", new StackTrace().ToString());
					}

					if (!t_SqlDatabase.CPTA && !t_SqlDatabase.GESCOM && !t_SqlDatabase.PAIE)
						throw new CustomInternalException(CommonErrorCodes.ERR_CONFIGURATION_ALIAS, "La base sélectionnée doit être une base GESCOM, COMPTA ou PAIE", new StackTrace().ToString());
					break;
			}
		}
	}

	/// <summary>
	/// The library is resolved from the licence's APPLICATION_ID rather than the alias's APP_ID;
	/// when no library is returned, configuration is skipped without an error.
	/// </summary>
	private void _doConfigureNorsatecApplicationAction(Model_Alias _alias)
	{
		Model_App t_Application = mUnitOfWork.AppDao.runQuery_doGetAppAction(_alias.APP_ID);
		string t_AppLicenceKey = mUnitOfWork.AppDao.runQuery_doGetAppLicenceKeyAction(t_Application.APP_ID);
		Licence_Model t_AppLicenceInfos = mNorsatecLicenceUtils.doGetLicenceAction_cclNorsatecLicenceUtils(t_AppLicenceKey);

		IcclNorsatecApplicationLib? t_NorsatecApplicationLib = NorsatecApplicationLibResolver
			.GetNorsatecApplicationLib(t_AppLicenceInfos.APPLICATION_ID);
		if (t_NorsatecApplicationLib != null)
		{
			// Argument order here is connection string then GUID, while the unconfigure call takes
			// GUID first.
			t_NorsatecApplicationLib.doConfigureAlias(
				_alias.CONNECTION_STRING, _alias.GUID, _alias);
		}
	}

	/// <summary>
	/// Mirrors the configure step; the flag is passed through so the library decides whether to
	/// delete the alias's data.
	/// </summary>
	private void _doUnconfigureNorsatecApplicationAction(Model_Alias _alias, bool _confirmDeleteDatas)
	{
		Model_App t_Application = mUnitOfWork.AppDao.runQuery_doGetAppAction(_alias.APP_ID);
		string t_AppLicenceKey = mUnitOfWork.AppDao.runQuery_doGetAppLicenceKeyAction(t_Application.APP_ID);
		Licence_Model t_AppLicenceInfos = mNorsatecLicenceUtils.doGetLicenceAction_cclNorsatecLicenceUtils(t_AppLicenceKey);

		IcclNorsatecApplicationLib? t_NorsatecApplicationLib = NorsatecApplicationLibResolver
			.GetNorsatecApplicationLib(t_AppLicenceInfos.APPLICATION_ID);
		if (t_NorsatecApplicationLib != null)
		{
			t_NorsatecApplicationLib.doUnconfigureAlias(_alias.GUID, _alias.CONNECTION_STRING, _confirmDeleteDatas);
		}
	}
	/// <summary>
	/// Grants the alias's permissions to all users. A null licence key throws. A licence that
	/// decodes to null grants nothing and raises no error.
	/// </summary>
	private async Task _doInstallAliasPermissionsAction(Model_Alias alias)
	{
		string appLicenceKey = mUnitOfWork.AppDao.runQuery_doGetAppLicenceKeyAction(alias.APP_ID)
			?? throw new CustomInternalException(-1, "Licence invalide", default);
		Licence_Model? appLicenceInfos = mNorsatecLicenceUtils.doGetLicenceAction_cclNorsatecLicenceUtils(appLicenceKey);
		if (appLicenceInfos != null)
		{
			IcclNorsatecPermissionsUtils permissionsUtils = new cclNorsatecPermissionsUtils();
			List<Permission> norsatecAppPermissions = permissionsUtils.doGetCoreAppPermissions(alias.APP_ID);
			// A permission stays if it has no option or its option value equals a licensed
			// connector's value, and if it has no company or the licence's company. Example:
			// option 3 with connector values [1,3] and matching company is kept; a different
			// company drops it.
			norsatecAppPermissions = norsatecAppPermissions.Where(permission =>
			{
				return (!permission.APP_OPTION.HasValue ||
					appLicenceInfos.CONNECTEUR_IDS.FindIndex(connecteurId => (int)connecteurId == (int)permission.APP_OPTION.Value) != -1)
					&& (String.IsNullOrEmpty(permission.NOM_SOCIETE) || permission.NOM_SOCIETE == appLicenceInfos.RAISON_SOCIALE);
			}).ToList();
			List<AliasPermission> aliasPermissions = permissionsUtils.GetAliasPermission(alias, norsatecAppPermissions);
			await _doGrantPermissionsToUsersAction(aliasPermissions);
		}
	}

	/// <summary>
	/// Uses the same filter as the install path, so the codes removed match the codes granted as
	/// long as the licence has not changed between the two calls.
	/// </summary>
	private async Task _doUninstallAliasPermissionsAction(Model_Alias alias)
	{
		string appLicenceKey = mUnitOfWork.AppDao.runQuery_doGetAppLicenceKeyAction(alias.APP_ID)
			?? throw new CustomInternalException(-1, "Licence invalide", default);
		Licence_Model? appLicenceInfos = mNorsatecLicenceUtils.doGetLicenceAction_cclNorsatecLicenceUtils(appLicenceKey);
		if (appLicenceInfos != null)
		{
			IcclNorsatecPermissionsUtils permissionsUtils = new cclNorsatecPermissionsUtils();
			List<Permission> norsatecAppPermissions = permissionsUtils.doGetCoreAppPermissions(alias.APP_ID);
			norsatecAppPermissions = norsatecAppPermissions.Where(permission =>
			{
				return (!permission.APP_OPTION.HasValue ||
					appLicenceInfos.CONNECTEUR_IDS.FindIndex(connecteurId => (int)connecteurId == (int)permission.APP_OPTION.Value) != -1)
					&& (String.IsNullOrEmpty(permission.NOM_SOCIETE) || permission.NOM_SOCIETE == appLicenceInfos.RAISON_SOCIALE);
			}).ToList();
			List<AliasPermission> aliasPermissions = permissionsUtils.GetAliasPermission(alias, norsatecAppPermissions);
			await _doRevokeAliasPermissionsToUsersAction(aliasPermissions);
		}
	}
	/// <summary>
	/// Every user returned by GetAllUsers receives the codes, whatever they held before.
	/// </summary>
	private async Task _doGrantPermissionsToUsersAction(List<Permission> permissions)
	{
		List<string> codesPermission = permissions.Select(p => p.CODE_PERMISSION).ToList();
		List<Model_User> users = await mUnitOfWork.UserDao.GetAllUsers();
		// Each update is awaited in turn, so an exception reaches the caller.
		foreach (Model_User user in users)
		{
			// Concat does not remove duplicates: a user holding ["P1"] given ["P1","P2"] ends with
			// ["P1","P1","P2"].
			user.CODES_PERMISSIONS = user.CODES_PERMISSIONS.Concat(codesPermission).ToList();
			await mUnitOfWork.UserDao.UpdateAsync(user, CancellationToken.None);
		}
	}

	/// <summary>
	/// Strips the alias's codes from every user returned by GetAllUsers.
	/// </summary>
	private async Task _doRevokeAliasPermissionsToUsersAction(List<AliasPermission> aliasPermissions)
	{
		List<string> codesPermission = aliasPermissions.Select(x => x.CODE_PERMISSION).ToList();
		List<Model_User> users = await mUnitOfWork.UserDao.GetAllUsers();
		// As for the grant, each update is awaited in turn.
		foreach (Model_User user in users)
		{
			// Removal matches by code only, so every copy of a listed code goes, including copies
			// added by the duplicate-keeping grant or by another grant of the same code.
			user.CODES_PERMISSIONS = user.CODES_PERMISSIONS.Where(x => !codesPermission.Contains(x)).ToList();
			await mUnitOfWork.UserDao.UpdateAsync(user, CancellationToken.None);
		}
	}
}
}
