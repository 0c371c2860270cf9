/*
 * Holds the error message texts as public string constants, each named ERR_ followed by a
 * five-digit code, so callers share one fixed wording per failure. Being const, each value is
 * copied into any assembly that uses it when that assembly is compiled, so editing a text here
 * only reaches callers once they are rebuilt.
 */
namespace zaldavik
{
    public class EditraceEnvDaoErrorMessages
    {

        //From 10000 to 10999 : DAO / Service
        public const string ERR_10001 = "Trying to handle Triggers, but given Trigger Key is not defined for Editrace";
        public const string ERR_10002 = "This TRIGGER_STATUS key is not defined for Trigger Gestion Commerciale";
        public const string ERR_10003 = "This TRIGGER_STATUS key is not defined for Trigger Compta";
        public const string ERR_10004 = "This TRIGGER_STATUS key is not defined for Trigger Paie";

        /// <summary>
        /// Several of these messages end with a space, which suggests detail text is appended after
        /// them, so keep that space when rewording.
        /// </summary>
        public const string ERR_10007 = "Error While Executing Query ";
        public const string ERR_10008 = "Error method Disconnect Alias - AliasTypeKey Not Defined ";
        public const string ERR_10009 = "Error while exectuting installation ";
        public const string ERR_10015 = "Error while exectuting uninstallation ";
        public const string ERR_10016 = "Error while exectuting activation / deactivaton ";
        public const string ERR_10017 = "Error while exectuting status ";
        public const string ERR_10018 = "Error while exectuting disconnection alias ";
        public const string ERR_10019 = "Error while exectuting disconnection historisation";
        public const string ERR_10020 = "Error while exectuting journal";
        /// <summary>
        /// The messages shown to end users are in French, while the internal failure messages are
        /// in English.
        /// </summary>
        public const string ERR_10021 = "Une ancienne version d'Editrace a été détectée sur cette base de données. Veuillez contacter votre partenaire pour faire migrer vos données.";
        public const string ERR_10022 = "Error while executing error logs ";
        public const string ERR_10023 = "Error while sending error logs ";
        public const string ERR_10024 = "Error while executing archive history ";
        public const string ERR_10025 = "Error while executing archiving ";

        /// <summary>
        /// Codes 10010 to 10013 sit after 10025 in the file but still belong to the same 10000 to
        /// 10999 range; each reports that the SAGE environment lacks one named option.
        /// </summary>
        public const string ERR_10010 = "Votre environnement SAGE ne semble pas disposer de l'option GCOM";
        public const string ERR_10011 = "Votre environnement SAGE ne semble pas disposer de l'option CPTA";
        public const string ERR_10012 = "Votre environnement SAGE ne semble pas disposer de l'option IMMO";
        public const string ERR_10013 = "Votre environnement SAGE ne semble pas disposer de l'option MDP";
    }
}
