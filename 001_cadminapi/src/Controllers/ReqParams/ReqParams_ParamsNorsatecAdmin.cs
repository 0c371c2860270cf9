/*
 * Request bodies for admin settings: company contact details, password change, SMTP email
 * settings, admin email, company name and the Editrace trigger settings. The DataAnnotations
 * attributes only cap string lengths and bound the SMTP port. StringLength treats null as valid,
 * so fields that are left out still pass.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;

namespace cadmin_api.Controllers.ReqParams
{
    #region CompanyInformations
    public class ReqParams_ParamsSociete
    {
        [StringLength(100)]
        public string EMAIL_SOCIETE { get; set; }

        [StringLength(255)]
        public string ADRESSE_GEOGRAPHIQUE { get; set; }

        [StringLength(50)]
        public string TELEPHONE_SOCIETE { get; set; }
    }
    #endregion

    #region Security
    public class ReqParams_ParamsSecurity
    {
        [StringLength(255)]
        public string OLD_PASSWORD { get; set; }

        [StringLength(255)]
        public string NEW_PASSWORD { get; set; }

        [StringLength(255)]
        public string CONFIRM_PASSWORD { get; set; }
    }
    #endregion

    #region Email_Settings
    public class ReqParams_ParamsEmail
    {
        [StringLength(255)]
        public string SMTP_HOST { get; set; }

        /// <summary>
        /// Range is inclusive: 0 and 999999 pass, while -1 and 1000000 fail. A port left out binds
        /// to 0 and so passes.
        /// </summary>
        [Range(0, 999999)]
        public int SMTP_PORT { get; set; }

        [StringLength(255)]
        public string SMTP_USERNAME { get; set; }

        [StringLength(255)]
        public string SMTP_PASSWORD { get; set; }

        [StringLength(100)]
        public string EMAIL_NOTIFICATION { get; set; }
    }
    #endregion

    #region AdminEmail
    public class ReqParams_AdminEmail
    {
        [StringLength(100)]
        public string EMAIL { get; set; }
    }
    #endregion

    #region CompanyName
    public class ReqParams_CompanyName
    {
        [StringLength(255)]
        public string COMPANY_NAME { get; set; }
    }
    #endregion


    /// <summary>
    /// No validation attributes here, so any integer frequency and a null email list are accepted
    /// as bound.
    /// </summary>
    public class ReqParams_ParamsEditrace
    {
        public int FREQUENCE_VERIFICATION_TRIGGERS { get; set; }
        public List<String> NOTIFICATION_EMAILS { get; set; }
        public Boolean REACTIVATION_AUTO_TRIGGERS { get; set; }
    }
}
