-- 004 balance: scale readings (balance.INTEGRACION) become triage rows with their patient.
CREATE TABLE balance.INTEGRACION (
    ID bigint PRIMARY KEY,
    ID_REF varchar(20),
    CONTENIDO text NOT NULL,
    IND_ESTADO varchar(1) NOT NULL DEFAULT 'P',
    OBSERVACIONES text,
    FEC_PROCESO timestamp
);

CREATE TABLE balance.PACIENTE (
    ID_PACIENTE serial PRIMARY KEY,
    ID_REF varchar(20),
    TIPO_DOCUMENTO varchar(3),
    NRO_DOCUMENTO varchar(20),
    NOMBRES varchar(100),
    APE_PATERNO varchar(100),
    APE_MATERNO varchar(100),
    FEC_REGISTRO timestamp NOT NULL DEFAULT now()
);

-- Written unqualified by the code, so it lives in the default schema.
CREATE TABLE PACIENTE_TRIAJE (
    ID_TRIAJE int PRIMARY KEY,
    ID_PACIENTE int,
    ID_REF varchar(20),
    MODELO varchar(10),
    SERIE varchar(10),
    FECHA_HORA timestamp,
    PESO numeric(6,2),
    ESTATURA int,
    PRESION_SISTOLICA int,
    PRESION_DIASTOLICA int,
    PULSACION_POR_MINUTO int,
    INDICE_GRASA numeric(5,1),
    EDAD int,
    SEXO varchar(1),
    TEMPERATURA numeric(4,1)
);

-- The reading's layout: field widths (CODIGO_PARAMETRO) and names (CODIGO_PARAMETRO_2) in order;
-- characters 14-31 hold the document: its type (2) and its hex code.
INSERT INTO PARAMETRO_GENERAL (TIPO_PARAMETRO, ORDEN, CODIGO_PARAMETRO, CODIGO_PARAMETRO_2, CODIGO_PARAMETRO_3, DESCRIPCION) VALUES
('Estructura de Balance App', 1, '6,8,18,16,5,3,3,3,3,5,3,1,6',
 'Modelo,Serie,Documento,FechaHora,Peso,Estatura,PresionSistolica,PresionDiastolica,PulsacionesPorMinuto,IndiceGrasa,Edad,Sexo,Temperatura',
 '00', 'Lectura de balanza: anchos y nombres de los campos');

INSERT INTO TRANSACT_RULES (NOMBRE, SCRIPT) VALUES
('gbl_obtener_datos_integracion_por_id', $$
SELECT ID, ID_REF, CONTENIDO, IND_ESTADO FROM balance.INTEGRACION WHERE ID = CAST(@ID AS bigint)
$$),
('gbl_obtener_datos_paciente_por_id_ref', $$
SELECT ID_PACIENTE FROM balance.PACIENTE WHERE ID_REF = @ID_REF ORDER BY ID_PACIENTE
$$),
('gbl_obtener_datos_paciente_por_documento', $$
SELECT ID_PACIENTE FROM balance.PACIENTE WHERE NRO_DOCUMENTO = @NRO_DOCUMENTO ORDER BY ID_PACIENTE
$$),
('gbl_registrar_datos_paciente', $$
INSERT INTO balance.PACIENTE (ID_REF, TIPO_DOCUMENTO, NRO_DOCUMENTO, NOMBRES, APE_PATERNO, APE_MATERNO)
VALUES (@ID_REF, @TIPO_DOCUMENTO, @NRO_DOCUMENTO, @NOMBRES, @APE_PATERNO, @APE_MATERNO)
RETURNING ID_PACIENTE
$$),
('gbl_obtener_triajes_pendientes', $$
SELECT ID FROM balance.INTEGRACION WHERE IND_ESTADO = 'P' ORDER BY ID
$$);
