/*
 * Enumerates four software names as values of SOFT_FOLDER.
 */
namespace cadmin_api.Services.AppService
{
    public enum SOFT_FOLDER
    {
        Edireport,
        Edisauv,
        Edivirement,
        Editrace
    }
}
