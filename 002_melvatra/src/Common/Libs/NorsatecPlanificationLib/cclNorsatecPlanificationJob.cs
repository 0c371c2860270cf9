using melvatra.Common.Models;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace melvatra.Common.Libs.NorsatecPlanificationLib
{
    /// <summary>
    /// This class represents the Planification Generic Job that is runned each time that the jobs executer trigger the job.
    /// Each application module derives from this class and implements ExecuteJob to execute the desired job.
    /// </summary>
    public abstract class cclNorsatecPlanificationJob
    {

        /// <summary>
        /// Runs one job instance inside the caller's DI scope and reports the outcome as a
        /// ResultJob rather than throwing.
        /// </summary>
        public abstract Task<ResultJob> ExecuteJob(
            IServiceScope _scope,
            Model_PlanificationJob _planificationJobInstance,
            Assembly _cAdminWebAssembly = null
            );
    }

    /// <summary>
    /// Outcome of a job run; EXCEPTION holds the error when the run failed.
    /// </summary>
    public class ResultJob
    {
        public String RESULT_JOB { get; set; }
        public STATUS_PLANIFICATION STATUS_JOB { get; set; }
        public String RESULT_JOB_DATAS { get; set; }
        public String EXECUTION_DATA_ID { get; set; }
        public Boolean NOTIFICATION_EMAIL { get; set; }
        public Boolean NOTIFICATION_PUSH { get; set; }
        public Model_PlanificationJob JOB { get; set; }
        public Exception EXCEPTION { get; set; }
    }
}
