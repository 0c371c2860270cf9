/*
 * Contract for reading the aliases of a module: all of them, or one found by an integer base id or
 * by a base GUID string; each query takes an optional flag, false by default, about the connection
 * string.
 */
using System;
using System.Collections.Generic;
using melvatra.Common.Models;

namespace melvatra.Internal.Dao.AliasDao
{
	public interface IAliasDao
	{
		List<Model_Alias> runQuery_doGetNorsatecModuleAliases(NORSATEC_APPLICATION_ID appId, bool excludeConnectionString = false);
		Model_Alias runQuery_doGetNorsatecModuleAlias(NORSATEC_APPLICATION_ID appId, int baseId, bool excludeConnectionString = false);
		Model_Alias runQuery_doGetNorsatecModuleAlias(NORSATEC_APPLICATION_ID appId, String baseGuid, bool excludeConnectionString = false);
	}
}
