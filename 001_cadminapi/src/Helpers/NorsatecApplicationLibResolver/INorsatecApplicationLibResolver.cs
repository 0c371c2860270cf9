/*
 * Empty contract registered for dependency injection; it declares no members.
 */
namespace cadmin_api.Helpers.NorsatecApplicationLibResolver
{
    public interface INorsatecApplicationLibResolver
    {
    }
}
