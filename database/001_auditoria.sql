-- 001 auditoria: validation of receipts against SUNAT, the lines of their XML, and the PLE books.
ALTER TABLE DOCUMENTO
    ADD COLUMN ESTADO_CONTRIBUYENTE varchar(50),
    ADD COLUMN CONDICION_DOMICILIO varchar(50),
    ADD COLUMN VALIDACION_COMPROBANTE_CODIGO varchar(2),
    ADD COLUMN VALIDACION_COMPROBANTE_ESTADO varchar(100),
    ADD COLUMN VALIDACION_CONTRIBUYENTE_CODIGO varchar(2),
    ADD COLUMN VALIDACION_CONTRIBUYENTE_ESTADO varchar(100),
    ADD COLUMN VALIDACION_DOMICILIARIA_CODIGO varchar(2),
    ADD COLUMN VALIDACION_DOMICILIARIA_ESTADO varchar(100),
    ADD COLUMN JSON_VALIDACION_REQ text,
    ADD COLUMN JSON_VALIDACION_RPTA text,
    ADD COLUMN FECHA_VALIDACION_SUNAT timestamp;

CREATE TABLE auditoria.CHECKLIST (
    C_CHECKLIST varchar(20) PRIMARY KEY,
    DESCRIPCION varchar(200) NOT NULL DEFAULT '',
    IND_ESTADO varchar(1) NOT NULL DEFAULT 'P',
    TOTAL int NOT NULL DEFAULT 0,
    AVANCE int NOT NULL DEFAULT 0
);

-- The lines of a PLE book (a DOCUMENTO of type 063 sales or 064 purchases).
CREATE TABLE DOCUMENTO_PLE_DETALLE (
    C_EMPRESA varchar(10) NOT NULL,
    C_DOCUMENTO varchar(10) NOT NULL,
    C_TIPO_DOCUMENTO varchar(10) NOT NULL,
    C_DETALLE varchar(10) NOT NULL,
    PERIODO varchar(7),
    DOC_RUC varchar(15),
    DOC_RAZON_SOCIAL varchar(200),
    DOC_TIPO varchar(2),
    DOC_NUMERO varchar(30),
    DOC_FECHA_EMISION date,
    DOC_MONEDA varchar(3),
    DOC_MONTO numeric(18,2),
    DOC_IGV numeric(18,2),
    DOC_BASE numeric(18,2),
    DOC_TIPO_REF varchar(2),
    DOC_NUMERO_REF varchar(30),
    TIPO_CAMBIO numeric(10,4),
    RUC_SUPPLIER varchar(15),
    ESTADO_CONTRIBUYENTE varchar(50),
    CONDICION_DOMICILIO varchar(50),
    VALIDACION_COMPROBANTE_CODIGO varchar(2),
    VALIDACION_COMPROBANTE_ESTADO varchar(100),
    VALIDACION_CONTRIBUYENTE_CODIGO varchar(2),
    VALIDACION_CONTRIBUYENTE_ESTADO varchar(100),
    VALIDACION_DOMICILIARIA_CODIGO varchar(2),
    VALIDACION_DOMICILIARIA_ESTADO varchar(100),
    JSON_VALIDACION_REQ text,
    JSON_VALIDACION_RPTA text,
    FECHA_VALIDACION_SUNAT timestamp,
    FEC_REGISTRO timestamp NOT NULL DEFAULT now(),
    PRIMARY KEY (C_EMPRESA, C_DOCUMENTO, C_TIPO_DOCUMENTO, C_DETALLE)
);

-- The lines read from the stored XML of each receipt.
CREATE TABLE DOCUMENTO_FTE_DETALLE (
    C_EMPRESA varchar(10) NOT NULL,
    C_DOCUMENTO varchar(10) NOT NULL,
    C_ITEM int NOT NULL,
    ORDEN int,
    DESCRIPCION varchar(500),
    BASE_IMPONIBLE numeric(18,2),
    IGV numeric(18,2),
    CANT numeric(18,3),
    COD_ARTICULO varchar(50),
    FEC_PROCESO timestamp,
    AllowanceChargeReasonCode numeric(4,0),
    MultiplierFactorNumeric numeric(8,5),
    Amount numeric(18,2),
    BaseAmount numeric(18,2),
    PRECIO_ITEM numeric(18,4),
    PERIODO varchar(7),
    JSON_XML_ITEM text,
    PRIMARY KEY (C_EMPRESA, C_DOCUMENTO, C_ITEM)
);

-- SUNAT's PLE layouts, one row a field in file order; CODIGO_PARAMETRO_2 names the staging column
-- (SERIE, SERIE_REF, TIPO_CAMBIO, OP_EXONERADA, OP_INAFECTA and NO_GRAVADAS_n are combined by the code).
INSERT INTO PARAMETRO_GENERAL (TIPO_PARAMETRO, ORDEN, CODIGO_PARAMETRO, CODIGO_PARAMETRO_2, DESCRIPCION) VALUES
('Estructura PLE', 1, '1', '', 'Periodo'),
('Estructura PLE', 2, '2', '', 'Código único de la operación (CUO)'),
('Estructura PLE', 3, '3', '', 'Número correlativo del asiento'),
('Estructura PLE', 4, '4', 'DOC_FECHA_EMISION', 'Fecha de emisión'),
('Estructura PLE', 5, '5', '', 'Fecha de vencimiento o pago'),
('Estructura PLE', 6, '6', 'DOC_TIPO', 'Tipo de comprobante'),
('Estructura PLE', 7, '7', 'SERIE', 'Serie del comprobante'),
('Estructura PLE', 8, '8', 'DOC_NUMERO', 'Número del comprobante'),
('Estructura PLE', 9, '9', '', 'Número final (resúmenes diarios)'),
('Estructura PLE', 10, '10', '', 'Tipo de documento del cliente'),
('Estructura PLE', 11, '11', 'DOC_RUC', 'Número de documento del cliente'),
('Estructura PLE', 12, '12', 'DOC_RAZON_SOCIAL', 'Apellidos y nombres o razón social del cliente'),
('Estructura PLE', 13, '13', '', 'Valor facturado de la exportación'),
('Estructura PLE', 14, '14', 'DOC_BASE', 'Base imponible de la operación gravada'),
('Estructura PLE', 15, '15', '', 'Descuento de la base imponible'),
('Estructura PLE', 16, '16', 'DOC_IGV', 'IGV y/o IPM'),
('Estructura PLE', 17, '17', '', 'Descuento del IGV y/o IPM'),
('Estructura PLE', 18, '18', 'OP_EXONERADA', 'Importe total de la operación exonerada'),
('Estructura PLE', 19, '19', 'OP_INAFECTA', 'Importe total de la operación inafecta'),
('Estructura PLE', 20, '20', '', 'ISC'),
('Estructura PLE', 21, '21', '', 'Base imponible de la operación gravada con el IVAP'),
('Estructura PLE', 22, '22', '', 'IVAP'),
('Estructura PLE', 23, '23', '', 'ICBPER'),
('Estructura PLE', 24, '24', '', 'Otros tributos y cargos'),
('Estructura PLE', 25, '25', 'DOC_MONTO', 'Importe total del comprobante'),
('Estructura PLE', 26, '26', 'DOC_MONEDA', 'Código de la moneda'),
('Estructura PLE', 27, '27', 'TIPO_CAMBIO', 'Tipo de cambio'),
('Estructura PLE', 28, '28', '', 'Fecha de emisión del comprobante modificado'),
('Estructura PLE', 29, '29', 'DOC_TIPO_REF', 'Tipo del comprobante modificado'),
('Estructura PLE', 30, '30', 'SERIE_REF', 'Serie del comprobante modificado'),
('Estructura PLE', 31, '31', 'DOC_NUMERO_REF', 'Número del comprobante modificado'),
('Estructura PLE', 32, '32', '', 'Identificación del contrato'),
('Estructura PLE', 33, '33', '', 'Error tipo 1: inconsistencia en el tipo de cambio'),
('Estructura PLE', 34, '34', '', 'Indicador de comprobante cancelado con medio de pago'),
('Estructura PLE', 35, '35', '', 'Estado de la operación');
INSERT INTO PARAMETRO_GENERAL (TIPO_PARAMETRO, ORDEN, CODIGO_PARAMETRO, CODIGO_PARAMETRO_2, DESCRIPCION) VALUES
('Estructura PLE Compras', 1, '1', '', 'Periodo'),
('Estructura PLE Compras', 2, '2', '', 'Código único de la operación (CUO)'),
('Estructura PLE Compras', 3, '3', '', 'Número correlativo del asiento'),
('Estructura PLE Compras', 4, '4', 'DOC_FECHA_EMISION', 'Fecha de emisión'),
('Estructura PLE Compras', 5, '5', '', 'Fecha de vencimiento o pago'),
('Estructura PLE Compras', 6, '6', 'DOC_TIPO', 'Tipo de comprobante'),
('Estructura PLE Compras', 7, '7', 'SERIE', 'Serie del comprobante'),
('Estructura PLE Compras', 8, '8', '', 'Año de emisión de la DUA o DSI'),
('Estructura PLE Compras', 9, '9', 'DOC_NUMERO', 'Número del comprobante'),
('Estructura PLE Compras', 10, '10', '', 'Número final (operaciones diarias)'),
('Estructura PLE Compras', 11, '11', '', 'Tipo de documento del proveedor'),
('Estructura PLE Compras', 12, '12', 'DOC_RUC', 'Número de documento del proveedor'),
('Estructura PLE Compras', 13, '13', 'DOC_RAZON_SOCIAL', 'Apellidos y nombres o razón social del proveedor'),
('Estructura PLE Compras', 14, '14', 'DOC_BASE', 'Base imponible de adquisiciones gravadas destinadas a operaciones gravadas'),
('Estructura PLE Compras', 15, '15', 'DOC_IGV', 'IGV de adquisiciones gravadas destinadas a operaciones gravadas'),
('Estructura PLE Compras', 16, '16', 'NO_GRAVADAS_1', 'Base imponible de adquisiciones gravadas destinadas a operaciones gravadas y no gravadas'),
('Estructura PLE Compras', 17, '17', '', 'IGV de adquisiciones gravadas y no gravadas'),
('Estructura PLE Compras', 18, '18', 'NO_GRAVADAS_2', 'Base imponible de adquisiciones gravadas destinadas a operaciones no gravadas'),
('Estructura PLE Compras', 19, '19', '', 'IGV de adquisiciones destinadas a operaciones no gravadas'),
('Estructura PLE Compras', 20, '20', 'NO_GRAVADAS_3', 'Valor de las adquisiciones no gravadas'),
('Estructura PLE Compras', 21, '21', '', 'ISC'),
('Estructura PLE Compras', 22, '22', '', 'ICBPER'),
('Estructura PLE Compras', 23, '23', '', 'Otros tributos y cargos'),
('Estructura PLE Compras', 24, '24', 'DOC_MONTO', 'Importe total de las adquisiciones'),
('Estructura PLE Compras', 25, '25', 'DOC_MONEDA', 'Código de la moneda'),
('Estructura PLE Compras', 26, '26', 'TIPO_CAMBIO', 'Tipo de cambio'),
('Estructura PLE Compras', 27, '27', '', 'Fecha de emisión del comprobante modificado'),
('Estructura PLE Compras', 28, '28', 'DOC_TIPO_REF', 'Tipo del comprobante modificado'),
('Estructura PLE Compras', 29, '29', 'SERIE_REF', 'Serie del comprobante modificado'),
('Estructura PLE Compras', 30, '30', '', 'Código de la dependencia aduanera'),
('Estructura PLE Compras', 31, '31', 'DOC_NUMERO_REF', 'Número del comprobante modificado'),
('Estructura PLE Compras', 32, '32', '', 'Fecha de emisión de la constancia de depósito de detracción'),
('Estructura PLE Compras', 33, '33', '', 'Número de la constancia de depósito de detracción'),
('Estructura PLE Compras', 34, '34', '', 'Marca del comprobante sujeto a retención'),
('Estructura PLE Compras', 35, '35', '', 'Clasificación de los bienes y servicios adquiridos'),
('Estructura PLE Compras', 36, '36', '', 'Identificación del contrato'),
('Estructura PLE Compras', 37, '37', '', 'Error tipo 1: inconsistencia en el tipo de cambio'),
('Estructura PLE Compras', 38, '38', '', 'Error tipo 2: inconsistencia por proveedores no habidos'),
('Estructura PLE Compras', 39, '39', '', 'Error tipo 3: inconsistencia por proveedores que renunciaron a la exoneración'),
('Estructura PLE Compras', 40, '40', '', 'Error tipo 4: inconsistencia por DNI en liquidaciones de compra'),
('Estructura PLE Compras', 41, '41', '', 'Indicador de comprobantes de pago cancelados con medios de pago'),
('Estructura PLE Compras', 42, '42', '', 'Estado que identifica la oportunidad de la anotación');

INSERT INTO TRANSACT_RULES (NOMBRE, SCRIPT) VALUES
-- The receipts of one document: the DOCUMENTO itself, or with DETALLE the line of its PLE book.
('gbl_obtener_comprobantes_por_id', $$
SELECT d.C_DOCUMENTO, d.C_TIPO_DOCUMENTO, d.RUC_SUPPLIER AS RUC, d.DOC_RUC AS RUC_CLIENTE, d.DOC_TIPO AS TipoDoc,
    split_part(d.DOC_NUMERO, '-', 1) AS Serie, split_part(d.DOC_NUMERO, '-', 2) AS Numero,
    to_char(d.DOC_FECHA_EMISION, 'DD/MM/YYYY') AS FechaEmision, to_char(d.DOC_MONTO, 'FM999999990.00') AS Monto
FROM DOCUMENTO d
WHERE d.C_EMPRESA = @C_EMPRESA AND d.C_DOCUMENTO = @C_DOCUMENTO AND d.C_TIPO_DOCUMENTO = @LIBRO AND @DETALLE = ''
UNION ALL
SELECT p.C_DOCUMENTO, p.C_TIPO_DOCUMENTO, CASE WHEN p.C_TIPO_DOCUMENTO = '063' THEN p.RUC_SUPPLIER ELSE p.DOC_RUC END, p.DOC_RUC, p.DOC_TIPO,
    split_part(p.DOC_NUMERO, '-', 1), split_part(p.DOC_NUMERO, '-', 2),
    to_char(p.DOC_FECHA_EMISION, 'DD/MM/YYYY'), to_char(p.DOC_MONTO, 'FM999999990.00')
FROM DOCUMENTO_PLE_DETALLE p
WHERE p.C_EMPRESA = @C_EMPRESA AND p.C_DOCUMENTO = @C_DOCUMENTO AND p.C_TIPO_DOCUMENTO = @LIBRO AND p.C_DETALLE = @DETALLE
$$),
-- The receipts of a book (C_TIPO_DOCUMENTO) for the months DESDE..HASTA of ANIO: registered
-- receipts, and the lines of PLE books, with the states stored on each row.
('gbl_obtener_comprobantes_para_validar_periodo', $$
SELECT d.C_DOCUMENTO, d.C_TIPO_DOCUMENTO, d.RUC_SUPPLIER AS RUC, d.DOC_RUC AS RUC_CLIENTE, d.DOC_TIPO AS TipoDoc,
    split_part(d.DOC_NUMERO, '-', 1) AS Serie, split_part(d.DOC_NUMERO, '-', 2) AS Numero,
    to_char(d.DOC_FECHA_EMISION, 'DD/MM/YYYY') AS FechaEmision, to_char(d.DOC_MONTO, 'FM999999990.00') AS Monto,
    '' AS C_DETALLE, COALESCE(d.ESTADO_CONTRIBUYENTE, '') AS ESTADO_CONTRIBUYENTE, COALESCE(d.CONDICION_DOMICILIO, '') AS CONDICION_DOMICILIO
FROM DOCUMENTO d
WHERE d.C_EMPRESA = @C_EMPRESA AND d.C_TIPO_DOCUMENTO = @LIBRO AND d.DOC_TIPO IS NOT NULL AND d.IND_ESTADO <> 'D'
  AND CAST(left(d.PERIODO, 4) AS int) = CAST(@ANIO AS int)
  AND CAST(substr(d.PERIODO, 6, 2) AS int) BETWEEN CAST(@DESDE AS int) AND CAST(@HASTA AS int)
UNION ALL
SELECT p.C_DOCUMENTO, p.C_TIPO_DOCUMENTO, CASE WHEN p.C_TIPO_DOCUMENTO = '063' THEN p.RUC_SUPPLIER ELSE p.DOC_RUC END, p.DOC_RUC, p.DOC_TIPO,
    split_part(p.DOC_NUMERO, '-', 1), split_part(p.DOC_NUMERO, '-', 2),
    to_char(p.DOC_FECHA_EMISION, 'DD/MM/YYYY'), to_char(p.DOC_MONTO, 'FM999999990.00'),
    p.C_DETALLE, COALESCE(p.ESTADO_CONTRIBUYENTE, ''), COALESCE(p.CONDICION_DOMICILIO, '')
FROM DOCUMENTO_PLE_DETALLE p JOIN DOCUMENTO d ON d.C_EMPRESA = p.C_EMPRESA AND d.C_DOCUMENTO = p.C_DOCUMENTO
WHERE d.C_EMPRESA = @C_EMPRESA AND d.C_TIPO_DOCUMENTO = @LIBRO
  AND CAST(left(d.PERIODO, 4) AS int) = CAST(@ANIO AS int)
  AND CAST(substr(d.PERIODO, 6, 2) AS int) BETWEEN CAST(@DESDE AS int) AND CAST(@HASTA AS int)
ORDER BY 1, 10
$$),
-- Each company and month of ANIO with receipts of the book not yet validated.
('gbl_obtener_comprobantes_para_validar_periodo_totales', $$
SELECT d.C_EMPRESA, left(d.PERIODO, 4) AS ANIO, substr(d.PERIODO, 6, 2) AS MES_FIN, count(*) AS TOTAL
FROM DOCUMENTO d
WHERE d.C_TIPO_DOCUMENTO = @LIBRO AND left(d.PERIODO, 4) = CAST(@ANIO AS text) AND d.DOC_TIPO IS NOT NULL
  AND d.IND_ESTADO <> 'D' AND d.FECHA_VALIDACION_SUNAT IS NULL
GROUP BY d.C_EMPRESA, left(d.PERIODO, 4), substr(d.PERIODO, 6, 2)
ORDER BY 1, 2, 3
$$),
('gbl_buscar_nro_documento_padron_ruc', $$
SELECT RUC, RAZON_SOCIAL, ESTADO_CONTRIBUYENTE, CONDICION_DOMICILIO FROM sunat.PADRON_RUCS
WHERE RUC = @NRO_DOCUMENTO ORDER BY FECHAREGISTRO DESC LIMIT 1
$$),
('gbl_obtener_documentos_para_eliminar_conceptos_audit', $$
DELETE FROM DOCUMENTO_FTE_DETALLE f USING DOCUMENTO d
WHERE f.C_EMPRESA = d.C_EMPRESA AND f.C_DOCUMENTO = d.C_DOCUMENTO
  AND d.C_EMPRESA = @C_EMPRESA AND d.C_TIPO_DOCUMENTO = @LIBRO
  AND CAST(left(d.PERIODO, 4) AS int) = CAST(@ANIO AS int)
  AND CAST(substr(d.PERIODO, 6, 2) AS int) BETWEEN CAST(@DESDE AS int) AND CAST(@HASTA AS int)
$$),
-- The stored UBL XML (not the CDR) of each receipt of the book and months.
('gbl_obtener_documentos_para_leer_conceptos_audit', $$
SELECT d.C_EMPRESA, d.C_DOCUMENTO, d.PERIODO, dd.C_ARCHIVO
FROM DOCUMENTO d
JOIN DOCUMENTO_DETALLE dd ON dd.C_EMPRESA = d.C_EMPRESA AND dd.C_DOCUMENTO = d.C_DOCUMENTO
JOIN W_ARCHIVO w ON w.C_ARCHIVO = dd.C_ARCHIVO
WHERE d.C_EMPRESA = @C_EMPRESA AND d.C_TIPO_DOCUMENTO = @LIBRO AND d.DOC_XML = 'X'
  AND lower(w.NOMBRE) LIKE '%.xml' AND w.NOMBRE NOT LIKE 'R-%'
  AND CAST(left(d.PERIODO, 4) AS int) = CAST(@ANIO AS int)
  AND CAST(substr(d.PERIODO, 6, 2) AS int) BETWEEN CAST(@DESDE AS int) AND CAST(@HASTA AS int)
ORDER BY d.C_DOCUMENTO
$$),
-- The PLE text file of the sales book ('vet', type 063) or the purchases book (type 064): the
-- company's latest book of each period.
('q_auditoriat_procesos_cargaarchivos_procesar_obtenerple', $$
SELECT d.C_EMPRESA, d.C_DOCUMENTO, d.C_TIPO_DOCUMENTO, d.PERIODO, e.NRO_DOCUMENTO AS Codigo, dd.C_ARCHIVO
FROM DOCUMENTO d
JOIN EMPRESA e ON e.C_EMPRESA = d.C_EMPRESA
JOIN DOCUMENTO_DETALLE dd ON dd.C_EMPRESA = d.C_EMPRESA AND dd.C_DOCUMENTO = d.C_DOCUMENTO
JOIN W_ARCHIVO w ON w.C_ARCHIVO = dd.C_ARCHIVO
WHERE d.C_EMPRESA = @C_EMPRESA AND d.C_TIPO_DOCUMENTO = CASE WHEN @LIBRO = 'vet' THEN '063' ELSE '064' END
  AND d.C_DOCUMENTO = (SELECT MAX(x.C_DOCUMENTO) FROM DOCUMENTO x WHERE x.C_EMPRESA = d.C_EMPRESA AND x.C_TIPO_DOCUMENTO = d.C_TIPO_DOCUMENTO AND x.PERIODO = d.PERIODO)
  AND lower(w.NOMBRE) LIKE '%.txt'
  AND CAST(left(d.PERIODO, 4) AS int) = CAST(@ANIO AS int)
  AND CAST(substr(d.PERIODO, 6, 2) AS int) BETWEEN CAST(@DESDE AS int) AND CAST(@HASTA AS int)
ORDER BY d.C_DOCUMENTO
$$),
-- The staged PLE lines replace the lines of their book (the company's latest DOCUMENTO of that
-- type and period), with the padron's states of the counterparty.
('gbl_registrar_documentos_masivos_ple_v2', $$
DELETE FROM DOCUMENTO_PLE_DETALLE p USING (SELECT DISTINCT C_EMPRESA, C_TIPO_DOCUMENTO, PERIODO FROM DOCUMENTO_PROCESO_MASIVO WHERE C_EMPRESA = @C_EMPRESA) m
WHERE p.C_EMPRESA = m.C_EMPRESA
  AND p.C_DOCUMENTO = (SELECT MAX(x.C_DOCUMENTO) FROM DOCUMENTO x WHERE x.C_EMPRESA = m.C_EMPRESA AND x.C_TIPO_DOCUMENTO = m.C_TIPO_DOCUMENTO AND x.PERIODO = m.PERIODO);
INSERT INTO DOCUMENTO_PLE_DETALLE (C_EMPRESA, C_DOCUMENTO, C_TIPO_DOCUMENTO, C_DETALLE, PERIODO, DOC_RUC, DOC_RAZON_SOCIAL, DOC_TIPO,
    DOC_NUMERO, DOC_FECHA_EMISION, DOC_MONEDA, DOC_MONTO, DOC_IGV, DOC_BASE, DOC_TIPO_REF, DOC_NUMERO_REF, TIPO_CAMBIO, RUC_SUPPLIER,
    ESTADO_CONTRIBUYENTE, CONDICION_DOMICILIO)
SELECT m.C_EMPRESA,
    (SELECT MAX(x.C_DOCUMENTO) FROM DOCUMENTO x WHERE x.C_EMPRESA = m.C_EMPRESA AND x.C_TIPO_DOCUMENTO = m.C_TIPO_DOCUMENTO AND x.PERIODO = m.PERIODO),
    m.C_TIPO_DOCUMENTO, lpad(m.C_ID, 5, '0'), m.PERIODO, m.DOC_RUC, m.DOC_RAZON_SOCIAL, m.DOC_TIPO, m.DOC_NUMERO, m.DOC_FECHA_EMISION,
    m.DOC_MONEDA, m.DOC_MONTO, m.DOC_IGV, m.DOC_BASE, NULLIF(m.DOC_TIPO_REF, ''), NULLIF(m.DOC_NUMERO_REF, '-'),
    CAST(NULLIF(m.NOMBRE_SUPPLIER, '') AS numeric), m.RUC_SUPPLIER, pr.ESTADO_CONTRIBUYENTE, pr.CONDICION_DOMICILIO
FROM DOCUMENTO_PROCESO_MASIVO m
LEFT JOIN LATERAL (SELECT ESTADO_CONTRIBUYENTE, CONDICION_DOMICILIO FROM sunat.PADRON_RUCS WHERE RUC = m.DOC_RUC
                   ORDER BY FECHAREGISTRO DESC LIMIT 1) pr ON true
WHERE m.C_EMPRESA = @C_EMPRESA
$$);
