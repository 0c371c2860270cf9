/*
 * Runs one firing of a scheduled planification inside its own DI scope. It creates or reuses a job
 * record and marks the planification as started. It then resolves the owning application's module,
 * asks that module for the job implementation by type, and awaits it. Any failure in those steps
 * becomes an error result, and the status is still saved on both the job record and the
 * planification. Failures while creating the record or saving the status are rethrown as
 * CustomInternalException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Mail;
using System.Threading.Tasks;
using cadmin_api.Data.UnitOfWork;
using cadmin_api.Exceptions;
using cadmin_api.Helpers.NorsatecApplicationLibResolver;
using cadmin_api.QueryParams;
using melvatra.Common.Exceptions;
using melvatra.Common.Libs;
using melvatra.Common.Libs.norsatec_application_lib;
using melvatra.Common.Libs.NorsatecPlanificationLib;
using melvatra.Common.Models;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Util;

namespace cadmin_api.Helpers.Quartz.Jobs
{
    public class BaseJob : IJob
    {
        private readonly IServiceScopeFactory mServiceScopeFactory;

        public BaseJob(IServiceScopeFactory serviceScopeFactory)
        {
            mServiceScopeFactory = serviceScopeFactory;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            // Each run gets a fresh scope, so the unit of work and everything the job resolves
            // live for one run only.
            using (var scope = mServiceScopeFactory.CreateScope())
            {
                try
                {
                    IUnitOfWork unitOfWork = scope.ServiceProvider.GetService<IUnitOfWork>();
                    // The merged data map must hold a Model_Planification under "PLANIFICATION". A
                    // wrong type throws an InvalidCastException, which ends up in the outer catch.
                    Model_Planification planification = (Model_Planification)context.MergedJobDataMap.Get("PLANIFICATION");

                    // This call sits outside the inner try, so if it fails, no status is saved and
                    // the exception is rewrapped below.
                    Model_PlanificationJob planificationJobInstance = _InitPlanificationJob(context, unitOfWork, planification);
                    // A fresh result exists before anything else runs, so the error handler always
                    // has an object to fill, even when the failure comes before ExecuteJob.
                    ResultJob resultJob = new ResultJob();

                    try
                    {
                        // The planification shows the in-progress state of this run before the
                        // module code starts.
                        _StartPlanification(context, unitOfWork, planification, planificationJobInstance);

                        IcclNorsatecApplicationLib applicationLib = NorsatecApplicationLibResolver.NorsatecApplicationLibResolver.GetNorsatecApplicationLib(planification.APP_ID);
                        if (applicationLib is null)
                            throw new CustomInternalException(CommonErrorCodes.ERR_PLANIFICATION_JOB_EXECUTION, $"Erreur survenue lors de l'execution du job {planification.NOM_PLANIFICATION}: Impossible de récupérer la référence au module associé au job", new StackTrace().ToString());

                        cclNorsatecPlanificationJob planificationJobTask = applicationLib.doGetPlanificationJob(planification.TYPE_JOB_ID);
                        if (planificationJobTask is null)
                            throw new CustomInternalException(CommonErrorCodes.ERR_PLANIFICATION_JOB_EXECUTION, $"Erreur survenue lors de l'execution du job {planification.NOM_PLANIFICATION}: Aucun job n'est associé à la planification", new StackTrace().ToString());

                        // The job gets this run's scope, so it shares the same unit of work, and
                        // it also gets this assembly.
                        resultJob = await planificationJobTask.ExecuteJob(scope, planificationJobInstance, typeof(BaseJob).Assembly);
                    }
                    catch (Exception exception)
                    {
                        // Failures from starting, resolving or running the job are turned into an
                        // EN_ERREUR result instead of propagating, so the save below still
                        // happens.
                        resultJob = await _HandleJobError(exception, planificationJobInstance, resultJob);
                    }

                    planification = _SavePlanificationStatus(unitOfWork, planification, planificationJobInstance, resultJob);

                    await Task.CompletedTask;
                }
                catch (Exception exception)
                {
                    // Only an exception whose exact type is CustomInternalException keeps its
                    // ErrorDescription. Subclasses and all other types fall back to Message. The
                    // rethrow always uses ERR_PLANIFICATION_JOB_EXECUTION and the original stack
                    // trace as text.
                    string exceptionDescription = exception.Message;
                    Type exceptionType = exception.GetType();
                    if (exceptionType == typeof(CustomInternalException))
                    {
                        exceptionDescription = ((CustomInternalException)exception).ErrorDescription;
                    }

                    throw new CustomInternalException(CommonErrorCodes.ERR_PLANIFICATION_JOB_EXECUTION, exceptionDescription, exception.StackTrace);
                }
            }
        }

        private Model_PlanificationJob _InitPlanificationJob(IJobExecutionContext _context, IUnitOfWork _unitOfWork, Model_Planification _planification)
        {
            Model_PlanificationJob job = new Model_PlanificationJob();

            job.NOM_JOB = _planification.NOM_PLANIFICATION;
            // The start time is local time, while DATE_TRIGGER below holds the UTC clock time,
            // because DateTimeOffset.DateTime drops the offset. Value throws when the trigger has
            // no previous fire time.
            job.DATE_DEBUT_JOB = DateTime.Now;
            job.STATUS_JOB = STATUS_PLANIFICATION.EN_COURS;
            job.RESULT_JOB = string.Empty;
            job.PLANIFICATION_ID = _planification.ID;
            job.JOB_PARAMS_DATAS = _planification.PLANIFICATION_DATAS;
            job.PLANIFICATION = _planification;
            job.DATE_TRIGGER = _context.Trigger.GetPreviousFireTimeUtc().Value.DateTime;

            // A single-instance planification overwrites the first existing record for its APP_ID
            // and TYPE_JOB_ID. Three runs therefore leave one row, where a normal planification
            // leaves three.
            if (_planification.IS_SINGLE_INSTANCE)
            {
                List<Model_PlanificationJob> lJobs = _unitOfWork.PlanificationJobDao.runQuery_doGetPlanificationJobs(new QueryParams_PlanificationJob { APP_ID = _planification.APP_ID, TYPE_JOB_ID = _planification.TYPE_JOB_ID });
                if (lJobs.Count > 0)
                {
                    job.ID = lJobs[0].ID;
                }
            }

            // An ID of 0 means no record was reused. Only this create path fills DATE_CREATION,
            // APP_ID and TYPE_JOB_ID.
            if (job.ID == 0)
            {
                job.DATE_CREATION = DateTime.Now;
                job.APP_ID = _planification.APP_ID;
                job.TYPE_JOB_ID = _planification.TYPE_JOB_ID;
                // The object returned by the DAO replaces job, so later steps use the ID it
                // carries.
                job = _unitOfWork.PlanificationJobDao.runQuery_doCreatePlanificationJob(job);
            }
            else
            {
                job = _unitOfWork.PlanificationJobDao.runQuery_doUpdatePlanificationJob(job);
            }

            return job;
        }


        private Model_Planification _StartPlanification(IJobExecutionContext context, IUnitOfWork _unitOfWork, Model_Planification _planification, Model_PlanificationJob _jobInstance)
        {
            _planification.DATE_EXECUTION = DateTime.Now;

            // The planification now points at this run's record, with its EN_COURS status and
            // empty result.
            _planification.LAST_PLANIFICATION_JOB_ID = _jobInstance.ID;
            _planification.LAST_STATUS_PLANIFICATION_JOB = _jobInstance.STATUS_JOB;
            _planification.LAST_RESULT_PLANIFICATION_JOB = _jobInstance.RESULT_JOB;

            _planification.LAST_EXECUTION_PLANIFICATION_JOB = _jobInstance.DATE_DEBUT_JOB;

            // When the trigger will not fire again, DATE_NEXT_EXECUTION keeps its previous value.
            if (context.Trigger.GetNextFireTimeUtc().HasValue)
            {
                _planification.DATE_NEXT_EXECUTION = context.Trigger.GetNextFireTimeUtc().Value.DateTime;
            }

            return _unitOfWork.PlanificationDao.runQuery_doUpdatePlanification(_planification);
        }

        private async Task<ResultJob> _HandleJobError(Exception exception, Model_PlanificationJob _job, ResultJob _resultJob)
        {
            string exceptionDescription = exception.Message;
            Type exceptionType = exception.GetType();
            // The same exact-type rule as in Execute decides whether ErrorDescription or Message
            // goes into the result text.
            if (exceptionType == typeof(CustomInternalException))
            {
                exceptionDescription = ((CustomInternalException)exception).ErrorDescription;
            }

            // The passed result is changed in place and returned. The caught exception is kept on
            // it next to the EN_ERREUR status.
            _resultJob.EXCEPTION = exception;
            _resultJob.STATUS_JOB = STATUS_PLANIFICATION.EN_ERREUR;
            _resultJob.RESULT_JOB = $@"Echec lors de l'execution du job: {exceptionDescription}";

            return _resultJob;
        }

        private Model_Planification _SavePlanificationStatus(IUnitOfWork _unitOfWork, Model_Planification _planification, Model_PlanificationJob _jobInstance, ResultJob _resultJob)
        {
            _jobInstance.RESULT_JOB = _resultJob.RESULT_JOB;
            _jobInstance.STATUS_JOB = _resultJob.STATUS_JOB;
            // The end time is set only here, so a record left EN_COURS with no end time means this
            // save was never reached.
            _jobInstance.DATE_FIN_JOB = DateTime.Now;

            // The job row is saved first, and the planification then copies the saved values, so
            // both rows report the same status and result.
            _jobInstance = _unitOfWork.PlanificationJobDao.runQuery_doUpdatePlanificationJob(_jobInstance);

            _planification.LAST_STATUS_PLANIFICATION_JOB = _jobInstance.STATUS_JOB;
            _planification.LAST_RESULT_PLANIFICATION_JOB = _jobInstance.RESULT_JOB;
            // LAST_EXECUTION_PLANIFICATION_JOB stores the start time of the run, not its end time.
            _planification.LAST_EXECUTION_PLANIFICATION_JOB = _jobInstance.DATE_DEBUT_JOB;

            return _unitOfWork.PlanificationDao.runQuery_doUpdatePlanification(_planification);
        }
    }
}
