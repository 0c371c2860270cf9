/*
 * Builds tokens from claims with an optional expiry date, creates refresh tokens, and reads a
 * principal from a token; AuthController checks expiry itself after the read.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;

namespace cadmin_api.Services.TokenServices
{
    public interface ITokenServices
    {
        string GenerateToken(IEnumerable<Claim> claims, DateTime? dateExpiration = null);
        string GenerateRefreshToken();
        ClaimsPrincipal GetPrincipalFromExpiredToken(string token);
    }
}
