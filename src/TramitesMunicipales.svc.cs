/*
 * Implements the municipal procedures service on two paths. Remote operations go through
 * ConsultarMunicipalidad, which signs in with a static client shared by all instances, makes the
 * HTTP call and reads the answer. Local operations go through OperacionesTramite on a per-instance
 * store. Every answer is a Resultado or a typed result whose Respuesta is "OK" or "Error" and
 * whose DataRespuesta holds the answer or an error text. The Task-returning operations depend on
 * the host's invoker to reply with the Resultado itself.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using WCF_VELMERA_SolvaLia.Entidades;
using WCF_VELMERA_SolvaLia.Utils;

namespace WCF_VELMERA_SolvaLia
{
    public class TramitesMunicipales : ITramitesMunicipales
    {
        // One client for every call, so the token of the last sign-in is reused while EchoUser accepts it.
        static readonly AutenticateUsers autenticacion = new AutenticateUsers();
        /// <summary>
        /// Per-instance store access and serializer; only the authentication client is shared.
        /// </summary>
        iDatosTramites datosTramites = new iDatosTramites();
        JavaScriptSerializer scriptSerializer = new JavaScriptSerializer();

        public async Task<Resultado> RegistroPatente(Incident datos)
        {
            var resultado = await ConsultarMunicipalidad(c => c.PostAsJsonAsync("api/tramites/RegistroPatente", datos), c => c.ReadAsStringAsync());
            // The local row is inserted only after the municipal system answered OK, and "is true"
            // treats null or any non-bool result as failure. The municipal registration has
            // already succeeded when this Error is returned.
            if (resultado.Respuesta == "OK" && !(datosTramites.OperacionesTramite(datos.IncidentId, TipoOperacion.Insert, "Recibido", datos.NumeroPatente) is true))
                return Respuesta("Error", "No se pudo guardar el trámite " + datos.IncidentId);
            return resultado;
        }

        public Task<Resultado> PlanoCatastro(string idPredial)
        {
            // A null idPredial makes EscapeDataString throw inside the lambda, which
            // ConsultarMunicipalidad turns into an Error result.
            return ConsultarMunicipalidad(c => c.GetAsync("api/tramites/PlanoCatastro?idPredial=" + Uri.EscapeDataString(idPredial)), c => c.ReadAsStringAsync());
        }

        public ResultadoEstado GetEstadoTramite(string indicentId)
        {
            var fila = datosTramites.OperacionesTramite(indicentId, TipoOperacion.Select);
            var error = ErrorConsulta(fila, indicentId);
            if (error != null)
                return new ResultadoEstado { Error = error };
            // The row arrives as object, so the properties are resolved at run time; a row without
            // them throws RuntimeBinderException.
            dynamic tramite = fila;
            return new ResultadoEstado { Estado = tramite.Estado, Patente = tramite.Patente, Documento = tramite.Documento, Comentarios = tramite.Comentarios };
        }

        public Resultado ActualizarEstadoTramite(string indicentId, string estado, int patente, byte[] documento, string comentarios)
        {
            // The int patente is stored as text, so 4521 is read back as "4521"; arguments are
            // positional, with null filling the slot before documento.
            if (datosTramites.OperacionesTramite(indicentId, TipoOperacion.Update, estado, patente.ToString(), null, documento, comentarios) is true)
                return Respuesta("OK", "Trámite " + indicentId + " actualizado");
            return Respuesta("Error", "No se pudo actualizar el trámite " + indicentId);
        }

        public Task<Resultado> ConstanciaAlDia(string identificacionConsultar)
        {
            // The body is parsed into ConstanciaEstarDia and serialized again, so DataRespuesta
            // holds JavaScriptSerializer's JSON rather than the raw reply.
            return ConsultarMunicipalidad(c => c.GetAsync("api/tramites/ConstanciaAlDia?identificacion=" + Uri.EscapeDataString(identificacionConsultar)),
                async c => scriptSerializer.Serialize(await c.ReadAsAsync<ConstanciaEstarDia>()));
        }

        public Resultado ActualizarTasacion(string tasacion)
        {
            Tasacion datos;
            try
            {
                // Malformed JSON throws and becomes an Error with the parser's message; the text
                // "null" yields a null datos, hence the ?. below.
                datos = scriptSerializer.Deserialize<Tasacion>(tasacion);
            }
            catch (Exception ex)
            {
                return Respuesta("Error", "La tasación no es válida: " + ex.Message);
            }
            if (datosTramites.OperacionesTramite(datos?.IncidentId, TipoOperacion.Tasacion, tasacion: datos) is true)
                return Respuesta("OK", "Tasación del trámite " + datos.IncidentId + " registrada");
            return Respuesta("Error", "No se pudo registrar la tasación");
        }

        public Task<Resultado> ObtenerCatalogo(string valor)
        {
            return ConsultarMunicipalidad(c => c.GetAsync("api/tramites/ObtenerCatalogo?valor=" + Uri.EscapeDataString(valor)), c => c.ReadAsStringAsync());
        }

        public ResultadoTotal ConsultarTotalTasacion(string indicentId)
        {
            var fila = datosTramites.OperacionesTramite(indicentId, TipoOperacion.SelectTasacion);
            var error = ErrorConsulta(fila, indicentId);
            if (error != null)
                return new ResultadoTotal { Error = error };
            // Read dynamically, like the row in GetEstadoTramite.
            return new ResultadoTotal { MontoTotal = ((dynamic)fila).MontoTotal };
        }

        /// <summary>
        /// OperacionesTramite answers null when there is no row and false when the lookup failed.
        /// </summary>
        static string ErrorConsulta(object fila, string indicentId)
        {
            if (fila == null)
                return "No hay datos del trámite " + indicentId;
            // Any other object counts as a found row, and null here means no error.
            return fila is bool ? "No se pudo consultar el trámite " + indicentId : null;
        }

        /// <summary>
        /// Signs in to the municipal system, makes the call with the signed-in client and reads its answer.
        /// </summary>
        async Task<Resultado> ConsultarMunicipalidad(Func<HttpClient, Task<HttpResponseMessage>> llamada, Func<HttpContent, Task<string>> lectura)
        {
            try
            {
                // Signing in runs on every call, sharing the static client across instances and
                // concurrent requests.
                if (!await autenticacion.Authenticate())
                    return Respuesta("Error", "No se pudo autenticar con el sistema municipal");
                var respuesta = await llamada(autenticacion.Client);
                if (!respuesta.IsSuccessStatusCode)
                    return Respuesta("Error", "El sistema municipal respondió " + (int)respuesta.StatusCode + ": " + await respuesta.Content.ReadAsStringAsync());
                return Respuesta("OK", await lectura(respuesta.Content));
            }
            catch (Exception ex)
            {
                // Any exception, from the network or from lectura, becomes an Error, so the
                // returned Task does not fault.
                return Respuesta("Error", ex.Message);
            }
        }

        static Resultado Respuesta(string respuesta, string data)
        {
            return new Resultado { Respuesta = respuesta, DataRespuesta = data };
        }
    }
}
