/*
 * Holds one run of a schedule: its name, application and job type, start, end and trigger times,
 * status and result text, run parameters, and the parent schedule by id and by object.
 */
using System;
using System.Collections.Generic;

namespace melvatra.Common.Models
{
    public class Model_PlanificationJob
    {
        public Int32 ID { get; set; }
        public String NOM_JOB { get; set; }
        public NORSATEC_APPLICATION_ID APP_ID { get; set; }
        public Int32 TYPE_JOB_ID { get; set; }
        public DateTime DATE_DEBUT_JOB { get; set; }
        public DateTime? DATE_FIN_JOB { get; set; }
        public DateTime? DATE_TRIGGER { get; set; }
        public DateTime DATE_CREATION { get; set; }
        public DateTime? DATE_MODIFICATION { get; set; }
        public DateTime? DATE_SUPPRESSION { get; set; }
        public STATUS_PLANIFICATION STATUS_JOB { get; set; }
        public String RESULT_JOB { get; set; }
        /// <summary>
        /// The values in this dictionary are untyped, so each reader must check or convert the type
        /// of the entries it takes.
        /// </summary>
        public Dictionary<String, Object> JOB_PARAMS_DATAS { get; set; }
        public Int32 PLANIFICATION_ID { get; set; }
        public Model_Planification PLANIFICATION { get; set; }
    }
}
