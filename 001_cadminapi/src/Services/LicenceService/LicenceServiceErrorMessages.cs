/*
 * Holds French user-facing messages as string constants numbered 0001 to 0006, for licence
 * failures such as a mismatch with company settings, an expired licence, linked bases, a smaller
 * allowed base count or a repeated installation.
 */
using melvatra.Common.Exceptions;

namespace cadmin_api.Services.LicenceService
{
    public class LicenceServiceErrorMessages
    {
        public const string ERR_LICENCE_0001 = "La licence ne correspond pas aux paramètres de la société.";
        public const string ERR_LICENCE_0002 = "La licence a expirée.";
        public const string ERR_LICENCE_0003 = "L'opération a échouée: La licence de l'application a expirée.";
        public const string ERR_LICENCE_0004 = "L'opération a échouée: Des bases sont liées à cette application.";
        public const string ERR_LICENCE_0005 = "L'opération a échouée: La nouvelle licence ne peut avoir moins de bases autorisées que la licence installée.";
        public const string ERR_LICENCE_0006 = "L'application a déja été installée";
    }
}
