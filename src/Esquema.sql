-- Schema of the permits database (VUIServices) and of the fee tables in PagosSINPE_P.
CREATE TABLE dbo.T_TRAMITES_IXLEVIK (
    IncidentID NVARCHAR(50) NOT NULL PRIMARY KEY,
    Estado NVARCHAR(50),
    Patente NVARCHAR(50),
    Documento VARBINARY(MAX),
    Comentarios NVARCHAR(MAX)
);
GO
CREATE TABLE PagosSINPE_P.dbo.T_TASACION_IXLEVIK (
    TasacionId INT IDENTITY(1,1) PRIMARY KEY,
    IncidentID NVARCHAR(50) NOT NULL,
    MontoTotal DECIMAL(18,2) NOT NULL
);
GO
CREATE TABLE PagosSINPE_P.dbo.T_TASACION_DESGLOSE_IXLEVIK (
    TasacionId INT NOT NULL REFERENCES PagosSINPE_P.dbo.T_TASACION_IXLEVIK (TasacionId),
    Descripcion NVARCHAR(200),
    Monto DECIMAL(18,2) NOT NULL
);
GO
CREATE PROCEDURE sp_InsertarRegistroPatenteIxlevik @TramiteID NVARCHAR(50), @Estado NVARCHAR(50), @Patente NVARCHAR(50), @documento VARBINARY(MAX), @comentarios NVARCHAR(MAX)
AS
    INSERT INTO dbo.T_TRAMITES_IXLEVIK (IncidentID, Estado, Patente, Documento, Comentarios)
    VALUES (@TramiteID, @Estado, @Patente, @documento, @comentarios);
GO
CREATE PROCEDURE sp_InsertarTasacionTramite @TramiteID NVARCHAR(50), @Monto DECIMAL(18,2)
AS
    INSERT INTO PagosSINPE_P.dbo.T_TASACION_IXLEVIK (IncidentID, MontoTotal) VALUES (@TramiteID, @Monto);
    SELECT CAST(SCOPE_IDENTITY() AS INT) AS TasacionId;
GO
CREATE PROCEDURE sp_InsertarTasacionDesglose @TasacionId INT, @Descripcion NVARCHAR(200), @Monto DECIMAL(18,2)
AS
    INSERT INTO PagosSINPE_P.dbo.T_TASACION_DESGLOSE_IXLEVIK (TasacionId, Descripcion, Monto) VALUES (@TasacionId, @Descripcion, @Monto);
GO
