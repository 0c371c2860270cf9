/*
 * Contract that turns a phrase into a slug string.
 */
namespace melvatra.Common.Utils.StringHelper
{
    public interface IStringHelper
    {
        string GenerateSlug(string phrase);
    }
}
