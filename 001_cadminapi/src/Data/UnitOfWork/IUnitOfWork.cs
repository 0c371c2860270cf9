/*
 * Gathers one data-access object per data area behind a single unit, with helpers to check and
 * read the app connection string, find the default database file path and SQL instance, and reset
 * the DAOs.
 */
using cadmin_api.Data.Dao;

namespace cadmin_api.Data.UnitOfWork
{
    public interface IUnitOfWork
    {
        AliasDao AliasDao { get; }
        AppDao AppDao { get; }
        AppTokenDao AppTokenDao { get; }
        ParamsDao ParamsDao { get; }
        PlanificationDao PlanificationDao { get; }
        PlanificationJobDao PlanificationJobDao { get; }
        RoleDao RoleDao { get; }
        UserDao UserDao { get; }
        UserTokenDao UserTokenDao { get; }
        UserConnectionDao UserConnectionDao { get; }

        bool isConnectionStringConfigurated();
        void doResetDaos();

        string doGetDbnAppConnectionString();
        string doGetDefaultDbnFilePath();
        string doGetInstanceSqlFromConnectionString();
    }
}
