/*
 * Declares two enums that classify a table column's role and its data type.
 */
using Newtonsoft.Json;

namespace cadmin_api.Models
{
    public enum TYPE_COLONNE
    {
        DIMENSION,
        VALEUR,
        VIRTUEL
    }

    public enum TYPE_DONNEE
    {
        NUMERIQUE,
        STRING,
        DATETIME,
        NUMERIQUE_POIDS,
        NUMERIQUE_TEMPS,
        NUMERIQUE_MONTANT,
        BOOLEAN
    }
}
