/*
 * Carries the paging, sorting, date range, ID and search filters shared by list queries, with
 * subclasses adding filters for apps, aliases and planifications. Defaults are page 1, 10 rows,
 * ordered by ID descending, with pagination off.
 */
using melvatra.Common.Models;
using System;
using System.Collections.Generic;

namespace cadmin_api.QueryParams
{
    public class QueryParams
    {

        public int PageNumber { get; set; } = 1;

        protected int maxPageSize = 500;
        public bool PaginationEnabled = false;
        protected int _pageSize = 10;
        public int PageSize
        {
            get => _pageSize;
            // Only the upper bound is enforced: setting 1000 stores 500, while 0 or negative
            // values are kept as given. The cap is read at set time, so changing maxPageSize later
            // does not re-clamp a stored size.
            set => _pageSize = value > maxPageSize ? maxPageSize : value;
        }
        public string OrderByColumn { get; set; } = "ID";
        public string OrderByDirection { get; set; } = "DESC";
        public DateTime? DateDebut { get; set; }
        public DateTime? DateFin { get; set; }

        public List<long> IDS { get; set; }

        public string SearchValue { get; set; }
    }

    public class QueryParams_App : QueryParams
    {
        public bool APPS_INSTALLED { get; set; }

    }

    public class QueryParams_Alias : QueryParams
    {
        public NORSATEC_APPLICATION_ID APP_ID { get; set; }
        public bool IS_CONNECTED { get; set; }

    }


    public class QueryParams_PlanificationJob : QueryParams
    {
        public STATUS_PLANIFICATION STATUS_JOB { get; set; }
        public NORSATEC_APPLICATION_ID APP_ID { get; set; }
        public int TYPE_JOB_ID { get; set; }
    }

    public class QueryParams_Planification : QueryParams
    {
        public NORSATEC_APPLICATION_ID APP_ID { get; set; }
        public int TYPE_JOB_ID { get; set; }
        public bool ONLY_PENDING_PLANIFICATIONS { get; set; }
    }

}
