/*
 * Lets Quartz create jobs through dependency injection. Each firing resolves the job detail's
 * JobType from the provider given at construction, so every job class must be registered or
 * GetRequiredService throws.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Spi;

namespace cadmin_api.Helpers.Quartz
{
    public class SingletonJobFactory : IJobFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public SingletonJobFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            return _serviceProvider.GetRequiredService(bundle.JobDetail.JobType) as IJob;
        }

        /// <summary>
        /// Nothing is released here, because the container owns the job instances.
        /// </summary>
        public void ReturnJob(IJob job) { }
    }
}
