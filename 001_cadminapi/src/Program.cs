/*
 * The start of cadmin_api: creates the real classes and joins them (MVC with Newtonsoft.Json,
 * antiforgery, memory cache, Dapper's JSON handler for the planification data, the unit of work
 * per request, the services, Identity's UserManager over UserDao and RoleDao, JWT bearer
 * authentication, AutoMapper, Sentry), then runs the pipeline
 * in the order the middlewares expect. Settings come from appsettings.json (Jwt, Rsa, Sentry, Urls).
 * CValidateAntiForgeryFilter stays unregistered: registered globally it would refuse
 * /api/Auth/GenerateXsrfToken and the calls from the other applications.
 */
using System.IO;
using System.Text;
using cadmin_api.Data.Dao;
using cadmin_api.Data.UnitOfWork;
using cadmin_api.Helpers;
using cadmin_api.Helpers.NorsatecApplicationLibResolver;
using cadmin_api.Middleware;
using cadmin_api.Middlewares;
using cadmin_api.Services.AliasService;
using cadmin_api.Services.AppService;
using cadmin_api.Services.AppTokenService;
using cadmin_api.Services.EditraceService;
using cadmin_api.Services.LicenceService;
using cadmin_api.Services.ParamsService;
using cadmin_api.Services.PermissionService;
using cadmin_api.Services.TokenServices;
using cadmin_api.Services.UserConnectionService;
using cadmin_api.Services.UserService;
using cadmin_api.Services.UserTokenService;
using cadmin_api.Services.PlanificationService;
using cadmin_api.Helpers.Quartz;
using cadmin_api.Helpers.Quartz.Jobs;
using melvatra.Common.Models;
using melvatra.Common.Utils.RSAHelper;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using Dapper;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
IConfiguration configuration = builder.Configuration;

builder.WebHost.UseSentry();

SqlMapper.AddTypeHandler(new DictionaryTypeHandler());

builder.Services.AddControllers().AddNewtonsoftJson();
builder.Services.AddAntiforgery(options => XsrfHelper.ConfigureXsrfOptions(options));
builder.Services.AddMemoryCache();
builder.Services.AddAutoMapper(cfg => cfg.CreateMap<Model_User, Model_User>());

builder.Services.AddScoped<IUnitOfWork, UnitOfWork>();
builder.Services.AddSingleton<IcclRSAHelper>(new cclRSAHelper(File.ReadAllText(Path.Combine(builder.Environment.ContentRootPath, configuration["Rsa:PrivateKeyFile"]))));
builder.Services.AddScoped<INorsatecApplicationLibResolver, NorsatecApplicationLibResolver>();
builder.Services.AddScoped<IAppService, AppService>();
builder.Services.AddScoped<IAliasService, AliasService>();
builder.Services.AddScoped<IAppTokenService, AppTokenService>();
builder.Services.AddScoped<IEditraceService, EditraceService>();
builder.Services.AddScoped<ILicenceService, LicenceService>();
builder.Services.AddScoped<IParamsService, ParamsService>();
builder.Services.AddScoped<IPermissionService, PermissionService>();
builder.Services.AddScoped<ITokenServices, TokenServices>();
builder.Services.AddScoped<IUserTokenService, UserTokenService>();
builder.Services.AddScoped<IUserService, UserService>();
builder.Services.AddScoped<IUserConnectionService, UserConnectionService>();
builder.Services.AddScoped<IPlanificationService, PlanificationService>();
// Quartz asks the program's services for each job through SingletonJobFactory.
builder.Services.AddTransient<BaseJob>();

// Identity's stores are the unit of work's DAOs, so they follow its connection string.
builder.Services.AddScoped<IUserStore<Model_User>>(sp => sp.GetRequiredService<IUnitOfWork>().UserDao);
builder.Services.AddScoped<IRoleStore<Model_Role>>(sp => sp.GetRequiredService<IUnitOfWork>().RoleDao);
builder.Services.AddIdentityCore<Model_User>().AddRoles<Model_Role>();

builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options =>
    {
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidIssuer = configuration["Jwt:Issuer"],
            ValidateAudience = true,
            ValidAudience = configuration["Jwt:Audience"],
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["Jwt:Key"]))
        };
    });
builder.Services.AddAuthorization();

WebApplication app = builder.Build();

app.ConfigureExceptionHandler(app.Environment, app.Services.GetRequiredService<IAntiforgery>());
app.UseHandleRefreshBrowserMiddleware();
app.UseStaticFiles();
app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();
app.UseDatabaseCheckConnectionMiddleware();
app.UseLicenceCheckInstallationMiddleware();
app.MapControllers();
app.MapGet("/Ping", () => Results.Ok());

// The scheduler runs with the jobs of the program's services. Once the core database is
// configured, the runs a stop interrupted are closed and the stored planifications scheduled again;
// an unreachable database leaves that to the next start (the requests report it meanwhile).
IScheduler scheduler = QuartzFactory.SchedulerInstance;
scheduler.JobFactory = new SingletonJobFactory(app.Services);
await scheduler.Start();
using (IServiceScope scope = app.Services.CreateScope())
{
    try
    {
        if (scope.ServiceProvider.GetRequiredService<IUnitOfWork>().isConnectionStringConfigurated())
        {
            IPlanificationService planificationService = scope.ServiceProvider.GetRequiredService<IPlanificationService>();
            planificationService.doCancelRunningPlanificationJobsInstancesAction_Planification("Planification interrompue");
            foreach (Model_Planification planification in planificationService.doGetPlanificationsAction_Planification())
                await planificationService.doSchedulePlanificationJob_Planification(planification);
        }
    }
    catch (Exception exception)
    {
        app.Logger.LogError(exception, "Planifications not scheduled again at start");
    }
}

app.Run();
