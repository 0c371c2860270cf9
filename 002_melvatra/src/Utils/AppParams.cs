/*
 * Fixed installation settings held as compile-time constants: the install root, the folders and
 * connection file beneath it, the central database name and a cache key.
 */
namespace melvatra.Utils
{
	public class AppParams
	{
		public const string APP_VERSION = "2.6.4";
		public const string APP_SECRET_KEY = "<APP_SECRET_KEY>";
		public const string APP_FOLDER_PATH = @"C:\FenvaRen";
		public const string APP_UPLOAD_INSTALLATION_DIR = "Uploads";
		public const string APP_APPLICATIONS_FOLDER_PATH = APP_FOLDER_PATH + "\\Apps";
		/// <summary>
		/// Uses DBN_APP_CONNECTION_FILE declared below; C# resolves const references regardless of
		/// declaration order, so this is the root, a backslash and the file name.
		/// </summary>
		public const string DBN_APP_CONNECTION_PATH = APP_FOLDER_PATH + "\\" + DBN_APP_CONNECTION_FILE;
		public const string DBN_APP_CONNECTION_FILE = "DbnNorsatecCoreConnection.ini";
		public const string APP_DATABASE_NAME = "ABS_NORSATEC_COREDB";
		public const string LICENCE_INSTALLATION_CACHE_KEY = "LICENCE_INSTALLATION_CHECK";
	}
}
