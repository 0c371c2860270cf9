/*
 * Identifiers shared by the core and the application modules: applications, licence connectors and
 * options, user roles, SQL authentication modes and the planification states.
 */
namespace melvatra.Common.Models
{
    public enum NORSATEC_APPLICATION_ID
    {
        CADMIN = 1,
        EDIREPORT = 2,
        EDITRACE = 3,
        EDIVIREMENT = 4,
        EDISAUV = 5,
        EDIDEMATRH = 6,
        NORSATEC_BACK_ID = 7,
        NORSATEC_CORE = 8,
        NORSATEC_DECLIC = 9,
        NORSATEC_ERP = 10,
        NORSATEC_ERP_SAGE = 11,
        NORSATEC_NATIF = 12
    }

    public enum Enum_Connecteur
    {
        GESTION_COMMERCIALE = 1,
        COMPTABILITE = 2,
        PAIE = 3,
        IMMOBILISATION = 4,
        MOYEN_DE_PAIEMENT = 5,
        COMPTABILITE_SAGE = 6,
        GESTION_COMMERCIALE_SAGE100 = 7,
        PAIE_SAGE = 8
    }

    public enum Enum_Option
    {
        AUTOMATE = 1,
        NORSATEC_HUB = 2,
        EXTERNALISATION_FTP = 3
    }

    public enum Enum_UserRole
    {
        ADMIN = 1
    }

    public enum Enum_TypeAuthentificationSQL
    {
        SERVER = 1,
        SQL = 2
    }

    public enum STATUS_PLANIFICATION
    {
        EN_ATTENTE = 0,
        EN_COURS = 1,
        TERMINE = 2,
        EN_ERREUR = 3,
        ANNULE = 4
    }

    /// <summary>
    /// 1 = one run at DATE_EXECUTION, 2 = periodic between DATE_DEBUT and DATE_FIN.
    /// </summary>
    public enum PERIODICITE_PLANIFICATION
    {
        UNIQUE = 1,
        PERIODIQUE = 2
    }
}
