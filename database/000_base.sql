-- Common objects that several parts read and write.
ALTER DATABASE enterprise SET DateStyle = 'ISO, DMY';
CREATE SCHEMA auditoria;
CREATE SCHEMA caja;
CREATE SCHEMA balance;
CREATE SCHEMA sunat;
CREATE SCHEMA solver;

-- The script store that DataSQL reads named scripts from.
CREATE TABLE TRANSACT_RULES (
    NOMBRE varchar(100) PRIMARY KEY,
    SCRIPT text NOT NULL
);

-- Stored files: MasiveFiles may store several files under one token until
-- q_archivos_reasignar_codigos_nuevos_archivos gives each its own.
CREATE TABLE W_ARCHIVO (
    ID serial PRIMARY KEY,
    C_ARCHIVO varchar(36) NOT NULL,
    NOMBRE varchar(260) NOT NULL,
    CONTENIDO bytea NOT NULL,
    DESCRIPCION varchar(200),
    ORIGEN varchar(100),
    PERMANENTE boolean,
    REEMPLAZAR boolean,
    INDICADOR varchar(5),
    FEC_CARGA timestamp NOT NULL DEFAULT now()
);
CREATE INDEX W_ARCHIVO_C_ARCHIVO ON W_ARCHIVO (C_ARCHIVO);

-- Print and mail formats: ASUNTO is a mail's subject; CUERPO the body or the document's header
-- lines, DETALLE one line a detail row, PIE the closing lines, all with {column} placeholders.
CREATE TABLE FORMATO (
    CODIGO varchar(100) PRIMARY KEY,
    DESCRIPCION varchar(200),
    ASUNTO text,
    CUERPO text,
    DETALLE text,
    PIE text
);

CREATE TABLE PARAMETRO_GENERAL (
    ID serial PRIMARY KEY,
    TIPO_PARAMETRO varchar(100) NOT NULL,
    ORDEN int NOT NULL DEFAULT 0,
    CODIGO_PARAMETRO text,
    CODIGO_PARAMETRO_2 text,
    CODIGO_PARAMETRO_3 text,
    CODIGO_PARAMETRO_4 text,
    DESCRIPCION text
);

CREATE TABLE EMPRESA (
    C_EMPRESA varchar(10) PRIMARY KEY,
    NRO_DOCUMENTO varchar(11) NOT NULL,
    RAZON_SOCIAL varchar(200) NOT NULL
);

-- Documents that the back office keeps: receipts (XML with PDF and CDR), PLE books and others.
CREATE TABLE DOCUMENTO (
    C_EMPRESA varchar(10) NOT NULL,
    C_DOCUMENTO varchar(10) NOT NULL,
    C_TIPO_DOCUMENTO varchar(10) NOT NULL,
    PERIODO varchar(7),
    C_USUARIO varchar(50),
    FEC_ENV timestamp,
    COMENTARIO varchar(500),
    IND_ESTADO varchar(1),
    C_ID varchar(36),
    DOC_RUC varchar(15),
    DOC_RAZON_SOCIAL varchar(200),
    DOC_TIPO varchar(2),
    DOC_NUMERO varchar(100),
    DOC_FECHA_EMISION date,
    DOC_MONEDA varchar(3),
    DOC_MONTO numeric(18,2),
    DOC_IGV numeric(18,2),
    DOC_BASE numeric(18,2),
    DOC_TIPO_REF varchar(2),
    DOC_NUMERO_REF varchar(30),
    DOC_XML varchar(1),
    DOC_PDF varchar(1),
    DOC_CDR varchar(1),
    DOC_TXT varchar(1),
    DOC_XPLE varchar(1),
    DOC_OTRO varchar(1),
    RUC_SUPPLIER varchar(15),
    RUC_CUSTOMER varchar(15),
    NOMBRE_SUPPLIER varchar(200),
    NOMBRE_CUSTOMER varchar(200),
    IND_MODO_REG varchar(1),
    IND_AUDITORIAT varchar(1),
    PRIMARY KEY (C_EMPRESA, C_DOCUMENTO)
);

-- The stored files of a document.
CREATE TABLE DOCUMENTO_DETALLE (
    C_EMPRESA varchar(10) NOT NULL,
    C_DOCUMENTO varchar(10) NOT NULL,
    C_ITEM varchar(3) NOT NULL,
    C_TIPO_DOCUMENTO varchar(10),
    C_ARCHIVO varchar(36) NOT NULL,
    FEC_CARGA timestamp,
    PRIMARY KEY (C_EMPRESA, C_DOCUMENTO, C_ITEM)
);

-- Staging table that 001 (PLE lines) and 005 (receipts) fill before their registration scripts.
CREATE TABLE DOCUMENTO_PROCESO_MASIVO (
    C_ID varchar(36),
    C_EMPRESA varchar(10),
    C_TIPO_DOCUMENTO varchar(10),
    PERIODO varchar(7),
    C_USUARIO varchar(50),
    FEC_ENV timestamp,
    COMENTARIO varchar(500),
    IND_ESTADO varchar(1),
    DOC_RUC varchar(15),
    DOC_RAZON_SOCIAL varchar(200),
    DOC_TIPO varchar(2),
    DOC_NUMERO varchar(100),
    DOC_FECHA_EMISION date,
    DOC_MONEDA varchar(3),
    DOC_MONTO numeric(18,2),
    DOC_IGV numeric(18,2),
    DOC_BASE numeric(18,2),
    DOC_TIPO_REF varchar(2),
    DOC_NUMERO_REF varchar(30),
    DOC_XML varchar(1),
    DOC_PDF varchar(1),
    DOC_CDR varchar(1),
    RUC_SUPPLIER varchar(15),
    RUC_CUSTOMER varchar(15),
    NOMBRE_SUPPLIER varchar(200),
    NOMBRE_CUSTOMER varchar(200),
    IND_MODO_REG varchar(1),
    IND_AUDITORIAT varchar(1)
);

-- SUNAT's padron of taxpayers, loaded by 007 PadronRucs; its columns are the padron file's header.
CREATE TABLE sunat.PADRON_RUCS (
    RUC varchar(11),
    RAZON_SOCIAL varchar(200),
    ESTADO_CONTRIBUYENTE varchar(50),
    CONDICION_DOMICILIO varchar(50),
    UBIGEO varchar(6),
    DIRECCION varchar(300),
    FECHAREGISTRO timestamp
);
CREATE INDEX PADRON_RUCS_RUC ON sunat.PADRON_RUCS (RUC);

INSERT INTO TRANSACT_RULES (NOMBRE, SCRIPT) VALUES
('gbl_obtener_parametro_general', $$
SELECT CODIGO_PARAMETRO, CODIGO_PARAMETRO_2, CODIGO_PARAMETRO_3, CODIGO_PARAMETRO_4, DESCRIPCION
FROM PARAMETRO_GENERAL WHERE TIPO_PARAMETRO = @tipoParametro ORDER BY ORDEN, ID
$$);
