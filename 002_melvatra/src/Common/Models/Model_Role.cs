/*
 * Holds a role's id, name and normalized name.
 */
using System;

namespace melvatra.Common.Models
{
    public class Model_Role
    {
        public String Id { get; set; }
        public String Name { get; set; }
        public String NormalizedName { get; set; }
    }
}
