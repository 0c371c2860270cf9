/*
 * Contract that reads an app token by its id, with or without an encryption key.
 */
using melvatra.Common.Models;

namespace melvatra.Internal.Dao.AppTokenDao
{
	public interface IAppTokenDao
	{
		Model_AppToken runQuery_doGetAppToken(string appTokenId);
		Model_AppToken runQuery_doGetAppToken(string appTokenId, string _encryptionKey);
	}
}
