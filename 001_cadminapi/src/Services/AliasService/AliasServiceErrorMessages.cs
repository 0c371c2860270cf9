/*
 * Defines French user-facing messages for alias configuration failures: no alias found for an
 * application, first base not yet set up, company name not retrievable, a base that does not match
 * the company licence or is not of an accepted type, disconnecting alias 1, and changing an alias
 * already configured.
 */
using System;

namespace cadmin_api.Services.AliasService
{
    public class AliasServiceErrorMessages
    {
        public const string ERR_ALIAS_0001 = "Aucun alias associé à l'application trouvé !";
        public const string ERR_ALIAS_0002 = "Veuillez configurer la première base";
        public const string ERR_ALIAS_0003 = "Impossible de récupérer la raison sociale liée de la société à l'application. Contactez un administrateur";
        public const string ERR_ALIAS_0004 = "La base sélectionnée ne correspond pas à la licence de la société";
        public const string ERR_ALIAS_0005 = "La base sélectionnée doit être une base GESCOM, COMPTA ou PAIE";
        public const string ERR_ALIAS_0006 = "Action non autorisée: la déconnexion de l'alias 1 non permise.";
        public const string ERR_ALIAS_0007 = "Impossible de modifier un alias déja configuré !";
        public const string ERR_ALIAS_0008 = "La base sélectionnée doit être une base PAIE";
    }
}
