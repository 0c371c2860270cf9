/*
 * Holds one alias record: its identifiers, company name, connection string and dates, the
 * application it belongs to, on/off flags, and separate SQL login settings.
 */
using System;

namespace melvatra.Common.Models
{
    public class Model_Alias
    {
        public Int32 ID { get; set; }
        public String GUID { get; set; }
        public String NOM_BASE { get; set; }
        public String RAISON_SOCIALE { get; set; }
        public String CONNECTION_STRING { get; set; }
        public DateTime? DATE_CREATION { get; set; }
        public DateTime? DATE_MODIFICATION { get; set; }
        public DateTime? DATE_SUPPRESSION { get; set; }
        public Boolean SOMMEIL { get; set; }
        public DateTime? DERNIERE_MAJ { get; set; }
        public NORSATEC_APPLICATION_ID APP_ID { get; set; }
        /// <summary>
        /// The core lib keeps only aliases with this flag set when it builds a user's aliases with
        /// permissions. Aliases with it false are dropped there.
        /// </summary>
        public Boolean IS_CONNECTED { get; set; }
        public Boolean GESCOM { get; set; }
        public Boolean CPTA { get; set; }
        public Boolean PAIE { get; set; }
        public Boolean IMMO { get; set; }
        public Boolean MDP { get; set; }

        /* Paramètres d'authentification SQL */
        public String SQL_Instance { get; set; }
        public String SQL_Username { get; set; }
        public String SQL_Password { get; set; }
        public Enum_TypeAuthentificationSQL SQL_TypeAuthentification { get; set; }
        public String SQL_Database { get; set; }

    }
}
