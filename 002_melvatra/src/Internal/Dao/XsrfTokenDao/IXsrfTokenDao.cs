/*
 * Contract that saves an XSRF token together with its cookie token and reads each one back by a
 * GUID token.
 */
namespace melvatra.Internal.Dao.XsrfTokenDao
{
    public interface IXsrfTokenDao
    {
        string doGetXsrfTokenAction_XsrfToken(string _guidToken);
        string doGetCookieTokenAction_XsrfToken(string _guidToken);
        string doSaveTokenAction_XsrfToken(string _xsrfToken, string _cookieToken);
    }
}
