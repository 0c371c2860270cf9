using cadmin_api.Data.UnitOfWork;
using cadmin_api.Exceptions;
using cadmin_api.Helpers.Quartz;
using cadmin_api.Helpers.Quartz.Jobs;
using cadmin_api.QueryParams;
using melvatra.Common.Exceptions;
using melvatra.Common.Models;
using Quartz;
using Quartz.Impl.Matchers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace cadmin_api.Services.PlanificationService
{
    /// <summary>
    /// Stores planifications in ABS_PLANIFICATION and schedules each one in the Quartz scheduler as
    /// a BaseJob (job "PLANIFICATION_{ID}" in the group of its APP_ID). A periodic planification
    /// fires on its cron expression between DATE_DEBUT and DATE_FIN, a single one at
    /// DATE_EXECUTION; EXEC_NOW adds a run right after the save. A cancelled planification has the
    /// ANNULE status and no next execution, and is never scheduled again.
    /// </summary>
    public class PlanificationService : IPlanificationService
    {
        // Job types of the CAdmin's own planifications, run by the CAdmin module library.
        private const int TYPE_JOB_APPS_LICENCE_CHECKING = 1;
        private const int TYPE_JOB_APPS_LICENCE_ONLINE_ACTIVATION = 2;
        private const int TYPE_JOB_CHECK_FOR_UPDATES = 3;

        private readonly IUnitOfWork mUnitOfWork;

        public PlanificationService(IUnitOfWork _unitOfWork)
        {
            mUnitOfWork = _unitOfWork;
        }

        public async Task<List<IJobDetail>> doGetScheduledJobs()
        {
            IScheduler scheduler = QuartzFactory.SchedulerInstance;
            List<IJobDetail> jobs = new List<IJobDetail>();
            foreach (JobKey jobKey in await scheduler.GetJobKeys(GroupMatcher<JobKey>.AnyGroup()))
            {
                jobs.Add(await scheduler.GetJobDetail(jobKey));
            }
            return jobs;
        }

        public List<Model_Planification> doGetPlanificationsAction_Planification(QueryParams_Planification _queryParams = null)
        {
            return mUnitOfWork.PlanificationDao.runQuery_doGetPlanifications(_queryParams);
        }

        public Model_Planification doGetPlanificationAction_Planification(NORSATEC_APPLICATION_ID _appId, int _ID)
        {
            return mUnitOfWork.PlanificationDao.runQuery_doGetPlanificationOfApp(_appId, _ID);
        }

        /// <summary>
        /// Creates the planification (ID 0) or updates the application's own one (name, single
        /// instance and dates; the DAO keeps the rest), then schedules it. A wrong cron expression
        /// is refused before anything is stored.
        /// </summary>
        public async Task<Model_Planification> doSavePlanificationAction_Planification(Model_Planification _planification)
        {
            _CheckCronExpression(_planification);

            Model_Planification planification;
            if (_planification.ID == 0)
            {
                _planification.LAST_STATUS_PLANIFICATION_JOB = STATUS_PLANIFICATION.EN_ATTENTE;
                _planification.LAST_RESULT_PLANIFICATION_JOB = null;
                _planification.LAST_EXECUTION_PLANIFICATION_JOB = null;
                _planification.LAST_PLANIFICATION_JOB_ID = 0;
                _planification.DATE_NEXT_EXECUTION = null;
                planification = mUnitOfWork.PlanificationDao.runQuery_doCreatePlanification(_planification);
            }
            else
            {
                planification = doGetPlanificationAction_Planification(_planification.APP_ID, _planification.ID);
                planification.NOM_PLANIFICATION = _planification.NOM_PLANIFICATION;
                planification.IS_SINGLE_INSTANCE = _planification.IS_SINGLE_INSTANCE;
                planification.DATE_EXECUTION = _planification.DATE_EXECUTION;
                planification.DATE_DEBUT = _planification.DATE_DEBUT;
                planification.DATE_FIN = _planification.DATE_FIN;
                planification = mUnitOfWork.PlanificationDao.runQuery_doUpdatePlanification(planification);
            }

            await _SchedulePlanificationJob(planification, _planification.EXEC_NOW);

            return planification;
        }

        public void doCancelPlanificationAction_Planification(Model_Planification _planification, string _cancelationText = "Planification Annulée")
        {
            QuartzFactory.SchedulerInstance.DeleteJob(_GetJobKey(_planification)).GetAwaiter().GetResult();

            _planification.LAST_STATUS_PLANIFICATION_JOB = STATUS_PLANIFICATION.ANNULE;
            _planification.LAST_RESULT_PLANIFICATION_JOB = _cancelationText;
            _planification.DATE_NEXT_EXECUTION = null;
            mUnitOfWork.PlanificationDao.runQuery_doUpdatePlanification(_planification);
        }

        /// <summary>
        /// Schedules a stored planification for its coming runs; one that is cancelled or has no run
        /// left is not scheduled.
        /// </summary>
        public Task doSchedulePlanificationJob_Planification(Model_Planification _planification)
        {
            return _SchedulePlanificationJob(_planification, false);
        }

        /// <summary>
        /// Test planifications are the ones whose name starts with "TEST".
        /// </summary>
        public void doDeletePlanificationsTests_Planification()
        {
            List<Model_Planification> planifications = doGetPlanificationsAction_Planification().FindAll(
                planification => planification.NOM_PLANIFICATION != null && planification.NOM_PLANIFICATION.StartsWith("TEST", StringComparison.OrdinalIgnoreCase));

            planifications.ForEach(planification => QuartzFactory.SchedulerInstance.DeleteJob(_GetJobKey(planification)).GetAwaiter().GetResult());
            mUnitOfWork.PlanificationDao.runQuery_doDeletePlanifications(planifications);
        }

        /// <summary>
        /// Closes the job instances left EN_COURS (a run the program did not finish) with the ANNULE
        /// status, on the job row and on the planification whose last job it is.
        /// </summary>
        public void doCancelRunningPlanificationJobsInstancesAction_Planification(string _cancelationText = "Planification Annulée")
        {
            List<Model_PlanificationJob> runningJobs = mUnitOfWork.PlanificationJobDao.runQuery_doGetPlanificationJobs(new QueryParams_PlanificationJob { STATUS_JOB = STATUS_PLANIFICATION.EN_COURS });
            if (runningJobs.Count == 0)
                return;

            List<Model_Planification> planifications = doGetPlanificationsAction_Planification();
            foreach (Model_PlanificationJob job in runningJobs)
            {
                job.STATUS_JOB = STATUS_PLANIFICATION.ANNULE;
                job.RESULT_JOB = _cancelationText;
                job.DATE_FIN_JOB = DateTime.Now;
                mUnitOfWork.PlanificationJobDao.runQuery_doUpdatePlanificationJob(job);

                foreach (Model_Planification planification in planifications.FindAll(p => p.LAST_PLANIFICATION_JOB_ID == job.ID && p.LAST_STATUS_PLANIFICATION_JOB == STATUS_PLANIFICATION.EN_COURS))
                {
                    planification.LAST_STATUS_PLANIFICATION_JOB = job.STATUS_JOB;
                    planification.LAST_RESULT_PLANIFICATION_JOB = job.RESULT_JOB;
                    mUnitOfWork.PlanificationDao.runQuery_doUpdatePlanification(planification);
                }
            }
        }

        public Task doScheduleAppsLicenceCheckingAction_Planification()
        {
            // Every day at 01:00
            return _ScheduleCAdminPlanification(TYPE_JOB_APPS_LICENCE_CHECKING, "Vérification des licences des applications", "0 0 1 * * ?");
        }

        public Task doScheduleAppsLicenceOnlineActivationAction_Planification()
        {
            // Every day at 02:00
            return _ScheduleCAdminPlanification(TYPE_JOB_APPS_LICENCE_ONLINE_ACTIVATION, "Activation en ligne des licences des applications", "0 0 2 * * ?");
        }

        public Task doScheduleCheckForUpdatesAction_Planification()
        {
            // Every day at 03:00
            return _ScheduleCAdminPlanification(TYPE_JOB_CHECK_FOR_UPDATES, "Recherche des mises à jour", "0 0 3 * * ?");
        }

        /// <summary>
        /// The CAdmin's own planification of this job type is saved once, then scheduled like any
        /// other.
        /// </summary>
        private async Task _ScheduleCAdminPlanification(int _typeJobId, string _nomPlanification, string _cronExpression)
        {
            List<Model_Planification> planifications = doGetPlanificationsAction_Planification(new QueryParams_Planification { APP_ID = NORSATEC_APPLICATION_ID.CADMIN, TYPE_JOB_ID = _typeJobId });
            if (planifications.Count > 0)
            {
                await doSchedulePlanificationJob_Planification(planifications[0]);
                return;
            }

            await doSavePlanificationAction_Planification(new Model_Planification
            {
                NOM_PLANIFICATION = _nomPlanification,
                APP_ID = NORSATEC_APPLICATION_ID.CADMIN,
                TYPE_JOB_ID = _typeJobId,
                PERIODICITE_PLANIFICATION = PERIODICITE_PLANIFICATION.PERIODIQUE,
                IS_SINGLE_INSTANCE = true,
                DATE_DEBUT = DateTime.Now,
                CRON_EXPRESSION = _cronExpression
            });
        }

        private async Task _SchedulePlanificationJob(Model_Planification _planification, bool _execNow)
        {
            if (_planification.LAST_STATUS_PLANIFICATION_JOB == STATUS_PLANIFICATION.ANNULE && _planification.DATE_NEXT_EXECUTION == null)
                return;

            IScheduler scheduler = QuartzFactory.SchedulerInstance;
            JobKey jobKey = _GetJobKey(_planification);

            TriggerBuilder triggerBuilder = TriggerBuilder.Create().WithIdentity(jobKey.Name, jobKey.Group).ForJob(jobKey);
            if (_planification.PERIODICITE_PLANIFICATION == PERIODICITE_PLANIFICATION.PERIODIQUE)
            {
                // Starting from now at the earliest: a start in the past would be a misfire, run at once.
                // An end before that start leaves no run.
                DateTime start = _planification.DATE_DEBUT > DateTime.Now ? _planification.DATE_DEBUT.Value : DateTime.Now;
                triggerBuilder.WithCronSchedule(_planification.CRON_EXPRESSION).StartAt(start).EndAt(_planification.DATE_FIN < start ? start : _planification.DATE_FIN);
            }
            else
            {
                triggerBuilder.StartAt(_planification.DATE_EXECUTION ?? DateTime.Now);
            }
            ITrigger trigger = triggerBuilder.Build();

            List<ITrigger> triggers = new List<ITrigger>();
            DateTimeOffset? nextExecution = trigger.GetFireTimeAfter(DateTimeOffset.Now);
            if (nextExecution.HasValue)
                triggers.Add(trigger);
            if (_execNow)
            {
                nextExecution = DateTimeOffset.Now;
                triggers.Add(TriggerBuilder.Create().ForJob(jobKey).StartNow().Build());
            }

            if (triggers.Count == 0)
            {
                await scheduler.DeleteJob(jobKey);
                return;
            }

            _planification.DATE_NEXT_EXECUTION = nextExecution.Value.LocalDateTime;
            mUnitOfWork.PlanificationDao.runQuery_doUpdatePlanification(_planification);

            JobDataMap jobDataMap = new JobDataMap();
            jobDataMap["PLANIFICATION"] = _planification;
            IJobDetail job = JobBuilder.Create<BaseJob>()
                .WithIdentity(jobKey)
                .WithDescription(_planification.NOM_PLANIFICATION)
                .UsingJobData(jobDataMap)
                .Build();

            await scheduler.ScheduleJob(job, triggers, true);
        }

        private static void _CheckCronExpression(Model_Planification _planification)
        {
            if (_planification.PERIODICITE_PLANIFICATION != PERIODICITE_PLANIFICATION.PERIODIQUE && string.IsNullOrEmpty(_planification.CRON_EXPRESSION))
                return;

            if (string.IsNullOrEmpty(_planification.CRON_EXPRESSION) || !CronExpression.IsValidExpression(_planification.CRON_EXPRESSION))
                throw new CustomInternalException(CommonErrorCodes.ERR_PLANIFICATION_JOB_EXECUTION, $"Expression cron invalide pour la planification {_planification.NOM_PLANIFICATION}: {_planification.CRON_EXPRESSION}", new StackTrace().ToString());
        }

        private static JobKey _GetJobKey(Model_Planification _planification)
        {
            return new JobKey($"PLANIFICATION_{_planification.ID}", _planification.APP_ID.ToString());
        }
    }
}
