/*
 * Declares the WCF service contract with eight operations: incident registration, a lookup by
 * predial ID, reading and updating a procedure's status, an up-to-date check by identification,
 * storing and totalling an appraisal, and a catalogue lookup. Four of the operations return tasks.
 * ActualizarTasacion receives the appraisal as a string.
 */
using System.ServiceModel;
using System.Threading.Tasks;
using WCF_VELMERA_SolvaLia.Entidades;

namespace WCF_VELMERA_SolvaLia
{
    [ServiceContract]
    public interface ITramitesMunicipales
    {
        [OperationContract]
        Task<Resultado> RegistroPatente(Incident datos);

        [OperationContract]
        Task<Resultado> PlanoCatastro(string idPredial);

        [OperationContract]
        ResultadoEstado GetEstadoTramite(string indicentId);

        /// <summary>
        /// Here patente is an int, while the data layer receives the patente as a string.
        /// </summary>
        [OperationContract]
        Resultado ActualizarEstadoTramite(string indicentId, string estado, int patente, byte[] documento, string comentarios);
        
        [OperationContract]
        Task<Resultado> ConstanciaAlDia(string identificacionConsultar);

        [OperationContract]
        Resultado ActualizarTasacion(string tasacion);

        [OperationContract]
        Task<Resultado> ObtenerCatalogo(string valor);

        [OperationContract]
        ResultadoTotal ConsultarTotalTasacion(string indicentId);
    }
}
