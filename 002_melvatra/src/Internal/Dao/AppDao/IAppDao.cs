/*
 * Contract that reads the licence key stored for an application.
 */
using System;
using melvatra.Common.Models;

namespace melvatra.Internal.Dao.AppDao
{
	public interface IAppDao
	{
		String runQuery_GetAppLicenceKeyAction(NORSATEC_APPLICATION_ID _appId);
	}
}
