/*
 * Pairs an alias with a user id and the permissions that user holds on it, as filled in by the
 * core lib.
 */
using System;
using System.Collections.Generic;

namespace melvatra.Common.Models
{
    public class Model_AliasWithPermissions
    {
        public String mUserId { get; set; }
        public Model_Alias mAlias { get; set; }
        public List<Model_Permission> mPermissions { get; set; }
    }
}
