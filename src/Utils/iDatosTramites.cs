/*
 * Runs every database step for a procedure through one method. The operation value picks a SQL
 * text, and the code then executes a write, stores an appraisal with its itemized lines, or reads
 * a single row. Each call opens its own connection from the VUIServicesDapper connection string.
 * The result is untyped: true for Insert, Update and Tasacion, the dynamic row or null for reads,
 * and false when an exception is caught and logged.
 */
using Dapper;
using NLog;
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Script.Serialization;
using WCF_VELMERA_SolvaLia.Entidades;

namespace WCF_VELMERA_SolvaLia.Utils
{
    public class iDatosTramites
    {
        NLog.Logger logger = LogManager.GetCurrentClassLogger();
        JavaScriptSerializer scriptSerializer = new JavaScriptSerializer();

        /// <summary>
        /// Only some operations use the optional parameters. Insert and Update pass Estado,
        /// Patente, documento and comentarios. Tasacion uses only tasacion and ignores pTramiteID.
        /// The two reads use only pTramiteID.
        /// </summary>
        public object OperacionesTramite(string pTramiteID, TipoOperacion pOperacion, string pEstado = "", string pPatente = "", Tasacion tasacion = null, byte[] documento = null, string comentarios = "")
        {
            // This text is built before the try block so that the catch block can log the inputs
            // of the failing call.
            string pParametros = "{ pTramiteID: " + pTramiteID + ", pOperacion: " + pOperacion.ToString() + ", pEstado: " +
                                 pEstado + ", pPatente: " + pPatente + ", tasacion: " + scriptSerializer.Serialize(tasacion) +
                                 ", documento: " + documento + ", comentarios: " + comentarios + "}";
            string sqlInstruccion = "";
            object resultado;
            try
            {
                using (var db = new SqlConnection(ConfigurationManager.ConnectionStrings["VUIServicesDapper"].ConnectionString))
                {
                    switch (pOperacion)
                    {
                        case TipoOperacion.Insert:
                            sqlInstruccion = @"EXEC sp_InsertarRegistroPatenteIxlevik @TramiteID, @Estado, @Patente, @documento, @comentarios";
                            break;
                        case TipoOperacion.Update:
                            sqlInstruccion = @"UPDATE [dbo].[T_TRAMITES_IXLEVIK]
                                                  SET [Estado] = @Estado,
                                                      [Patente] = @Patente,
                                                      [Documento] = @documento,
                                                      [Comentarios] = @comentarios
                                             Where IncidentID = @TramiteID";
                            break;
                        case TipoOperacion.Select:
                            sqlInstruccion = @"SELECT Estado, Patente, Documento, Comentarios from [dbo].[T_TRAMITES_IXLEVIK]
                                                  Where IncidentID = @TramiteID";
                            break;
                        case TipoOperacion.Tasacion:
                            sqlInstruccion = @"EXEC sp_InsertarTasacionTramite @TramiteID, @Monto";
                            break;
                        case TipoOperacion.SelectTasacion:
                            sqlInstruccion = @"SELECT [MontoTotal] FROM [PagosSINPE_P].[dbo].[T_TASACION_IXLEVIK] WHERE IncidentID = @TramiteID";
                            break;
                    }

                    // Insert, Update and Tasacion take the write branch, and Select and
                    // SelectTasacion take the read branch below.
                    if (pOperacion != TipoOperacion.Select && pOperacion != TipoOperacion.SelectTasacion)
                    {
                        if (pOperacion != TipoOperacion.Tasacion)
                        {
                            db.Execute(sqlInstruccion, new { TramiteID = pTramiteID, Estado = pEstado, Patente = pPatente, documento, comentarios });
                            resultado = true;
                        }

                        else
                        {

                            // Tasacion keys every step on tasacion.IncidentId, and it stores the
                            // appraisal only when a procedure row with that ID already exists.
                            var existeTramite = db.Query(@"SELECT estado from [dbo].[T_TRAMITES_IXLEVIK]
                                                  Where IncidentID = @TramiteID", new { TramiteID = tasacion.IncidentId }).Any();

                            if (existeTramite)
                            {
                                // QuerySingle needs exactly one returned row, and the dynamic row
                                // must expose TasacionId, which links each itemized line inserted
                                // below.
                                var id = db.QuerySingle(sqlInstruccion, new { TramiteID = tasacion.IncidentId, Monto = tasacion.MontoTotal });
                                // The variable is reused for the detail procedure. Each desglose
                                // entry becomes one call under the same TasacionId, so lines of
                                // 100 and 50 give two inserts for one appraisal.
                                sqlInstruccion = @"EXEC sp_InsertarTasacionDesglose @TasacionId, @Descripcion, @Monto";

                                foreach (var desgloseTasacion in tasacion.desglose)
                                {
                                    db.Execute(sqlInstruccion,
                                        new { TasacionId = id.TasacionId, desgloseTasacion.Descripcion, desgloseTasacion.Monto });
                                }
                            }
                            // The method returns true even when no procedure row matched and
                            // nothing was stored.
                            resultado = true;
                        }
                    }
                    else
                    {
                        // The read runs the query once to test for any row and, if one is found,
                        // runs it again with QuerySingle. QuerySingle throws when more than one
                        // row matches, and the catch block then turns that into false.
                        var existeTramite = db.Query(sqlInstruccion, new { TramiteID = pTramiteID }).Any();

                        if (existeTramite)
                        {
                            resultado = db.QuerySingle(sqlInstruccion, new { TramiteID = pTramiteID });
                        }

                        else
                            resultado = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are written at Trace level as JSON with the method name, the prebuilt
                // parameter text and the exception message, and the exception goes no further.
                logger.Trace(scriptSerializer.Serialize(new
                {
                    MetodoLlamado = "OperacionesTramite",
                    ParametrosEntrada = pParametros,
                    MensajeError = ex.Message
                }));
                // Reads can also end here, so a caller of Select must tell false apart from a row
                // or null.
                resultado = false;
            }

            return resultado;

        }
    }
}
