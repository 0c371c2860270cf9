/*
 * Lists, saves and cancels planification jobs. Each call is authorised by an application token
 * string, and cancelling is by planification id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using melvatra.Common.Models;

namespace melvatra.Common.Api.PlanificationApiUtils
{
    public interface IcclPlanificationApiUtils
    {
        Task<List<Model_Planification>> doGetPlanificationsAction_Planification(String _appToken);
        Task<Model_Planification> doSavePlanificationJobAction_Planification(String _appToken, Model_Planification _planification);
        Task doCancelPlanificationJobAction_Planification(String _appToken, Int32 _planificationId);
    }
}
