/*
 * Creates the process-wide Quartz scheduler lazily, once, under a lock, and returns that same
 * instance on every later call.
 */
using Quartz;
using Quartz.Impl;

namespace cadmin_api.Helpers.Quartz
{
    public class QuartzFactory
    {
        private static readonly object _locker = new object();
        private static IScheduler _schedulerInstance;

        public static IScheduler SchedulerInstance
        {
            get
            {
                lock (_locker)
                {
                    if (_schedulerInstance == null)
                    {
                        // Result blocks the calling thread until the default scheduler is built.
                        // The scheduler is not started here.
                        _schedulerInstance = StdSchedulerFactory.GetDefaultScheduler().Result;
                    }

                    return _schedulerInstance;
                }
            }
        }
    }
}
