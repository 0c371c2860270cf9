/*
 * Holds one schedule: its name, application and job type, periodicity, run flags, lifecycle and
 * run-window dates, two cron expressions and free-form data, plus last-run fields read from SQL
 * views.
 */
using System;
using System.Collections.Generic;

namespace melvatra.Common.Models
{
    public class Model_Planification
    {
        public Int32 ID { get; set; }
        public String NOM_PLANIFICATION { get; set; }
        public NORSATEC_APPLICATION_ID APP_ID { get; set; }
        public Int32 TYPE_JOB_ID { get; set; }
        public PERIODICITE_PLANIFICATION PERIODICITE_PLANIFICATION { get; set; }
        public Boolean EXEC_NOW { get; set; }
        public Boolean IS_SINGLE_INSTANCE { get; set; }
        public DateTime DATE_CREATION { get; set; }
        public DateTime? DATE_MODIFICATION { get; set; }
        public DateTime? DATE_SUPPRESSION { get; set; }
        public DateTime? DATE_EXECUTION { get; set; }
        public DateTime? DATE_DEBUT { get; set; }
        public DateTime? DATE_FIN { get; set; }
        public DateTime? DATE_NEXT_EXECUTION { get; set; }
        public String CRON_EXPRESSION { get; set; }
        public String UNIX_CRON_EXPRESSION { get; set; }
        /// <summary>
        /// After Newtonsoft deserialization, nested values in this dictionary arrive as JSON token
        /// objects rather than plain types, so readers must convert them.
        /// </summary>
        public Dictionary<String, Object> PLANIFICATION_DATAS { get; set; }

        /* SQL VIEWS */
        public DateTime? LAST_EXECUTION_PLANIFICATION_JOB { get; set; }
        public STATUS_PLANIFICATION LAST_STATUS_PLANIFICATION_JOB { get; set; }
        public String LAST_RESULT_PLANIFICATION_JOB { get; set; }
        /// <summary>
        /// This id is not nullable, so it reads 0 when no value is set.
        /// </summary>
        public Int32 LAST_PLANIFICATION_JOB_ID { get; set; }
    }
}
