/*
 * Holds one installed application: its ids, name, licence key, install and update dates, version
 * and aliases, plus licence data and activation details.
 */
using System;
using System.Collections.Generic;

namespace melvatra.Common.Models
{
    public class Model_App
    {
        public String ID { get; set; }
        public NORSATEC_APPLICATION_ID APP_ID { get; set; }
        public String APP_NAME { get; set; }
        public String APP_LICENCE_KEY { get; set; }
        public DateTime? DATE_INSTALLATION { get; set; }
        public DateTime? DATE_MAJ { get; set; }
        public String APP_VERSION { get; set; }
        public List<Model_Alias> ALIASES { get; set; }

        /* Données de Licence */
        public norsatec_keygen_lib.Models.Licence_Model LICENCE_INFOS { get; set; }
        public String APP_KEYGEN_TOKEN { get; set; }
        public DateTime? DATE_ACTIVATION { get; set; }
    }
}
