/*
 * French and English messages for the installation errors that AppService raises, each paired
 * there with a CommonErrorCodes value.
 */
namespace cadmin_api.Services.AppService
{
    public class AppServiceErrorMessages
    {
        public const string ERR_APP_0001 = "Le fichier uploadé n'est pas un package Norsatec valide.";
        public const string ERR_APP_0002 = "Le repertoire d'installation est inaccessible.";
        /// <summary>
        /// 0004 and 0005 cover the rule that the extracted version folder holds exactly
        /// updateCenter and webapp, 0006 and 0007 the webapp file check, and 0008 to 0010 the
        /// updateCenter checks.
        /// </summary>
        public const string ERR_APP_0004 = "Given directory is not accepted ! Level 0 : [ConsoleVersion] must contains correct number of folders";
        public const string ERR_APP_0005 = "Given directory is not accepted ! Level 0 : [ConsoleVersion] must contains correct Subfolders";
        public const string ERR_APP_0006 = "Given directory is not accepted ! Level 0 : [WebApp] must contains correct number of sources files";
        public const string ERR_APP_0007 = "Given directory is not accepted ! Level 1 : [WebApp] must contains correct sources files";
        public const string ERR_APP_0008 = "Given directory is not accepted ! Level 0 : [updateCenter] cannot be empty";
        public const string ERR_APP_0009 = "Given directory is not accepted ! Level 2 : [WebApp] must contains correct number of sources files";
        public const string ERR_APP_0010 = "Given directory is not accepted ! Level 0 : [updateCenter] must contains version file";

    }

}
