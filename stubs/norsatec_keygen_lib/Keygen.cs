/*
 * Stand-in for the outside licence library norsatec_keygen_lib, which no registry serves. It holds
 * the licence model its callers read and a Retrieve that refuses every key: no key can be decoded
 * here, so every licence check stays closed. Compiled into melvatra, whose enums it uses.
 */
using System;
using System.Collections.Generic;
using melvatra.Common.Models;

namespace norsatec_keygen_lib.Models
{
    public class Licence_Model
    {
        public string NOM_APPLICATION { get; set; }
        public NORSATEC_APPLICATION_ID APPLICATION_ID { get; set; }
        public DateTime DATE_EXPIRATION { get; set; }
        public int NOMBRE_POSTE { get; set; }
        public int NOMBRE_BASE { get; set; }
        public string RAISON_SOCIALE { get; set; }
        public List<Enum_Connecteur> CONNECTEUR_IDS { get; set; }
        public List<Enum_Option> OPTION_IDS { get; set; }
    }
}

namespace norsatec_keygen_lib.NorsatecKeygen
{
    public static class Keygen
    {
        public static Models.Licence_Model Retrieve(string _licenceKey)
        {
            // Raised as melvatra's own error so that every caller answers it as a refused licence.
            throw new melvatra.Common.Exceptions.CustomInternalException(-1, "Clé de licence refusée : aucune clé ne peut être décodée ici.");
        }
    }
}
