/*
 * Holds an empty helper class with no members.
 */
namespace cadmin_api.Services.PermissionService {
  public class PermissionServiceUtils {
  }
}
