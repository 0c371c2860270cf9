/*
 * Declares a delegate that takes no arguments and returns nothing.
 */
namespace cadmin_api.Helpers
{
    public delegate void DbCommandExecutionBlock();
}
