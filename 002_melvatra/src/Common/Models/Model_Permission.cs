/*
 * Holds one permission: its code and label, the application, connector and option it belongs to, a
 * parent code, an alias and company, and child permissions.
 */
using System;
using System.Collections.Generic;

namespace melvatra.Common.Models
{
    public class Model_Permission
    {
        public Int32 ID { get; set; }
        /// <summary>
        /// The core lib matches user codes against this code followed by a dash and digits, so code
        /// P matches user code P-12.
        /// </summary>
        public String CODE_PERMISSION { get; set; }
        public String LIBELLE { get; set; }
        public Boolean IS_CORE_PERMISSION { get; set; }
        public Boolean IS_ALIAS_LINKED { get; set; }
        public NORSATEC_APPLICATION_ID APP_ID { get; set; }
        public Enum_Connecteur? APP_CONNECTEUR { get; set; }
        public Enum_Option? APP_OPTION { get; set; }
        public String PARENT_CODE_PERMISSION { get; set; }
        public Int32 ALIAS_ID { get; set; }
        public String NOM_SOCIETE { get; set; }
        public List<Model_Permission> CHILDS_PERMISSIONS { get; set; }
    }
}
