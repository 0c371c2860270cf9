/*
 * Contract for Quartz-backed schedules: listing scheduled jobs, querying planifications with an
 * optional query (null by default), fetching one by app id and ID, saving, cancelling with a text
 * defaulting to "Planification Annulée", scheduling a job, deleting test planifications, and
 * cancelling running instances. Three more methods schedule licence checking, online licence
 * activation and update checks.
 */
using cadmin_api.QueryParams;
using melvatra.Common.Models;
using Quartz;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace cadmin_api.Services.PlanificationService
{
    public interface IPlanificationService
    {
        Task<List<IJobDetail>> doGetScheduledJobs();
        List<Model_Planification> doGetPlanificationsAction_Planification(QueryParams_Planification _queryParams = null);
        Model_Planification doGetPlanificationAction_Planification(NORSATEC_APPLICATION_ID _appId, int _ID);
        Task<Model_Planification> doSavePlanificationAction_Planification(Model_Planification _planification);
        void doCancelPlanificationAction_Planification(Model_Planification _planification, string _cancelationText = "Planification Annulée");
        Task doSchedulePlanificationJob_Planification(Model_Planification _planification);
        void doDeletePlanificationsTests_Planification();
        void doCancelRunningPlanificationJobsInstancesAction_Planification(string _cancelationText = "Planification Annulée");

        Task doScheduleAppsLicenceCheckingAction_Planification();
        Task doScheduleAppsLicenceOnlineActivationAction_Planification();
        Task doScheduleCheckForUpdatesAction_Planification();
    }
}
