/*
 * Stand-in for Microsoft.Web.Administration (IIS configuration), which no registry serves and which
 * needs an IIS host. It only keeps, in this process, the application pools, sites and applications
 * that LicenceService creates, with the members LicenceService uses; nothing is deployed or run.
 * Compiled into cadmin_api.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Web.Administration
{
    public enum ProcessModelIdentityType { LocalSystem, LocalService, NetworkService, SpecificUser, ApplicationPoolIdentity }

    public enum StartMode { OnDemand, AlwaysRunning }

    public class ServerManager : IDisposable
    {
        // Shared by every ServerManager, as the IIS configuration is shared on a real host.
        private static readonly ApplicationPoolCollection sPools = new ApplicationPoolCollection();
        private static readonly SiteCollection sSites = new SiteCollection();

        public ApplicationPoolCollection ApplicationPools { get { return sPools; } }
        public SiteCollection Sites { get { return sSites; } }

        /// <summary>
        /// Does nothing in this stub, whereas the library writes the pending changes to the IIS
        /// configuration.
        /// </summary>
        public void CommitChanges() { }
        public void Dispose() { }
    }

    public class ApplicationPoolCollection : List<ApplicationPool>
    {
        public ApplicationPool this[string name] { get { lock (this) return this.FirstOrDefault(p => p.Name == name); } }

        public ApplicationPool Add(string name)
        {
            ApplicationPool pool = new ApplicationPool { Name = name };
            lock (this) Add(pool);
            return pool;
        }
    }

    public class ApplicationPool
    {
        public string Name { get; set; }
        public string ManagedRuntimeVersion { get; set; }
        public StartMode StartMode { get; set; }
        public ApplicationPoolProcessModel ProcessModel { get; } = new ApplicationPoolProcessModel();
        public ApplicationPoolRecycling Recycling { get; } = new ApplicationPoolRecycling();
    }

    public class ApplicationPoolProcessModel
    {
        public ProcessModelIdentityType IdentityType { get; set; }
        public TimeSpan IdleTimeout { get; set; }
    }

    public class ApplicationPoolRecycling
    {
        public ApplicationPoolPeriodicRestart PeriodicRestart { get; } = new ApplicationPoolPeriodicRestart();
    }

    public class ApplicationPoolPeriodicRestart
    {
        public TimeSpan Time { get; set; }
    }

    public class SiteCollection : List<Site>
    {
        public Site this[string name] { get { lock (this) return this.FirstOrDefault(s => s.Name == name); } }

        /// <summary>
        /// Only records the site in this stub; the library's Sites.Add also gives the new site an
        /// HTTP binding on the port and a root application at the physical path.
        /// </summary>
        public Site Add(string name, string physicalPath, int port)
        {
            Site site = new Site { Name = name, PhysicalPath = physicalPath, Port = port };
            lock (this) Add(site);
            return site;
        }
    }

    public class Site
    {
        public string Name { get; set; }
        public string PhysicalPath { get; set; }
        public int Port { get; set; }
        public ApplicationCollection Applications { get; } = new ApplicationCollection();
    }

    public class ApplicationCollection : List<Application>
    {
        public Application Add(string path, string physicalPath)
        {
            Application application = new Application { Path = path, PhysicalPath = physicalPath };
            lock (this) Add(application);
            return application;
        }
    }

    public class Application
    {
        private readonly Dictionary<string, object> mAttributes = new Dictionary<string, object>();

        public string Path { get; set; }
        public string PhysicalPath { get; set; }
        public string ApplicationPoolName { get; set; }

        public void SetAttributeValue(string attributeName, object value)
        {
            mAttributes[attributeName] = value;
        }
    }
}
