/*
 * Declares a class in the licence service namespace that has no members.
 */
namespace cadmin_api.Services.LicenceService
{
    public class LicenceServiceUtils
    {
    }
}
