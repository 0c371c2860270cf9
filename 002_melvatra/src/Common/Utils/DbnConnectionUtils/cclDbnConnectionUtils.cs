/*
 * The connection file of the core database: a plain text file holding the connection string, at
 * the path given by the installation constants.
 */
using System.IO;
using melvatra.Utils;

namespace melvatra.Common.Utils.DbnConnectionUtils
{
    public interface IcclDbnConnectionUtils
    {
        string doGetDefaultConnectionString_ccDbnConnectionUtils();
        string doGetDefaultDbnPathFile_cclDbnConnectionUtils(bool _createFolder);
    }

    public class cclDbnConnectionUtils : IcclDbnConnectionUtils
    {
        /// <summary>
        /// The connection string written at installation, or null before it exists.
        /// </summary>
        public string doGetDefaultConnectionString_ccDbnConnectionUtils()
        {
            string path = doGetDefaultDbnPathFile_cclDbnConnectionUtils(false);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        /// <summary>
        /// With _createFolder, the folder is created so that the file can be written next.
        /// </summary>
        public string doGetDefaultDbnPathFile_cclDbnConnectionUtils(bool _createFolder)
        {
            string path = AppParams.DBN_APP_CONNECTION_PATH;
            string folder = Path.GetDirectoryName(path);
            if (_createFolder && !string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            return path;
        }
    }
}
