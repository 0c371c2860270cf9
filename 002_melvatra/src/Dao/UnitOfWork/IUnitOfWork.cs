/*
 * Groups the data-access objects behind one interface, so that a caller reaches module queries,
 * users, aliases, parameters, app tokens and apps from a single object.
 */
using melvatra.Dao.norsatec_module_dao;
using melvatra.Internal.Dao.AliasDao;
using melvatra.Internal.Dao.AppDao;
using melvatra.Internal.Dao.AppTokenDao;
using melvatra.Internal.Dao.ParamsDao;
using melvatra.Internal.Dao.UsersDao;
namespace melvatra.Dao.UnitOfWork
{
    public interface IUnitOfWork
    {
        INorsatecModulesDao NorsatecModulesDao { get; }
        IUsersDao UsersDao { get; }
        IAliasDao AliasDao { get; }
        IParamsDao ParamsDao { get; }
        IAppTokenDao AppTokenDao { get; }
        IAppDao AppDao { get; }
    }
}
