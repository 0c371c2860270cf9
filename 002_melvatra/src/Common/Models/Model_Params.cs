/*
 * Holds application-wide settings: company details, install directory and logo, SMTP server
 * settings, notification addresses, versions and trigger checking options.
 */
using System;
using System.Collections.Generic;

namespace melvatra.Common.Models
{
    public class Model_Params
    {
        public String ID { get; set; }
        public String NOM_SOCIETE { get; set; }
        public String ADRESSE { get; set; }
        public String EMAIL_SOCIETE { get; set; }
        public String ADRESSE_GEOGRAPHIQUE { get; set; }
        public String TELEPHONE { get; set; }
        public String INSTALLATION_DIR { get; set; }
        public String LOGO { get; set; }
        public String SMTP_HOST { get; set; }
        /// <summary>
        /// SMTP_PORT is not nullable, so a port that is never set reads as 0.
        /// </summary>
        public Int32 SMTP_PORT { get; set; }
        public String SMTP_USERNAME { get; set; }
        public String SMTP_PASSWORD { get; set; }
        public String EMAIL_NOTIFICATION { get; set; }
        /// <summary>
        /// DATE_CREATION reads as DateTime.MinValue when unset, unlike DATE_MODIFICATION, which
        /// stays null.
        /// </summary>
        public DateTime DATE_CREATION { get; set; }
        public DateTime? DATE_MODIFICATION { get; set; }
        public String CONSOLE_VERSION { get; set; }
        public String CAURISHUB_VERSION { get; set; }
        public Int32 FREQUENCE_VERIFICATION_TRIGGERS { get; set; }
        public List<String> NOTIFICATION_EMAILS { get; set; }
        public Boolean REACTIVATION_AUTO_TRIGGERS { get; set; }
    }
}
