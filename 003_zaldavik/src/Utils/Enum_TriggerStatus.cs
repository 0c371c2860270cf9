/*
 * Lists the possible trigger states.
 */
namespace zaldavik.Utils
{
    /// <summary>
    /// ABSENT is 0, so it is the default value.
    /// </summary>
    public enum Enum_TriggerStatus { ABSENT, ENABLED, DISABLED};
}
