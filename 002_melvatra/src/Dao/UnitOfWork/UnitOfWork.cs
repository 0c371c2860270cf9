/*
 * Hands out the six data-access objects through the IUnitOfWork interface, each built on first
 * request from the one connection string given at construction and then reused for the life of
 * this instance. Nothing is opened here: each DAO keeps only the string and opens its own
 * connection per query, so this class holds no database state of its own.
 */
using melvatra.Dao.norsatec_module_dao;
using melvatra.Internal.Dao.AliasDao;
using melvatra.Internal.Dao.AppDao;
using melvatra.Internal.Dao.AppTokenDao;
using melvatra.Internal.Dao.ParamsDao;
using melvatra.Internal.Dao.UsersDao;
namespace melvatra.Dao.UnitOfWork
{
    class UnitOfWork : IUnitOfWork
    {
        /// <summary>
        /// Passed unchanged to every DAO constructor, so all six DAOs work against the same
        /// database.
        /// </summary>
        private readonly string mCoreConnectionString;

        //DAO DEFS
        private INorsatecModulesDao _norsatecModulesDao;
        private IUsersDao _usersDao;
        private IAliasDao _aliasDao;
        private IParamsDao _paramsDao;
        private IAppTokenDao _appTokenDao;
        private IAppDao _appDao;

        public UnitOfWork(string coreConnectionString)
        {
            this.mCoreConnectionString = coreConnectionString;
        }


        //DAO DEFS

        INorsatecModulesDao IUnitOfWork.NorsatecModulesDao
        {
            get
            {
                // The first read builds the DAO and later reads return that same object. The
                // getters are explicit interface members, so callers reach them only through an
                // IUnitOfWork reference.
                if (this._norsatecModulesDao == null)
                    this._norsatecModulesDao = new NorsatecModulesDao(this.mCoreConnectionString);

                return this._norsatecModulesDao;
            }
        }

        IUsersDao IUnitOfWork.UsersDao
        {
            get
            {
                if (this._usersDao == null)
                    this._usersDao = new UsersDao(this.mCoreConnectionString);

                return this._usersDao;
            }
        }

      

        IAliasDao IUnitOfWork.AliasDao
        {
            get
            {
                if (this._aliasDao == null)
                    this._aliasDao = new AliasDao(this.mCoreConnectionString);

                return this._aliasDao;
            }
        }

        IParamsDao IUnitOfWork.ParamsDao
        {
            get
            {
                if (this._paramsDao == null)
                    this._paramsDao = new ParamsDao(this.mCoreConnectionString);

                return this._paramsDao;
            }
        }

        IAppTokenDao IUnitOfWork.AppTokenDao
        {
            get
            {
                if (this._appTokenDao == null)
                    this._appTokenDao = new AppTokenDao(this.mCoreConnectionString);

                return this._appTokenDao;
            }
        }

        IAppDao IUnitOfWork.AppDao
        {
            get
            {
                if (this._appDao == null)
                    this._appDao = new AppDao(this.mCoreConnectionString);

                return this._appDao;
            }
        }
    }
}
