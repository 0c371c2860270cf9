using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;

namespace cadmin_api.Services.TokenServices
{
    /// <summary>
    /// JWTs signed with the settings' key (Jwt:Key, HMAC-SHA256) for the settings' issuer and
    /// audience, as the JWT bearer authentication of Program.cs validates them.
    /// </summary>
    public class TokenServices : ITokenServices
    {
        private readonly IConfiguration mConfiguration;

        public TokenServices(IConfiguration _configuration)
        {
            mConfiguration = _configuration;
        }

        /// <summary>
        /// Without an expiration date the token lasts one hour.
        /// </summary>
        public string GenerateToken(IEnumerable<Claim> claims, DateTime? dateExpiration = null)
        {
            SigningCredentials signingCredentials = new SigningCredentials(_GetSigningKey(), SecurityAlgorithms.HmacSha256);

            JwtSecurityToken token = new JwtSecurityToken(
                issuer: mConfiguration["Jwt:Issuer"],
                audience: mConfiguration["Jwt:Audience"],
                claims: claims,
                expires: dateExpiration ?? DateTime.Now.AddHours(1),
                signingCredentials: signingCredentials
            );

            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        public string GenerateRefreshToken()
        {
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
        }

        /// <summary>
        /// Checks signature, issuer and audience but not the lifetime, so an expired token still
        /// gives its claims; any other fault throws.
        /// </summary>
        public ClaimsPrincipal GetPrincipalFromExpiredToken(string token)
        {
            TokenValidationParameters tokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidIssuer = mConfiguration["Jwt:Issuer"],
                ValidateAudience = true,
                ValidAudience = mConfiguration["Jwt:Audience"],
                ValidateLifetime = false,
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = _GetSigningKey()
            };

            ClaimsPrincipal principal = new JwtSecurityTokenHandler().ValidateToken(token, tokenValidationParameters, out SecurityToken securityToken);

            if (!(securityToken is JwtSecurityToken jwtSecurityToken) || !jwtSecurityToken.Header.Alg.Equals(SecurityAlgorithms.HmacSha256, StringComparison.InvariantCultureIgnoreCase))
                throw new SecurityTokenException("Invalid token");

            return principal;
        }

        private SymmetricSecurityKey _GetSigningKey()
        {
            return new SymmetricSecurityKey(Encoding.UTF8.GetBytes(mConfiguration["Jwt:Key"]));
        }
    }
}
