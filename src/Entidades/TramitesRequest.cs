/*
 * Plain data shapes for the municipal procedures service. They cover the incident request, the
 * generic and status results, the appraisal total result, requirement and economic activity
 * records, the up-to-date certificate with its itemized amounts, and login credentials. None of
 * these types holds logic, and only Rubros declares a constructor.
 */
using System;
using System.Collections.Generic;

namespace WCF_VELMERA_SolvaLia.Entidades
{
    /// <summary>
    /// Carries everything submitted for one incident: applicant, property location fields,
    /// requirements and economic activities. Its yes/no style fields are strings, except
    /// AlDiaObligacionesMunicipales, which is a bool.
    /// </summary>
    public class Incident
    {
        public string IncidentId { get; set; }
        public string NumeroPatente { get; set; }
        public List<Requisito> Requisitos { get; set; }
        public List<ActividadEconomica> ActividadesEconomicas { get; set; }
        public Solicitante Solicitante { get; set; }
        public string Provincia { get; set; }
        public string Canton { get; set; }
        public string Distrito { get; set; }
        public string NumeroFinca { get; set; }
        public string Duplicado { get; set; }
        public string Horizontal { get; set; }
        public string IdPredial { get; set; }
        public string Derecho { get; set; }
        public string TipoPersona { get; set; }
        public string NumeroIdentificacion { get; set; }
        public string NombreComercial { get; set; }
        public string TipoContribuyenteAnteCaja { get; set; }
        public bool AlDiaObligacionesMunicipales { get; set; }
        public string AlDiaFODESAF { get; set; }
        public string PoseePolizaRiesgoTrabajo { get; set; }
        public string NumeroPolizaRiesgoTrabajo { get; set; }
        public string ParaRetirarEn { get; set; }
    }

    public class Resultado
    {
        public string DataRespuesta { get; set; }
        public string Respuesta { get; set; }
    }

    /// <summary>
    /// The names Estado, Patente, Documento and Comentarios match the columns that the Select
    /// operation in iDatosTramites reads, and Documento holds the raw bytes of that column.
    /// </summary>
    public class ResultadoEstado
    {
        public string Estado { get; set; }
        public string Patente { get; set; }
        public Byte[] Documento { get; set; }
        public string Comentarios { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// MontoTotal has the same name as the single column that the SelectTasacion operation reads.
    /// </summary>
    public class ResultadoTotal
    {
        public decimal MontoTotal { get; set; }
        public string Error { get; set; }
    }

    public class Requisito
    {
        public string RequisitoID { get; set; }
        public string Nombre { get; set; }
        public string Integrado { get; set; }
        public string Referencia { get; set; }
        public string Ambiente { get; set; }
    }

    /// <summary>
    /// AlDia gives the overall verdict, while Rubros lists the individual amounts per department
    /// behind it.
    /// </summary>
    public class ConstanciaEstarDia
    {
        public bool AlDia { get; set; }
        public List<Rubros> Rubros { get; set; }
    }

    public class Rubros
    {
        /// <summary>
        /// Rubros declares no parameterless constructor, so every instance must be created with
        /// both an amount and a department.
        /// </summary>
        public Rubros(decimal monto, string departamento)
        {
            Monto = monto;
            Departamento = departamento;
        }
        public decimal Monto { get; set; }
        public string Departamento { get; set; }
    }

    public class ActividadEconomica
    {
        public string Mun_CodigoCAER { get; set; }
        public string Sector { get; set; }
        public string SubSector { get; set; }
        public string Actividad { get; set; }
        public bool EsActividadPrimaria { get; set; }
    }

    public class Solicitante
    {
    }

    public class LoginRequest
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
