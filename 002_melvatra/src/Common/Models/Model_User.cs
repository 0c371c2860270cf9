/*
 * Holds one user account: identity and contact fields, password and security stamps, refresh
 * token, role, permission codes and account state.
 */
using System;
using System.Collections.Generic;

namespace melvatra.Common.Models
{
    public class Model_User
    {
        public String Id { get; set; }
        public String FirstName { get; set; }
        public String LastName { get; set; }
        public String UserName { get; set; }
        public String NormalizedUserName { get; set; }
        public String Email { get; set; }
        public String NormalizedEmail { get; set; }
        public Boolean EmailConfirmed { get; set; }
        public String PasswordHash { get; set; }
        public String SecurityStamp { get; set; }
        public String ConcurrencyStamp { get; set; }
        public String PhoneNumber { get; set; }
        public Boolean PhoneNumberConfirmed { get; set; }
        public Boolean TwoFactorEnabled { get; set; }

        public String RefreshToken { get; set; }
        public DateTime RefreshTokenExpiryTime { get; set; }
        public Int32 IsPasswordExpired { get; set; }

        public Enum_UserRole Role { get; set; }
        /// <summary>
        /// The core lib keeps only the codes that belong to an alias and matches each one as a
        /// permission code followed by a dash and digits, such as P-12 for permission P. It reads
        /// this list without setting it, so the list must be filled in.
        /// </summary>
        public List<string> CODES_PERMISSIONS { get; set; }
        public DateTime? DATE_CREATION { get; set; }
        public Boolean AccountEnabled { get; set; }
    }
}
