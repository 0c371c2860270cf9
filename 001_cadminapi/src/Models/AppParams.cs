/*
 * Holds static settings for the admin service: its version strings, container detection, and where
 * the IIS site and each hosted app live. IIS_APP_CONFIGS maps four application IDs to their IIS
 * site, application name, app pool and physical folder, all under one site folder in Program Files
 * (x86).
 */
using cadmin_api.Services.AliasService;
using melvatra.Common.Models;
using melvatra.Common.Utils.NorsatecLicenceUtils;
using System;
using System.Collections.Generic;
using System.IO;

namespace cadmin_api.Models
{
    public class AppParams
    {
        public const string APP_VERSION = "2.6.4";
        public const string APP_VERSION_DISPLAY = "2023.1031.1100";
        /// <summary>
        /// Read from the environment on every access; true only when the variable equals exactly
        /// "true", so an unset variable or "True" both give false.
        /// </summary>
        public static bool InDockerEnvironment
        {
            get
            {
                return System.Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true";
            }
        }

        public const string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";


        public static string IIS_SITE_NAME = "NorsatecApps";
        public static string IIS_SITE_PHYSICAL_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Les Editions Norsatec\NorsatecApps");
        public static int IIS_SITE_PORT = 2405;

        /// <summary>
        /// Static initializers run in text order, so the site name and path fields above must stay
        /// declared before this dictionary or it would see them unset. The strings are copied in at
        /// start-up, so later reassigning IIS_SITE_NAME leaves these entries unchanged.
        /// </summary>
        public static Dictionary<NORSATEC_APPLICATION_ID, IISApplication> IIS_APP_CONFIGS = new Dictionary<NORSATEC_APPLICATION_ID, IISApplication>()
        {
            { NORSATEC_APPLICATION_ID.EDIREPORT , new IISApplication(){ SiteName =IIS_SITE_NAME, AppName = "EdiReportCloudApi",AppPoolName ="NorsatecApps.Report", AppPhysicalPath =Path.Combine(IIS_SITE_PHYSICAL_PATH,"EdiReportCloudApi") }},
            { NORSATEC_APPLICATION_ID.EDISAUV , new IISApplication(){ SiteName =IIS_SITE_NAME,AppName = "EdiSauvCloudApi",AppPoolName ="NorsatecApps.Sauv", AppPhysicalPath =Path.Combine(IIS_SITE_PHYSICAL_PATH,"EdiSauvCloudApi") }},
            { NORSATEC_APPLICATION_ID.EDIVIREMENT , new IISApplication(){ SiteName =IIS_SITE_NAME,AppName = "EdiVirementCloudApi",AppPoolName ="NorsatecApps.Virement", AppPhysicalPath =Path.Combine(IIS_SITE_PHYSICAL_PATH, "EdiVirementCloudApi") }},
            { NORSATEC_APPLICATION_ID.EDITRACE , new IISApplication(){ SiteName =IIS_SITE_NAME,AppName = "EdiTraceCloudApi",AppPoolName ="NorsatecApps.Trace", AppPhysicalPath =Path.Combine(IIS_SITE_PHYSICAL_PATH, "EdiTraceCloudApi") }}
        };
    }

    public class IISApplication
    {
        public string SiteName { get; set; }
        public string AppName { get; set; }
        public string AppPoolName { get; set; }
        public string AppPhysicalPath { get; set; }
    }
}
