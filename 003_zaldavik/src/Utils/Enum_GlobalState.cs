namespace zaldavik.Utils
{
    /// <summary>
    /// One state of an alias as a whole. The first four carry the values of Enum_ConnecteurStatus,
    /// so a connector status converts by a cast; ERRORS_LOGGED tells that the error log holds rows.
    /// </summary>
    public enum Enum_GlobalState { DISABLED, ENABLED, INDETERMINE, NOT_INSTALLED, ERRORS_LOGGED };
}
