/*
 * Holds a database name together with the same five module flags that Model_Alias carries.
 */
using System;

namespace melvatra.Common.Models
{
    public class Model_AliasSqlDatabase
    {
        public String DATABASE_NAME { get; set; }
        public Boolean GESCOM { get; set; }
        public Boolean CPTA { get; set; }
        public Boolean PAIE { get; set; }
        public Boolean IMMO { get; set; }
        public Boolean MDP { get; set; }
    }
}
