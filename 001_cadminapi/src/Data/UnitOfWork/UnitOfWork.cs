/*
 * Gives a lazily built set of data-access objects that all share one connection string, loaded
 * once from the melvatra connection utility and then cached in a field. The constructor loads that
 * string, and each DAO property creates its object on first read from whatever the field holds at
 * that moment. doResetDaos drops every cached DAO and the cached string, then loads the string
 * again, so DAOs created afterwards pick up a changed configuration. The database file path is
 * cached on its own and is read only on request.
 */
using System.Data.SqlClient;
using cadmin_api.Data.Dao;
using melvatra.Common.Utils.DbnConnectionUtils;

namespace cadmin_api.Data.UnitOfWork
{
    public class UnitOfWork : IUnitOfWork
    {
        /// <summary>
        /// Cache for doGetDefaultDbnFilePath; doResetDaos leaves it untouched, so once it is set
        /// the path is not read again.
        /// </summary>
        private string mDbnFilePath;
        /// <summary>
        /// Shared by every DAO getter; null or empty means the utility returned nothing usable.
        /// </summary>
        private string mConnectionString;

        private AliasDao _aliasDao;

        private AppDao _appDao;

        private AppTokenDao _appTokenDao;

        private ParamsDao _paramsDao;

        private PlanificationDao _planificationDao;

        private PlanificationJobDao _planificationJobDao;

        private RoleDao _roleDao;

        private UserDao _userDao;

        private UserTokenDao _userTokenDao;
        private UserConnectionDao _userConnectionDao;

        /// <summary>
        /// The connection string is loaded up front, so isConnectionStringConfigurated gives a
        /// meaningful answer straight after construction.
        /// </summary>
        public UnitOfWork()
        {
            doGetDbnAppConnectionString();
        }

        public void doResetDaos()
        {
            _aliasDao = null;
            _appDao = null;
            _appTokenDao = null;
            _paramsDao = null;
            _planificationDao = null;
            _planificationJobDao = null;
            _roleDao = null;
            _userDao = null;
            _userTokenDao = null;
            _userConnectionDao = null;

            // Clearing the cache first is required, because doGetDbnAppConnectionString returns
            // any non-empty cached value without calling the utility again.
            mConnectionString = null;
            doGetDbnAppConnectionString();
        }

        /// <summary>
        /// Checks only the cached field and never triggers a load itself.
        /// </summary>
        public bool isConnectionStringConfigurated()
        {
            if (string.IsNullOrEmpty(mConnectionString))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Calls the utility only while the cache is null or empty, so an empty result is retried
        /// on every call instead of being cached.
        /// </summary>
        public string doGetDbnAppConnectionString()
        {
            if (string.IsNullOrEmpty(mConnectionString))
            {
                IcclDbnConnectionUtils clDbnConnectionUtils = new cclDbnConnectionUtils();
                mConnectionString = clDbnConnectionUtils.doGetDefaultConnectionString_ccDbnConnectionUtils();
            }
            return mConnectionString;
        }

        public string doGetDefaultDbnFilePath()
        {
            if (string.IsNullOrEmpty(mDbnFilePath))
            {
                IcclDbnConnectionUtils clDbnConnectionUtils = new cclDbnConnectionUtils();
                mDbnFilePath = clDbnConnectionUtils.doGetDefaultDbnPathFile_cclDbnConnectionUtils(false);
            }
            return mDbnFilePath;
        }

        /// <summary>
        /// Parses the connection string and returns only its Data Source part. For example, "Data
        /// Source=HOST\SQLEXPRESS;Initial Catalog=X" yields "HOST\SQLEXPRESS".
        /// </summary>
        public string doGetInstanceSqlFromConnectionString()
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(doGetDbnAppConnectionString());
            return builder.DataSource;
        }

        /// <summary>
        /// Like every DAO property below, this one is created on first access and reused after
        /// that. It receives mConnectionString as it stands at that moment, so a DAO created while
        /// the string is empty keeps that value until doResetDaos discards it.
        /// </summary>
        public AliasDao AliasDao
        {
            get
            {
                if (_aliasDao == null)
                    _aliasDao = new AliasDao(mConnectionString);
                return _aliasDao;
            }
        }


        public AppDao AppDao
        {
            get
            {
                if (_appDao == null)
                    _appDao = new AppDao(mConnectionString);
                return _appDao;
            }
        }

        public AppTokenDao AppTokenDao
        {
            get
            {
                if (_appTokenDao == null)
                    _appTokenDao = new AppTokenDao(mConnectionString);
                return _appTokenDao;
            }
        }

        public ParamsDao ParamsDao
        {
            get
            {
                if (_paramsDao == null)
                    _paramsDao = new ParamsDao(mConnectionString);
                return _paramsDao;
            }
        }

        public PlanificationDao PlanificationDao
        {
            get
            {
                if (_planificationDao == null)
                    _planificationDao = new PlanificationDao(mConnectionString);
                return _planificationDao;
            }
        }

        public PlanificationJobDao PlanificationJobDao
        {
            get
            {
                if (_planificationJobDao == null)
                    _planificationJobDao = new PlanificationJobDao(mConnectionString);
                return _planificationJobDao;
            }
        }

        public RoleDao RoleDao
        {
            get
            {
                if (_roleDao == null)
                    _roleDao = new RoleDao(mConnectionString);
                return _roleDao;
            }
        }

        public UserDao UserDao
        {
            get
            {
                if (_userDao == null)
                    _userDao = new UserDao(mConnectionString);
                return _userDao;
            }
        }

        public UserTokenDao UserTokenDao
        {
            get
            {
                if (_userTokenDao == null)
                    _userTokenDao = new UserTokenDao(mConnectionString);
                return _userTokenDao;
            }
        }

        public UserConnectionDao UserConnectionDao
        {
            get
            {
                if (_userConnectionDao == null)
                    _userConnectionDao = new UserConnectionDao(mConnectionString);
                return _userConnectionDao;
            }
        }

    }
}
