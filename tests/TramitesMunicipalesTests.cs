/*
 * Exercises TramitesMunicipales directly against the running municipal API and data store, with
 * xUnit. Tests that need an application register their own through Registrar with a fresh id, so
 * repeated runs do not collide on stored rows. The tests cover the local state and assessment
 * operations, the remote lookups and their error texts, and concurrent sign-ins. The last test
 * opens the real host and posts a SOAP request, checking that a Task-returning operation replies
 * with its result.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using WCF_VELMERA_SolvaLia;
using WCF_VELMERA_SolvaLia.Entidades;
using Xunit;

// Runs with both stand-ins of stubs/ started, as the README's test command does.
public class TramitesMunicipalesTests
{
    TramitesMunicipales servicio = new TramitesMunicipales();

    async Task<string> Registrar()
    {
        // The "N" format gives 32 hex digits without hyphens, so each call gets a new id.
        var id = "INC-" + Guid.NewGuid().ToString("N");
        var resultado = await servicio.RegistroPatente(new Incident { IncidentId = id, NumeroPatente = "100" });
        // Asserting here fails the calling test at registration rather than at a later lookup.
        Assert.Equal("OK", resultado.Respuesta);
        return id;
    }

    [Fact]
    public async Task RegistroPatente_DejaElTramiteRecibido()
    {
        var estado = servicio.GetEstadoTramite(await Registrar());
        Assert.Null(estado.Error);
        Assert.Equal("Recibido", estado.Estado);
        Assert.Equal("100", estado.Patente);
    }

    [Fact]
    public async Task RegistroPatente_Errores()
    {
        // Without IncidentId the municipal API answers 400, which reaches DataRespuesta through
        // ConsultarMunicipalidad's status message.
        var sinId = await servicio.RegistroPatente(new Incident { NumeroPatente = "100" });
        Assert.Equal("Error", sinId.Respuesta);
        Assert.Contains("400", sinId.DataRespuesta);

        // The municipal system takes it again, but the store refuses a second row for the same IncidentID.
        var id = await Registrar();
        var repetido = await servicio.RegistroPatente(new Incident { IncidentId = id, NumeroPatente = "200" });
        Assert.Equal("Error", repetido.Respuesta);
        // The failed second registration leaves the first row's patente, 100, in place.
        Assert.Equal("100", servicio.GetEstadoTramite(id).Patente);
    }

    [Fact]
    public async Task ActualizarEstadoTramite_GuardaEstadoPatenteDocumentoYComentarios()
    {
        var id = await Registrar();
        // 9000 bytes cycling through 0 to 255, since the cast wraps 256 to 0, to check that a
        // document of several kilobytes comes back intact.
        var documento = Enumerable.Range(0, 9000).Select(i => (byte)i).ToArray();
        Assert.Equal("OK", servicio.ActualizarEstadoTramite(id, "Aprobado", 4521, documento, "Todo en regla").Respuesta);

        var estado = servicio.GetEstadoTramite(id);
        Assert.Equal("Aprobado", estado.Estado);
        // Stored from the int 4521 and read back as text.
        Assert.Equal("4521", estado.Patente);
        Assert.Equal(documento, estado.Documento);
        Assert.Equal("Todo en regla", estado.Comentarios);
    }

    [Fact]
    public void GetEstadoTramite_SinTramite()
    {
        // An unknown id gives a null row, hence "No hay datos".
        Assert.StartsWith("No hay datos", servicio.GetEstadoTramite("NO-EXISTE").Error);
    }

    [Fact]
    public async Task ActualizarTasacion_GuardaElTotal()
    {
        var id = await Registrar();
        // MontoTotal 1500.50 is the sum of the breakdown, 1000.25 + 500.25.
        var tasacion = "{\"IncidentId\":\"" + id + "\",\"MontoTotal\":1500.50,\"desglose\":[{\"Descripcion\":\"Patente\",\"Monto\":1000.25},{\"Descripcion\":\"Timbres\",\"Monto\":500.25}]}";
        Assert.Equal("OK", servicio.ActualizarTasacion(tasacion).Respuesta);

        var total = servicio.ConsultarTotalTasacion(id);
        Assert.Null(total.Error);
        // Compared as a decimal, matching MontoTotal's type.
        Assert.Equal(1500.50m, total.MontoTotal);

        // A second assessment gives two rows, which the lookup of one total refuses.
        servicio.ActualizarTasacion(tasacion);
        Assert.StartsWith("No se pudo consultar", servicio.ConsultarTotalTasacion(id).Error);
    }

    [Fact]
    public void ActualizarTasacion_Errores()
    {
        // Text that is not JSON makes the deserializer throw, which ActualizarTasacion turns into
        // Error.
        Assert.Equal("Error", servicio.ActualizarTasacion("no es una tasación").Respuesta);

        // Without an application nothing is stored.
        servicio.ActualizarTasacion("{\"IncidentId\":\"SIN-TRAMITE\",\"MontoTotal\":10,\"desglose\":[]}");
        // The result of storing is ignored; the lookup shows that nothing was kept for an id
        // without an application.
        Assert.StartsWith("No hay datos", servicio.ConsultarTotalTasacion("SIN-TRAMITE").Error);
    }

    [Fact]
    public async Task PlanoCatastro()
    {
        var plano = await servicio.PlanoCatastro("1-123456-000");
        Assert.Equal("OK", plano.Respuesta);
        Assert.Contains("SJ-1234567-2015", plano.DataRespuesta);

        var desconocido = await servicio.PlanoCatastro("9-999999-000");
        Assert.Equal("Error", desconocido.Respuesta);
        // The unknown parcel's 404 reaches DataRespuesta through ConsultarMunicipalidad.
        Assert.Contains("404", desconocido.DataRespuesta);

        // Two lookups at once open the sign-in's log file in the same second: the second cannot open it.
        var juntas = await Task.WhenAll(servicio.PlanoCatastro("1-123456-000"), servicio.PlanoCatastro("1-654321-000"));
        Assert.All(juntas, r => Assert.Equal("OK", r.Respuesta));
    }

    [Fact]
    public async Task ConstanciaAlDia()
    {
        // DataRespuesta holds JSON written by JavaScriptSerializer, read back here with
        // Newtonsoft.
        var conCobros = Newtonsoft.Json.JsonConvert.DeserializeObject<ConstanciaEstarDia>((await servicio.ConstanciaAlDia("108880777")).DataRespuesta);
        Assert.False(conCobros.AlDia);
        Assert.Equal(new[] { "Bienes Inmuebles", "Servicios Urbanos" }, conCobros.Rubros.Select(r => r.Departamento));
        Assert.Equal(45000.50m, conCobros.Rubros[0].Monto);

        // The substring has no spaces, matching JavaScriptSerializer's compact output.
        Assert.Contains("\"AlDia\":true", (await servicio.ConstanciaAlDia("203330444")).DataRespuesta);
    }

    [Fact]
    public async Task ObtenerCatalogo()
    {
        var catalogo = await servicio.ObtenerCatalogo("Provincias");
        Assert.Equal("OK", catalogo.Respuesta);
        Assert.Contains("Alajuela", catalogo.DataRespuesta);
    }

    [Fact]
    public async Task Host_ResponderOperacionConTarea()
    {
        // Opening leaves Mono's WCF transaction, completed on Close, as the ambient one of the opening
        // thread, where SqlConnection would then refuse to open: the host is opened on a thread of its own.
        var host = await Task.Factory.StartNew(WCF_VELMERA_SolvaLia.Host.Program.Abrir, TaskCreationOptions.LongRunning);
        try
        {
            // A SOAP 1.1 envelope in the tempuri namespace; the SOAPAction header and the text/xml
            // type select the PlanoCatastro operation.
            var sobre = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><PlanoCatastro xmlns=\"http://tempuri.org/\"><idPredial>1-654321-000</idPredial></PlanoCatastro></s:Body></s:Envelope>";
            var peticion = new StringContent(sobre, Encoding.UTF8, "text/xml");
            peticion.Headers.Add("SOAPAction", "\"http://tempuri.org/ITramitesMunicipales/PlanoCatastro\"");
            var respuesta = await new HttpClient().PostAsync(host.BaseAddresses[0], peticion);
            // The plan number appears only if the reply carries the Resultado and not the Task.
            Assert.Contains("SJ-7654321-2019", await respuesta.Content.ReadAsStringAsync());
        }
        finally
        {
            // Closing in finally frees the listening address even when an assertion fails.
            host.Close();
        }
    }
}
