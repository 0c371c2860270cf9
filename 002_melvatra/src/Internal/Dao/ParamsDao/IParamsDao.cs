/*
 * Contract that reads the email configuration from the stored parameters.
 */
using melvatra.Common.Utils.EmailUtils;

namespace melvatra.Internal.Dao.ParamsDao
{
    public interface IParamsDao
    {
        cclEmailConfig runQuery_doGetEmailConfigAction();
    }
}
