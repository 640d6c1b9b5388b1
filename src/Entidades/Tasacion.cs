/*
 * Holds one incident's appraisal as a total amount plus a list of itemized lines, each with an
 * amount and a description.
 */
using System.Collections.Generic;

namespace WCF_VELMERA_SolvaLia.Entidades
{
    public class Tasacion
    {
        public string IncidentId { get; set; }
        public decimal MontoTotal { get; set; }
        public List<DesgloseTasacion> desglose { get; set; }
    }

    public class DesgloseTasacion
    {
        public decimal Monto { get; set; }
        public string Descripcion { get; set; }
    }
}
