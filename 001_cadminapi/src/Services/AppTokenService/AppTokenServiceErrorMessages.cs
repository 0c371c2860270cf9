/*
 * Messages for rejected app tokens: 0001 for an empty ID, 0002 for an unknown or expired token,
 * 0003 for a missing APP_ID claim.
 */
namespace cadmin_api.Services.AppTokenService
{
    public class AppTokenServiceErrorMessages
    {
        public const string APP_TOKEN_0001 = "La requete du module norsatec est invalide";
        public const string APP_TOKEN_0002 = "La session du module norsatec est invalide";
        public const string APP_TOKEN_0003 = "ID du module norsatec est invalide";

    }

}
