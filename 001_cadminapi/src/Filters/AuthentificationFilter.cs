/*
 * Provides two attribute-based authorization filters that look up the request's user name through
 * ASP.NET Identity's UserManager. Either filter rejects the request by setting context.Result to a
 * JSON message with a 401 or 403 status. When it leaves Result unset, the request continues to the
 * action. CAdminAuthorizeAttribute also requires the ADMIN role, while
 * NorsatecAppsAuthorizeAttribute only requires the user to exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using melvatra.Common.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace cadmin_api.Filters
{
    public class CAdminAuthorizeAttribute : Attribute, IAsyncAuthorizationFilter
    {
        private List<string> roles;
        public CAdminAuthorizeAttribute(string role = "")
        {
            // An empty argument gives an empty list. Otherwise the string is split on commas
            // without trimming, so "a, b" becomes "a" and " b".
            roles = role == "" ? new List<string>() : role.Split(',').ToList();
        }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var userManager = context.HttpContext.RequestServices.GetService<UserManager<Model_User>>();

            string username = context.HttpContext.User.Identity.Name;

            // The name is null when the request carries no authenticated identity, so this check
            // comes before any store lookup.
            if (username == null)
            {
                context.Result = new JsonResult(new { message = "Unauthorized" }) { StatusCode = 401 };
                return;
            }

            // A user whose authenticated name no longer matches a stored account is also answered
            // with 401.
            Model_User user = await userManager.FindByNameAsync(username);

            if (user == null)
            {
                context.Result = new JsonResult(new { message = "Unauthorized" }) { StatusCode = 401 };
                return;
            }

            // Only ADMIN passes. An existing user with any other role gets 403 rather than 401.
            if (user.Role != Enum_UserRole.ADMIN)
            {
                context.Result = new JsonResult(new { message = "Forbidden" }) { StatusCode = 403 };
                return;
            }
        }
    }

    public class NorsatecAppsAuthorizeAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public NorsatecAppsAuthorizeAttribute()
        {
        }

        /// <summary>
        /// Same user-existence checks as above, but with the store lookup placed after the
        /// null-name check and no role test.
        /// </summary>
        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            string username = context.HttpContext.User.Identity.Name;

            if (username == null)
            {
                context.Result = new JsonResult(new { message = "Unauthorized" }) { StatusCode = 401 };
                return;
            }

            var userManager = context.HttpContext.RequestServices.GetService<UserManager<Model_User>>();

            Model_User user = await userManager.FindByNameAsync(username);

            if (user == null)
            {
                context.Result = new JsonResult(new { message = "Unauthorized" }) { StatusCode = 401 };
                return;
            }
        }
    }
}
