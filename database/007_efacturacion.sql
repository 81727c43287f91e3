-- 007 e-facturacion: issuers, documents and their details, summaries and voids, the UBL layouts,
-- the print and mail formats, and the sales rows of the issuer's system that the FTE updates.
CREATE TABLE PARAMETRO (
    ID int PRIMARY KEY,
    CODIGO varchar(50) NOT NULL UNIQUE,
    VALOR varchar(200) NOT NULL,
    DESCRIPCION varchar(200) NOT NULL DEFAULT ''
);
INSERT INTO PARAMETRO VALUES
(1, 'VERSION_ACTUAL_UBL', '2.1', 'Versión UBL de las estructuras XML'),
(2, 'NAME_SPACE_01', 'urn:oasis:names:specification:ubl:schema:xsd:Invoice-2', 'Factura'),
(3, 'NAME_SPACE_03', 'urn:oasis:names:specification:ubl:schema:xsd:Invoice-2', 'Boleta de venta'),
(4, 'NAME_SPACE_07', 'urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2', 'Nota de crédito'),
(5, 'NAME_SPACE_08', 'urn:oasis:names:specification:ubl:schema:xsd:DebitNote-2', 'Nota de débito'),
(6, 'NAME_SPACE_RC', 'urn:sunat:names:specification:ubl:peru:schema:xsd:SummaryDocuments-1', 'Resumen diario de boletas'),
(7, 'NAME_SPACE_CB', 'urn:sunat:names:specification:ubl:peru:schema:xsd:VoidedDocuments-1', 'Comunicación de baja');

CREATE TABLE EMISOR (
    ID_EMISOR int PRIMARY KEY,
    C_EMPRESA varchar(10) NOT NULL,
    NRO_DOC varchar(11) NOT NULL,
    TIPO_DOC_SUNAT varchar(1) NOT NULL DEFAULT '6',
    RAZON_SOCIAL varchar(200) NOT NULL,
    NOMBRE_COMERCIAL varchar(200) NOT NULL DEFAULT '',
    DIRECCION varchar(300) NOT NULL DEFAULT '',
    CODIGO_ESTABLECIMIENTO varchar(4) NOT NULL DEFAULT '0000',
    USUARIO_SUNAT varchar(50) NOT NULL,
    CLAVE_SUNAT varchar(50) NOT NULL,
    SERVICIO_SUNAT varchar(300) NOT NULL,
    CLAVEPFX varchar(100) NOT NULL,
    FORMATO_FT_BT varchar(100) NOT NULL DEFAULT '',
    FORMATO_NC_ND varchar(100) NOT NULL DEFAULT '',
    FORMATO_NO_DOMICILIADO varchar(100) NOT NULL DEFAULT '',
    FORMATO_NO_DOMICILIADO_NC_ND varchar(100) NOT NULL DEFAULT '',
    CORREOS_EN_COPIA varchar(300) NOT NULL DEFAULT ''
);

-- COD_ESTADO: 1 pending, 10 pending summary (XML only), 3 accepted, 0 failed.
CREATE TABLE COMPROBANTE (
    ID_COMPROBANTE int NOT NULL,
    ID_EMISOR int NOT NULL REFERENCES EMISOR,
    COD_EMISOR varchar(20) NOT NULL DEFAULT '',
    TIPO_DOCUMENTO varchar(2) NOT NULL,
    NRO_DOCUMENTO varchar(20) NOT NULL,
    FECHA_EMISION date NOT NULL,
    HORA_EMISION time NOT NULL DEFAULT '00:00:00',
    FECHA_VENCIMIENTO date,
    TIPO_MONEDA varchar(3) NOT NULL DEFAULT 'PEN',
    TIPO_OPERACION varchar(4) NOT NULL DEFAULT '0101',
    NOM_TIPO_OPERACION varchar(100) NOT NULL DEFAULT 'Venta interna',
    CLIENTE_TIPO_DOC varchar(1) NOT NULL,
    CLIENTE_NRO_DOC varchar(15) NOT NULL,
    CLIENTE_RAZON_SOCIAL varchar(200) NOT NULL DEFAULT '',
    CLIENTE_DIRECCION varchar(300) NOT NULL DEFAULT '',
    CLIENTE_EMAIL varchar(200) NOT NULL DEFAULT '',
    TOTAL_VALOR_VENTA numeric(18,2) NOT NULL,
    SUMATORIA_IGV numeric(18,2) NOT NULL,
    TOTAL_VENTA numeric(18,2) NOT NULL,
    MONTO_LETRAS varchar(300) NOT NULL DEFAULT '',
    FORMA_PAGO varchar(10) NOT NULL DEFAULT 'CONTADO',
    FACTOR_DSCTO_GLOBAL numeric(8,5) NOT NULL DEFAULT 0,
    MONTO_DSCTO_GLOBAL numeric(18,2) NOT NULL DEFAULT 0,
    APLICA_DETRACCION varchar(2) NOT NULL DEFAULT 'NO',
    COD_DETRACCION varchar(3) NOT NULL DEFAULT '',
    PORC_DETRACCION numeric(5,2) NOT NULL DEFAULT 0,
    MONTO_DETRACCION numeric(18,2) NOT NULL DEFAULT 0,
    TIPO_NOTA varchar(2) NOT NULL DEFAULT '',
    MOTIVO_NOTA varchar(200) NOT NULL DEFAULT '',
    DOC_REF_TIPO varchar(2) NOT NULL DEFAULT '',
    DOC_REF_NRO varchar(20) NOT NULL DEFAULT '',
    COD_ESTADO int NOT NULL DEFAULT 1,
    ULTIMO_ERROR text,
    RUTA_ARCHIVO_XML varchar(36),
    RUTA_ARCHIVO_CDR varchar(36),
    RUTA_ARCHIVO_PDF varchar(36),
    FLAG_ARCHIVO varchar(1),
    NOMBRE_ADQUIRENTE varchar(200),
    DOMICILIO_FISCAL_ADQUIRENTE varchar(300),
    MENSAJE_CORREO text,
    FEC_CREAC timestamp NOT NULL DEFAULT now(),
    PRIMARY KEY (ID_COMPROBANTE, ID_EMISOR)
);

CREATE TABLE COMPROBANTE_DETALLE (
    ID_COMPROBANTE int NOT NULL,
    ID_EMISOR int NOT NULL,
    ORDEN int NOT NULL,
    COD_PRODUCTO varchar(30) NOT NULL,
    DESCRIPCION varchar(300) NOT NULL,
    UNIDAD_MEDIDA varchar(3) NOT NULL DEFAULT 'NIU',
    UNIDAD_MEDIDA_NOMBRE varchar(30) NOT NULL DEFAULT 'UNIDAD',
    CANTIDAD numeric(12,3) NOT NULL,
    VALOR_UNITARIO numeric(18,4) NOT NULL,
    PRECIO_UNITARIO numeric(18,4) NOT NULL,
    VALOR_VENTA numeric(18,2) NOT NULL,
    MONTO_DSCTO numeric(18,2) NOT NULL DEFAULT 0,
    MONTO_IGV numeric(18,2) NOT NULL,
    PORCENTAJE_IGV numeric(5,2) NOT NULL DEFAULT 18,
    CODIGO_AFECTACION varchar(2) NOT NULL DEFAULT '10',
    CODIGO_TRIBUTO varchar(4) NOT NULL DEFAULT '1000',
    NOMBRE_TRIBUTO varchar(10) NOT NULL DEFAULT 'IGV',
    CODIGO_TRIBUTO_INTERNACIONAL varchar(3) NOT NULL DEFAULT 'VAT',
    CODIGO_INTERNO_AFECTACION varchar(1) NOT NULL DEFAULT 'G',
    SISTEMA_ISC numeric(8,2) NOT NULL DEFAULT 0,
    BASE_ISC numeric(18,2) NOT NULL DEFAULT 0,
    MONTO_ISC numeric(18,2) NOT NULL DEFAULT 0,
    PRIMARY KEY (ID_COMPROBANTE, ID_EMISOR, ORDEN)
);

CREATE TABLE COMPROBANTE_CUOTA (
    ID_COMPROBANTE int NOT NULL,
    ID_EMISOR int NOT NULL,
    ID_CUOTA int NOT NULL,
    MONTO_CUOTA numeric(18,2) NOT NULL,
    FECHA_VENCIMIENTO date NOT NULL,
    PRIMARY KEY (ID_COMPROBANTE, ID_EMISOR, ID_CUOTA)
);

-- Advances deducted on a document: MONTO_IGV is the advance's amount with IGV.
CREATE TABLE COMPROBANTE_ANTICIPO (
    ID_COMPROBANTE int NOT NULL,
    ID_EMISOR int NOT NULL,
    ITEM int NOT NULL,
    TIPO varchar(2) NOT NULL DEFAULT '02',
    NUMERO varchar(20) NOT NULL,
    TIPO_DOC_RELACIONADO varchar(2) NOT NULL DEFAULT '02',
    MONTO_IGV numeric(18,2) NOT NULL,
    DESCRIPCION varchar(200) NOT NULL,
    PRIMARY KEY (ID_COMPROBANTE, ID_EMISOR, ITEM)
);

-- Daily summaries of boletas (TIPO RC) and voids of facturas (TIPO CB, named RA-…).
-- ESTADO: 1 pending, 3 accepted, 0 failed.
CREATE TABLE COMUNICADOBAJA (
    ID_COMUNICADOBAJA int NOT NULL,
    ID_EMISOR int NOT NULL REFERENCES EMISOR,
    TIPO varchar(2) NOT NULL,
    NRO_DOCUMENTO varchar(20) NOT NULL,
    FECHA_EMISION date NOT NULL,
    FECHA_REFERENCIA date NOT NULL,
    ESTADO int NOT NULL DEFAULT 1,
    ULTIMO_ERROR text,
    RUTA_ARCHIVO_XML varchar(36),
    RUTA_ARCHIVO_CDR varchar(36),
    NRO_TICKET varchar(30),
    PRIMARY KEY (ID_COMUNICADOBAJA, ID_EMISOR)
);

CREATE TABLE COMUNICADOBAJA_DETALLE (
    ID_COMUNICADOBAJA int NOT NULL,
    ID_EMISOR int NOT NULL,
    ITEM int NOT NULL,
    TIPO_DOCUMENTO varchar(2) NOT NULL,
    SERIE varchar(4) NOT NULL,
    NUMERO varchar(8) NOT NULL,
    CLIENTE_TIPO_DOC varchar(1) NOT NULL DEFAULT '1',
    CLIENTE_NRO_DOC varchar(15) NOT NULL DEFAULT '',
    CONDICION varchar(1) NOT NULL DEFAULT '3',
    TIPO_MONEDA varchar(3) NOT NULL DEFAULT 'PEN',
    TOTAL numeric(18,2) NOT NULL DEFAULT 0,
    VALOR_VENTA numeric(18,2) NOT NULL DEFAULT 0,
    IGV numeric(18,2) NOT NULL DEFAULT 0,
    MOTIVO varchar(200) NOT NULL DEFAULT '',
    COD_EMISOR varchar(20) NOT NULL DEFAULT '',
    PRIMARY KEY (ID_COMUNICADOBAJA, ID_EMISOR, ITEM)
);

-- Sales of the issuer's own system, whose e-invoicing state the FTE writes back.
CREATE TABLE VENTA (
    C_EMPRESA varchar(10) NOT NULL,
    C_VENTA varchar(20) NOT NULL,
    TIPO_DOCUMENTO varchar(2) NOT NULL,
    NRO_DOCUMENTO varchar(20) NOT NULL,
    FECHA date NOT NULL,
    CLIENTE_TIPO_DOC varchar(1) NOT NULL,
    CLIENTE_NRO_DOC varchar(15) NOT NULL,
    IGV numeric(18,2) NOT NULL,
    TOTAL numeric(18,2) NOT NULL,
    ID_COMPROBANTE int,
    ESTADO_FTE int,
    RUTA_XML varchar(36),
    RUTA_PDF varchar(36),
    RUTA_CDR varchar(36),
    ESTADO_ANULACION int,
    PRIMARY KEY (C_EMPRESA, C_VENTA)
);

-- UBL layouts: rows of UBICACION CABECERA, DETALLE or SUBTOTAL in build order. A RAIZ row sets the
-- path that the following NODO rows extend; an ATRIBUTO row sets an attribute on the node just
-- made; VALOR_DEFECTO holds {column} placeholders; FORMATO formats dates and numbers; CDATA wraps
-- the value; RRSSPP leaves the node out when its value is empty.
CREATE TABLE ESTRUCTURA_XML (
    ID serial PRIMARY KEY,
    TIPO varchar(2) NOT NULL,
    VERSION varchar(5) NOT NULL DEFAULT '2.1',
    ORDEN int NOT NULL,
    UBICACION varchar(10) NOT NULL,
    RAIZ varchar(200) NOT NULL DEFAULT '',
    NODO varchar(200) NOT NULL DEFAULT '',
    ATRIBUTO varchar(50) NOT NULL DEFAULT '',
    VALOR_DEFECTO varchar(300) NOT NULL DEFAULT '',
    FORMATO varchar(20) NOT NULL DEFAULT '',
    CDATA varchar(1) NOT NULL DEFAULT '',
    RRSSPP varchar(1) NOT NULL DEFAULT ''
);

-- 01
INSERT INTO ESTRUCTURA_XML (TIPO, ORDEN, UBICACION, RAIZ, NODO, ATRIBUTO, VALOR_DEFECTO, FORMATO, CDATA, RRSSPP) VALUES
('01', 1, 'CABECERA', '/Invoice/ext:UBLExtensions/ext:UBLExtension/ext:ExtensionContent', '', '', '', '', '', ''),
('01', 2, 'CABECERA', '/Invoice', '', '', '', '', '', ''),
('01', 3, 'CABECERA', '', 'cbc:UBLVersionID', '', '2.1', '', '', ''),
('01', 4, 'CABECERA', '', 'cbc:CustomizationID', '', '2.0', '', '', ''),
('01', 5, 'CABECERA', '', 'cbc:ID', '', '{nro_documento_comprobante}', '', '', ''),
('01', 6, 'CABECERA', '', 'cbc:IssueDate', '', '{fecha_emision_comprobante}', 'yyyy-MM-dd', '', ''),
('01', 7, 'CABECERA', '', 'cbc:IssueTime', '', '{hora_emision_comprobante}', 'HH:mm:ss', '', ''),
('01', 8, 'CABECERA', '', 'cbc:DueDate', '', '{fecha_vencimiento_comprobante}', 'yyyy-MM-dd', '', 'S'),
('01', 9, 'CABECERA', '', 'cbc:InvoiceTypeCode', '', '{tipo_documento_comprobante}', '', '', ''),
('01', 10, 'CABECERA', '', '', 'listID', '{tipo_operacion_comprobante}', '', '', ''),
('01', 11, 'CABECERA', '', 'cbc:Note', '', '{monto_letras_comprobante}', '', 'S', ''),
('01', 12, 'CABECERA', '', '', 'languageLocaleID', '1000', '', '', ''),
('01', 13, 'CABECERA', '', 'cbc:DocumentCurrencyCode', '', '{tipo_moneda_comprobante}', '', '', ''),
('01', 14, 'CABECERA', '/Invoice/cac:Signature', '', '', '', '', '', ''),
('01', 15, 'CABECERA', '', 'cbc:ID', '', 'SIGN{nro_doc_emisor}', '', '', ''),
('01', 16, 'CABECERA', '', 'cac:SignatoryParty/cac:PartyIdentification/cbc:ID', '', '{nro_doc_emisor}', '', '', ''),
('01', 17, 'CABECERA', '', 'cac:SignatoryParty/cac:PartyName/cbc:Name', '', '{razon_social_emisor}', '', 'S', ''),
('01', 18, 'CABECERA', '', 'cac:DigitalSignatureAttachment/cac:ExternalReference/cbc:URI', '', '#SIGN{nro_doc_emisor}', '', '', ''),
('01', 19, 'CABECERA', '/Invoice/cac:AccountingSupplierParty/cac:Party', '', '', '', '', '', ''),
('01', 20, 'CABECERA', '', 'cac:PartyIdentification/cbc:ID', '', '{nro_doc_emisor}', '', '', ''),
('01', 21, 'CABECERA', '', '', 'schemeID', '{tipo_doc_sunat_emisor}', '', '', ''),
('01', 22, 'CABECERA', '', 'cac:PartyName/cbc:Name', '', '{nombre_comercial_emisor}', '', 'S', ''),
('01', 23, 'CABECERA', '', 'cac:PartyLegalEntity/cbc:RegistrationName', '', '{razon_social_emisor}', '', 'S', ''),
('01', 24, 'CABECERA', '', 'cac:PartyLegalEntity/cac:RegistrationAddress/cbc:AddressTypeCode', '', '{codigo_establecimiento_emisor}', '', '', ''),
('01', 25, 'CABECERA', '', 'cac:PartyLegalEntity/cac:RegistrationAddress/cac:AddressLine/cbc:Line', '', '{direccion_emisor}', '', 'S', ''),
('01', 26, 'CABECERA', '/Invoice/cac:AccountingCustomerParty/cac:Party', '', '', '', '', '', ''),
('01', 27, 'CABECERA', '', 'cac:PartyIdentification/cbc:ID', '', '{cliente_nro_doc_identidad_comprobante}', '', '', ''),
('01', 28, 'CABECERA', '', '', 'schemeID', '{cliente_tipo_doc_identidad_comprobante}', '', '', ''),
('01', 29, 'CABECERA', '', 'cac:PartyLegalEntity/cbc:RegistrationName', '', '{cliente_razon_social_comprobante}', '', 'S', ''),
('01', 30, 'CABECERA', '/Invoice/cac:AllowanceCharge', '', '', '', '', '', ''),
('01', 31, 'CABECERA', '', 'cbc:ChargeIndicator', '', 'false', '', '', ''),
('01', 32, 'CABECERA', '', 'cbc:AllowanceChargeReasonCode', '', '02', '', '', ''),
('01', 33, 'CABECERA', '', 'cbc:MultiplierFactorNumeric', '', '{factor_dscto_global}', '0.00000', '', ''),
('01', 34, 'CABECERA', '', 'cbc:Amount', '', '{monto_dscto_global}', '0.00', '', ''),
('01', 35, 'CABECERA', '', '', 'currencyID', '{tipo_moneda_comprobante}', '', '', ''),
('01', 36, 'CABECERA', '', 'cbc:BaseAmount', '', '{base_dscto_global}', '0.00', '', ''),
('01', 37, 'CABECERA', '', '', 'currencyID', '{tipo_moneda_comprobante}', '', '', ''),
('01', 38, 'CABECERA', '/Invoice/cac:TaxTotal', '', '', '', '', '', ''),
('01', 39, 'CABECERA', '', 'cbc:TaxAmount', '', '{sumatoria_igv_comprobante}', '0.00', '', ''),
('01', 40, 'CABECERA', '', '', 'currencyID', '{tipo_moneda_comprobante}', '', '', ''),
('01', 41, 'CABECERA', '/Invoice/cac:LegalMonetaryTotal', '', '', '', '', '', ''),
('01', 42, 'CABECERA', '', 'cbc:LineExtensionAmount', '', '{total_valor_venta_comprobante}', '0.00', '', ''),
('01', 43, 'CABECERA', '', '', 'currencyID', '{tipo_moneda_comprobante}', '', '', ''),
('01', 44, 'CABECERA', '', 'cbc:TaxInclusiveAmount', '', '{total_venta_comprobante}', '0.00', '', ''),
('01', 45, 'CABECERA', '', '', 'currencyID', '{tipo_moneda_comprobante}', '', '', ''),
('01', 46, 'CABECERA', '', 'cbc:PayableAmount', '', '{total_venta_comprobante}', '0.00', '', ''),
('01', 47, 'CABECERA', '', '', 'currencyID', '{tipo_moneda_comprobante}', '', '', ''),
('01', 48, 'DETALLE', '/Invoice/cac:InvoiceLine', '', '', '', '', '', ''),
('01', 49, 'DETALLE', '', 'cbc:ID', '', '{detalle_orden}', '', '', ''),
('01', 50, 'DETALLE', '', 'cbc:InvoicedQuantity', '', '{cantidad}', '', '', ''),
('01', 51, 'DETALLE', '', '', 'unitCode', '{tipo_unidad_medida}', '', '', ''),
('01', 52, 'DETALLE', '', 'cbc:LineExtensionAmount', '', '{valor_venta}', '0.00', '', ''),
('01', 53, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('01', 54, 'DETALLE', '', 'cac:PricingReference/cac:AlternativeConditionPrice/cbc:PriceAmount', '', '{precio_venta_unitario}', '0.00', '', ''),
('01', 55, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('01', 56, 'DETALLE', '', 'cac:PricingReference/cac:AlternativeConditionPrice/cbc:PriceTypeCode', '', '01', '', '', ''),
('01', 57, 'DETALLE', '', 'cac:TaxTotal/cbc:TaxAmount', '', '{monto_igv}', '0.00', '', ''),
('01', 58, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('01', 59, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cbc:TaxableAmount', '', '{valor_venta}', '0.00', '', ''),
('01', 60, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('01', 61, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cbc:TaxAmount', '', '{monto_igv}', '0.00', '', ''),
('01', 62, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('01', 63, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory/cbc:Percent', '', '{porcentaje_igv}', '0.00', '', ''),
('01', 64, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory/cbc:TaxExemptionReasonCode', '', '{codigo_afectacion}', '', '', ''),
('01', 65, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory/cac:TaxScheme/cbc:ID', '', '{codigo_tributo}', '', '', ''),
('01', 66, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory/cac:TaxScheme/cbc:Name', '', '{nombre_tributo}', '', '', ''),
('01', 67, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode', '', '{codigo_tributo_internacional}', '', '', ''),
('01', 68, 'DETALLE', '', 'cac:Item/cbc:Description', '', '{descripcion}', '', 'S', ''),
('01', 69, 'DETALLE', '', 'cac:Item/cac:SellersItemIdentification/cbc:ID', '', '{cod_producto}', '', '', ''),
('01', 70, 'DETALLE', '', 'cac:Price/cbc:PriceAmount', '', '{valor_unitario}', '0.00', '', ''),
('01', 71, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('01', 72, 'SUBTOTAL', '/Invoice/cac:TaxTotal/cac:TaxSubtotal', '', '', '', '', '', ''),
('01', 73, 'SUBTOTAL', '', 'cbc:TaxableAmount', '', '{TotalValorVentasGravadas}', '0.00', '', ''),
('01', 74, 'SUBTOTAL', '', '', 'currencyID', '{TipoMoneda}', '', '', ''),
('01', 75, 'SUBTOTAL', '', 'cbc:TaxAmount', '', '{SumatoriaIGV}', '0.00', '', ''),
('01', 76, 'SUBTOTAL', '', '', 'currencyID', '{TipoMoneda}', '', '', ''),
('01', 77, 'SUBTOTAL', '', 'cac:TaxCategory/cac:TaxScheme/cbc:ID', '', '{CodigoTributo}', '', '', ''),
('01', 78, 'SUBTOTAL', '', 'cac:TaxCategory/cac:TaxScheme/cbc:Name', '', '{NombreTributo}', '', '', ''),
('01', 79, 'SUBTOTAL', '', 'cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode', '', '{CodigoTriburoInternacional}', '', '', '');
-- 03: the boleta is laid out as the factura
INSERT INTO ESTRUCTURA_XML (TIPO, ORDEN, UBICACION, RAIZ, NODO, ATRIBUTO, VALOR_DEFECTO, FORMATO, CDATA, RRSSPP)
SELECT '03', ORDEN, UBICACION, RAIZ, NODO, ATRIBUTO, VALOR_DEFECTO, FORMATO, CDATA, RRSSPP FROM ESTRUCTURA_XML WHERE TIPO = '01';
-- 07
INSERT INTO ESTRUCTURA_XML (TIPO, ORDEN, UBICACION, RAIZ, NODO, ATRIBUTO, VALOR_DEFECTO, FORMATO, CDATA, RRSSPP) VALUES
('07', 1, 'CABECERA', '/CreditNote/ext:UBLExtensions/ext:UBLExtension/ext:ExtensionContent', '', '', '', '', '', ''),
('07', 2, 'CABECERA', '/CreditNote', '', '', '', '', '', ''),
('07', 3, 'CABECERA', '', 'cbc:UBLVersionID', '', '2.1', '', '', ''),
('07', 4, 'CABECERA', '', 'cbc:CustomizationID', '', '2.0', '', '', ''),
('07', 5, 'CABECERA', '', 'cbc:ID', '', '{nro_documento_comprobante}', '', '', ''),
('07', 6, 'CABECERA', '', 'cbc:IssueDate', '', '{fecha_emision_comprobante}', 'yyyy-MM-dd', '', ''),
('07', 7, 'CABECERA', '', 'cbc:IssueTime', '', '{hora_emision_comprobante}', 'HH:mm:ss', '', ''),
('07', 8, 'CABECERA', '', 'cbc:Note', '', '{monto_letras_comprobante}', '', 'S', ''),
('07', 9, 'CABECERA', '', '', 'languageLocaleID', '1000', '', '', ''),
('07', 10, 'CABECERA', '', 'cbc:DocumentCurrencyCode', '', '{tipo_moneda_comprobante}', '', '', ''),
('07', 11, 'CABECERA', '/CreditNote/cac:DiscrepancyResponse', '', '', '', '', '', ''),
('07', 12, 'CABECERA', '', 'cbc:ReferenceID', '', '{doc_ref_nro_comprobante}', '', '', ''),
('07', 13, 'CABECERA', '', 'cbc:ResponseCode', '', '{tipo_nota_credito_comprobante}', '', '', ''),
('07', 14, 'CABECERA', '', 'cbc:Description', '', '{motivo_nota_comprobante}', '', 'S', ''),
('07', 15, 'CABECERA', '/CreditNote/cac:BillingReference/cac:InvoiceDocumentReference', '', '', '', '', '', ''),
('07', 16, 'CABECERA', '', 'cbc:ID', '', '{doc_ref_nro_comprobante}', '', '', ''),
('07', 17, 'CABECERA', '', 'cbc:DocumentTypeCode', '', '{doc_ref_tipo_comprobante}', '', '', ''),
('07', 18, 'CABECERA', '/CreditNote/cac:Signature', '', '', '', '', '', ''),
('07', 19, 'CABECERA', '', 'cbc:ID', '', 'SIGN{nro_doc_emisor}', '', '', ''),
('07', 20, 'CABECERA', '', 'cac:SignatoryParty/cac:PartyIdentification/cbc:ID', '', '{nro_doc_emisor}', '', '', ''),
('07', 21, 'CABECERA', '', 'cac:SignatoryParty/cac:PartyName/cbc:Name', '', '{razon_social_emisor}', '', 'S', ''),
('07', 22, 'CABECERA', '', 'cac:DigitalSignatureAttachment/cac:ExternalReference/cbc:URI', '', '#SIGN{nro_doc_emisor}', '', '', ''),
('07', 23, 'CABECERA', '/CreditNote/cac:AccountingSupplierParty/cac:Party', '', '', '', '', '', ''),
('07', 24, 'CABECERA', '', 'cac:PartyIdentification/cbc:ID', '', '{nro_doc_emisor}', '', '', ''),
('07', 25, 'CABECERA', '', '', 'schemeID', '{tipo_doc_sunat_emisor}', '', '', ''),
('07', 26, 'CABECERA', '', 'cac:PartyName/cbc:Name', '', '{nombre_comercial_emisor}', '', 'S', ''),
('07', 27, 'CABECERA', '', 'cac:PartyLegalEntity/cbc:RegistrationName', '', '{razon_social_emisor}', '', 'S', ''),
('07', 28, 'CABECERA', '', 'cac:PartyLegalEntity/cac:RegistrationAddress/cbc:AddressTypeCode', '', '{codigo_establecimiento_emisor}', '', '', ''),
('07', 29, 'CABECERA', '', 'cac:PartyLegalEntity/cac:RegistrationAddress/cac:AddressLine/cbc:Line', '', '{direccion_emisor}', '', 'S', ''),
('07', 30, 'CABECERA', '/CreditNote/cac:AccountingCustomerParty/cac:Party', '', '', '', '', '', ''),
('07', 31, 'CABECERA', '', 'cac:PartyIdentification/cbc:ID', '', '{cliente_nro_doc_identidad_comprobante}', '', '', ''),
('07', 32, 'CABECERA', '', '', 'schemeID', '{cliente_tipo_doc_identidad_comprobante}', '', '', ''),
('07', 33, 'CABECERA', '', 'cac:PartyLegalEntity/cbc:RegistrationName', '', '{cliente_razon_social_comprobante}', '', 'S', ''),
('07', 34, 'CABECERA', '/CreditNote/cac:TaxTotal', '', '', '', '', '', ''),
('07', 35, 'CABECERA', '', 'cbc:TaxAmount', '', '{sumatoria_igv_comprobante}', '0.00', '', ''),
('07', 36, 'CABECERA', '', '', 'currencyID', '{tipo_moneda_comprobante}', '', '', ''),
('07', 37, 'CABECERA', '/CreditNote/cac:LegalMonetaryTotal', '', '', '', '', '', ''),
('07', 38, 'CABECERA', '', 'cbc:LineExtensionAmount', '', '{total_valor_venta_comprobante}', '0.00', '', ''),
('07', 39, 'CABECERA', '', '', 'currencyID', '{tipo_moneda_comprobante}', '', '', ''),
('07', 40, 'CABECERA', '', 'cbc:TaxInclusiveAmount', '', '{total_venta_comprobante}', '0.00', '', ''),
('07', 41, 'CABECERA', '', '', 'currencyID', '{tipo_moneda_comprobante}', '', '', ''),
('07', 42, 'CABECERA', '', 'cbc:PayableAmount', '', '{total_venta_comprobante}', '0.00', '', ''),
('07', 43, 'CABECERA', '', '', 'currencyID', '{tipo_moneda_comprobante}', '', '', ''),
('07', 44, 'DETALLE', '/CreditNote/cac:CreditNoteLine', '', '', '', '', '', ''),
('07', 45, 'DETALLE', '', 'cbc:ID', '', '{detalle_orden}', '', '', ''),
('07', 46, 'DETALLE', '', 'cbc:CreditedQuantity', '', '{cantidad}', '', '', ''),
('07', 47, 'DETALLE', '', '', 'unitCode', '{tipo_unidad_medida}', '', '', ''),
('07', 48, 'DETALLE', '', 'cbc:LineExtensionAmount', '', '{valor_venta}', '0.00', '', ''),
('07', 49, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('07', 50, 'DETALLE', '', 'cac:PricingReference/cac:AlternativeConditionPrice/cbc:PriceAmount', '', '{precio_venta_unitario}', '0.00', '', ''),
('07', 51, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('07', 52, 'DETALLE', '', 'cac:PricingReference/cac:AlternativeConditionPrice/cbc:PriceTypeCode', '', '01', '', '', ''),
('07', 53, 'DETALLE', '', 'cac:TaxTotal/cbc:TaxAmount', '', '{monto_igv}', '0.00', '', ''),
('07', 54, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('07', 55, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cbc:TaxableAmount', '', '{valor_venta}', '0.00', '', ''),
('07', 56, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('07', 57, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cbc:TaxAmount', '', '{monto_igv}', '0.00', '', ''),
('07', 58, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('07', 59, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory/cbc:Percent', '', '{porcentaje_igv}', '0.00', '', ''),
('07', 60, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory/cbc:TaxExemptionReasonCode', '', '{codigo_afectacion}', '', '', ''),
('07', 61, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory/cac:TaxScheme/cbc:ID', '', '{codigo_tributo}', '', '', ''),
('07', 62, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory/cac:TaxScheme/cbc:Name', '', '{nombre_tributo}', '', '', ''),
('07', 63, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode', '', '{codigo_tributo_internacional}', '', '', ''),
('07', 64, 'DETALLE', '', 'cac:Item/cbc:Description', '', '{descripcion}', '', 'S', ''),
('07', 65, 'DETALLE', '', 'cac:Item/cac:SellersItemIdentification/cbc:ID', '', '{cod_producto}', '', '', ''),
('07', 66, 'DETALLE', '', 'cac:Price/cbc:PriceAmount', '', '{valor_unitario}', '0.00', '', ''),
('07', 67, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('07', 68, 'SUBTOTAL', '/CreditNote/cac:TaxTotal/cac:TaxSubtotal', '', '', '', '', '', ''),
('07', 69, 'SUBTOTAL', '', 'cbc:TaxableAmount', '', '{TotalValorVentasGravadas}', '0.00', '', ''),
('07', 70, 'SUBTOTAL', '', '', 'currencyID', '{TipoMoneda}', '', '', ''),
('07', 71, 'SUBTOTAL', '', 'cbc:TaxAmount', '', '{SumatoriaIGV}', '0.00', '', ''),
('07', 72, 'SUBTOTAL', '', '', 'currencyID', '{TipoMoneda}', '', '', ''),
('07', 73, 'SUBTOTAL', '', 'cac:TaxCategory/cac:TaxScheme/cbc:ID', '', '{CodigoTributo}', '', '', ''),
('07', 74, 'SUBTOTAL', '', 'cac:TaxCategory/cac:TaxScheme/cbc:Name', '', '{NombreTributo}', '', '', ''),
('07', 75, 'SUBTOTAL', '', 'cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode', '', '{CodigoTriburoInternacional}', '', '', '');
-- 08
INSERT INTO ESTRUCTURA_XML (TIPO, ORDEN, UBICACION, RAIZ, NODO, ATRIBUTO, VALOR_DEFECTO, FORMATO, CDATA, RRSSPP) VALUES
('08', 1, 'CABECERA', '/DebitNote/ext:UBLExtensions/ext:UBLExtension/ext:ExtensionContent', '', '', '', '', '', ''),
('08', 2, 'CABECERA', '/DebitNote', '', '', '', '', '', ''),
('08', 3, 'CABECERA', '', 'cbc:UBLVersionID', '', '2.1', '', '', ''),
('08', 4, 'CABECERA', '', 'cbc:CustomizationID', '', '2.0', '', '', ''),
('08', 5, 'CABECERA', '', 'cbc:ID', '', '{nro_documento_comprobante}', '', '', ''),
('08', 6, 'CABECERA', '', 'cbc:IssueDate', '', '{fecha_emision_comprobante}', 'yyyy-MM-dd', '', ''),
('08', 7, 'CABECERA', '', 'cbc:IssueTime', '', '{hora_emision_comprobante}', 'HH:mm:ss', '', ''),
('08', 8, 'CABECERA', '', 'cbc:Note', '', '{monto_letras_comprobante}', '', 'S', ''),
('08', 9, 'CABECERA', '', '', 'languageLocaleID', '1000', '', '', ''),
('08', 10, 'CABECERA', '', 'cbc:DocumentCurrencyCode', '', '{tipo_moneda_comprobante}', '', '', ''),
('08', 11, 'CABECERA', '/DebitNote/cac:DiscrepancyResponse', '', '', '', '', '', ''),
('08', 12, 'CABECERA', '', 'cbc:ReferenceID', '', '{doc_ref_nro_comprobante}', '', '', ''),
('08', 13, 'CABECERA', '', 'cbc:ResponseCode', '', '{tipo_nota_debito_comprobante}', '', '', ''),
('08', 14, 'CABECERA', '', 'cbc:Description', '', '{motivo_nota_comprobante}', '', 'S', ''),
('08', 15, 'CABECERA', '/DebitNote/cac:BillingReference/cac:InvoiceDocumentReference', '', '', '', '', '', ''),
('08', 16, 'CABECERA', '', 'cbc:ID', '', '{doc_ref_nro_comprobante}', '', '', ''),
('08', 17, 'CABECERA', '', 'cbc:DocumentTypeCode', '', '{doc_ref_tipo_comprobante}', '', '', ''),
('08', 18, 'CABECERA', '/DebitNote/cac:Signature', '', '', '', '', '', ''),
('08', 19, 'CABECERA', '', 'cbc:ID', '', 'SIGN{nro_doc_emisor}', '', '', ''),
('08', 20, 'CABECERA', '', 'cac:SignatoryParty/cac:PartyIdentification/cbc:ID', '', '{nro_doc_emisor}', '', '', ''),
('08', 21, 'CABECERA', '', 'cac:SignatoryParty/cac:PartyName/cbc:Name', '', '{razon_social_emisor}', '', 'S', ''),
('08', 22, 'CABECERA', '', 'cac:DigitalSignatureAttachment/cac:ExternalReference/cbc:URI', '', '#SIGN{nro_doc_emisor}', '', '', ''),
('08', 23, 'CABECERA', '/DebitNote/cac:AccountingSupplierParty/cac:Party', '', '', '', '', '', ''),
('08', 24, 'CABECERA', '', 'cac:PartyIdentification/cbc:ID', '', '{nro_doc_emisor}', '', '', ''),
('08', 25, 'CABECERA', '', '', 'schemeID', '{tipo_doc_sunat_emisor}', '', '', ''),
('08', 26, 'CABECERA', '', 'cac:PartyName/cbc:Name', '', '{nombre_comercial_emisor}', '', 'S', ''),
('08', 27, 'CABECERA', '', 'cac:PartyLegalEntity/cbc:RegistrationName', '', '{razon_social_emisor}', '', 'S', ''),
('08', 28, 'CABECERA', '', 'cac:PartyLegalEntity/cac:RegistrationAddress/cbc:AddressTypeCode', '', '{codigo_establecimiento_emisor}', '', '', ''),
('08', 29, 'CABECERA', '', 'cac:PartyLegalEntity/cac:RegistrationAddress/cac:AddressLine/cbc:Line', '', '{direccion_emisor}', '', 'S', ''),
('08', 30, 'CABECERA', '/DebitNote/cac:AccountingCustomerParty/cac:Party', '', '', '', '', '', ''),
('08', 31, 'CABECERA', '', 'cac:PartyIdentification/cbc:ID', '', '{cliente_nro_doc_identidad_comprobante}', '', '', ''),
('08', 32, 'CABECERA', '', '', 'schemeID', '{cliente_tipo_doc_identidad_comprobante}', '', '', ''),
('08', 33, 'CABECERA', '', 'cac:PartyLegalEntity/cbc:RegistrationName', '', '{cliente_razon_social_comprobante}', '', 'S', ''),
('08', 34, 'CABECERA', '/DebitNote/cac:TaxTotal', '', '', '', '', '', ''),
('08', 35, 'CABECERA', '', 'cbc:TaxAmount', '', '{sumatoria_igv_comprobante}', '0.00', '', ''),
('08', 36, 'CABECERA', '', '', 'currencyID', '{tipo_moneda_comprobante}', '', '', ''),
('08', 37, 'CABECERA', '/DebitNote/cac:RequestedMonetaryTotal', '', '', '', '', '', ''),
('08', 38, 'CABECERA', '', 'cbc:LineExtensionAmount', '', '{total_valor_venta_comprobante}', '0.00', '', ''),
('08', 39, 'CABECERA', '', '', 'currencyID', '{tipo_moneda_comprobante}', '', '', ''),
('08', 40, 'CABECERA', '', 'cbc:TaxInclusiveAmount', '', '{total_venta_comprobante}', '0.00', '', ''),
('08', 41, 'CABECERA', '', '', 'currencyID', '{tipo_moneda_comprobante}', '', '', ''),
('08', 42, 'CABECERA', '', 'cbc:PayableAmount', '', '{total_venta_comprobante}', '0.00', '', ''),
('08', 43, 'CABECERA', '', '', 'currencyID', '{tipo_moneda_comprobante}', '', '', ''),
('08', 44, 'DETALLE', '/DebitNote/cac:DebitNoteLine', '', '', '', '', '', ''),
('08', 45, 'DETALLE', '', 'cbc:ID', '', '{detalle_orden}', '', '', ''),
('08', 46, 'DETALLE', '', 'cbc:DebitedQuantity', '', '{cantidad}', '', '', ''),
('08', 47, 'DETALLE', '', '', 'unitCode', '{tipo_unidad_medida}', '', '', ''),
('08', 48, 'DETALLE', '', 'cbc:LineExtensionAmount', '', '{valor_venta}', '0.00', '', ''),
('08', 49, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('08', 50, 'DETALLE', '', 'cac:PricingReference/cac:AlternativeConditionPrice/cbc:PriceAmount', '', '{precio_venta_unitario}', '0.00', '', ''),
('08', 51, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('08', 52, 'DETALLE', '', 'cac:PricingReference/cac:AlternativeConditionPrice/cbc:PriceTypeCode', '', '01', '', '', ''),
('08', 53, 'DETALLE', '', 'cac:TaxTotal/cbc:TaxAmount', '', '{monto_igv}', '0.00', '', ''),
('08', 54, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('08', 55, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cbc:TaxableAmount', '', '{valor_venta}', '0.00', '', ''),
('08', 56, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('08', 57, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cbc:TaxAmount', '', '{monto_igv}', '0.00', '', ''),
('08', 58, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('08', 59, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory/cbc:Percent', '', '{porcentaje_igv}', '0.00', '', ''),
('08', 60, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory/cbc:TaxExemptionReasonCode', '', '{codigo_afectacion}', '', '', ''),
('08', 61, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory/cac:TaxScheme/cbc:ID', '', '{codigo_tributo}', '', '', ''),
('08', 62, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory/cac:TaxScheme/cbc:Name', '', '{nombre_tributo}', '', '', ''),
('08', 63, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode', '', '{codigo_tributo_internacional}', '', '', ''),
('08', 64, 'DETALLE', '', 'cac:Item/cbc:Description', '', '{descripcion}', '', 'S', ''),
('08', 65, 'DETALLE', '', 'cac:Item/cac:SellersItemIdentification/cbc:ID', '', '{cod_producto}', '', '', ''),
('08', 66, 'DETALLE', '', 'cac:Price/cbc:PriceAmount', '', '{valor_unitario}', '0.00', '', ''),
('08', 67, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('08', 68, 'SUBTOTAL', '/DebitNote/cac:TaxTotal/cac:TaxSubtotal', '', '', '', '', '', ''),
('08', 69, 'SUBTOTAL', '', 'cbc:TaxableAmount', '', '{TotalValorVentasGravadas}', '0.00', '', ''),
('08', 70, 'SUBTOTAL', '', '', 'currencyID', '{TipoMoneda}', '', '', ''),
('08', 71, 'SUBTOTAL', '', 'cbc:TaxAmount', '', '{SumatoriaIGV}', '0.00', '', ''),
('08', 72, 'SUBTOTAL', '', '', 'currencyID', '{TipoMoneda}', '', '', ''),
('08', 73, 'SUBTOTAL', '', 'cac:TaxCategory/cac:TaxScheme/cbc:ID', '', '{CodigoTributo}', '', '', ''),
('08', 74, 'SUBTOTAL', '', 'cac:TaxCategory/cac:TaxScheme/cbc:Name', '', '{NombreTributo}', '', '', ''),
('08', 75, 'SUBTOTAL', '', 'cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode', '', '{CodigoTriburoInternacional}', '', '', '');
-- RC
INSERT INTO ESTRUCTURA_XML (TIPO, ORDEN, UBICACION, RAIZ, NODO, ATRIBUTO, VALOR_DEFECTO, FORMATO, CDATA, RRSSPP) VALUES
('RC', 1, 'CABECERA', '/SummaryDocuments/ext:UBLExtensions/ext:UBLExtension/ext:ExtensionContent', '', '', '', '', '', ''),
('RC', 2, 'CABECERA', '/SummaryDocuments', '', '', '', '', '', ''),
('RC', 3, 'CABECERA', '', 'cbc:UBLVersionID', '', '2.0', '', '', ''),
('RC', 4, 'CABECERA', '', 'cbc:CustomizationID', '', '1.1', '', '', ''),
('RC', 5, 'CABECERA', '', 'cbc:ID', '', '{nro_documento_comprobante}', '', '', ''),
('RC', 6, 'CABECERA', '', 'cbc:ReferenceDate', '', '{fecha_referencia_comprobante}', 'yyyy-MM-dd', '', ''),
('RC', 7, 'CABECERA', '', 'cbc:IssueDate', '', '{fecha_emision_comprobante}', 'yyyy-MM-dd', '', ''),
('RC', 8, 'CABECERA', '/SummaryDocuments/cac:Signature', '', '', '', '', '', ''),
('RC', 9, 'CABECERA', '', 'cbc:ID', '', 'SIGN{nro_doc_emisor}', '', '', ''),
('RC', 10, 'CABECERA', '', 'cac:SignatoryParty/cac:PartyIdentification/cbc:ID', '', '{nro_doc_emisor}', '', '', ''),
('RC', 11, 'CABECERA', '', 'cac:SignatoryParty/cac:PartyName/cbc:Name', '', '{razon_social_emisor}', '', 'S', ''),
('RC', 12, 'CABECERA', '', 'cac:DigitalSignatureAttachment/cac:ExternalReference/cbc:URI', '', '#SIGN{nro_doc_emisor}', '', '', ''),
('RC', 13, 'CABECERA', '/SummaryDocuments/cac:AccountingSupplierParty', '', '', '', '', '', ''),
('RC', 14, 'CABECERA', '', 'cbc:CustomerAssignedAccountID', '', '{nro_doc_emisor}', '', '', ''),
('RC', 15, 'CABECERA', '', 'cbc:AdditionalAccountID', '', '{tipo_doc_sunat_emisor}', '', '', ''),
('RC', 16, 'CABECERA', '', 'cac:Party/cac:PartyLegalEntity/cbc:RegistrationName', '', '{razon_social_emisor}', '', 'S', ''),
('RC', 17, 'DETALLE', '/SummaryDocuments/sac:SummaryDocumentsLine', '', '', '', '', '', ''),
('RC', 18, 'DETALLE', '', 'cbc:LineID', '', '{detalle_orden}', '', '', ''),
('RC', 19, 'DETALLE', '', 'cbc:DocumentTypeCode', '', '{tipo_documento}', '', '', ''),
('RC', 20, 'DETALLE', '', 'cbc:ID', '', '{nro_documento}', '', '', ''),
('RC', 21, 'DETALLE', '', 'cac:AccountingCustomerParty/cbc:CustomerAssignedAccountID', '', '{cliente_nro_doc}', '', '', ''),
('RC', 22, 'DETALLE', '', 'cac:AccountingCustomerParty/cbc:AdditionalAccountID', '', '{cliente_tipo_doc}', '', '', ''),
('RC', 23, 'DETALLE', '', 'cac:Status/cbc:ConditionCode', '', '{condicion}', '', '', ''),
('RC', 24, 'DETALLE', '', 'sac:TotalAmount', '', '{total}', '0.00', '', ''),
('RC', 25, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('RC', 26, 'DETALLE', '', 'sac:BillingPayment/cbc:PaidAmount', '', '{valor_venta}', '0.00', '', ''),
('RC', 27, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('RC', 28, 'DETALLE', '', 'sac:BillingPayment/cbc:InstructionID', '', '01', '', '', ''),
('RC', 29, 'DETALLE', '', 'cac:TaxTotal/cbc:TaxAmount', '', '{igv}', '0.00', '', ''),
('RC', 30, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('RC', 31, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cbc:TaxAmount', '', '{igv}', '0.00', '', ''),
('RC', 32, 'DETALLE', '', '', 'currencyID', '{tipo_moneda}', '', '', ''),
('RC', 33, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory/cac:TaxScheme/cbc:ID', '', '1000', '', '', ''),
('RC', 34, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory/cac:TaxScheme/cbc:Name', '', 'IGV', '', '', ''),
('RC', 35, 'DETALLE', '', 'cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory/cac:TaxScheme/cbc:TaxTypeCode', '', 'VAT', '', '', '');
-- CB
INSERT INTO ESTRUCTURA_XML (TIPO, ORDEN, UBICACION, RAIZ, NODO, ATRIBUTO, VALOR_DEFECTO, FORMATO, CDATA, RRSSPP) VALUES
('CB', 1, 'CABECERA', '/VoidedDocuments/ext:UBLExtensions/ext:UBLExtension/ext:ExtensionContent', '', '', '', '', '', ''),
('CB', 2, 'CABECERA', '/VoidedDocuments', '', '', '', '', '', ''),
('CB', 3, 'CABECERA', '', 'cbc:UBLVersionID', '', '2.0', '', '', ''),
('CB', 4, 'CABECERA', '', 'cbc:CustomizationID', '', '1.0', '', '', ''),
('CB', 5, 'CABECERA', '', 'cbc:ID', '', '{nro_documento_comprobante}', '', '', ''),
('CB', 6, 'CABECERA', '', 'cbc:ReferenceDate', '', '{fecha_referencia_comprobante}', 'yyyy-MM-dd', '', ''),
('CB', 7, 'CABECERA', '', 'cbc:IssueDate', '', '{fecha_emision_comprobante}', 'yyyy-MM-dd', '', ''),
('CB', 8, 'CABECERA', '/VoidedDocuments/cac:Signature', '', '', '', '', '', ''),
('CB', 9, 'CABECERA', '', 'cbc:ID', '', 'SIGN{nro_doc_emisor}', '', '', ''),
('CB', 10, 'CABECERA', '', 'cac:SignatoryParty/cac:PartyIdentification/cbc:ID', '', '{nro_doc_emisor}', '', '', ''),
('CB', 11, 'CABECERA', '', 'cac:SignatoryParty/cac:PartyName/cbc:Name', '', '{razon_social_emisor}', '', 'S', ''),
('CB', 12, 'CABECERA', '', 'cac:DigitalSignatureAttachment/cac:ExternalReference/cbc:URI', '', '#SIGN{nro_doc_emisor}', '', '', ''),
('CB', 13, 'CABECERA', '/VoidedDocuments/cac:AccountingSupplierParty', '', '', '', '', '', ''),
('CB', 14, 'CABECERA', '', 'cbc:CustomerAssignedAccountID', '', '{nro_doc_emisor}', '', '', ''),
('CB', 15, 'CABECERA', '', 'cbc:AdditionalAccountID', '', '{tipo_doc_sunat_emisor}', '', '', ''),
('CB', 16, 'CABECERA', '', 'cac:Party/cac:PartyLegalEntity/cbc:RegistrationName', '', '{razon_social_emisor}', '', 'S', ''),
('CB', 17, 'DETALLE', '/VoidedDocuments/sac:VoidedDocumentsLine', '', '', '', '', '', ''),
('CB', 18, 'DETALLE', '', 'cbc:LineID', '', '{detalle_orden}', '', '', ''),
('CB', 19, 'DETALLE', '', 'cbc:DocumentTypeCode', '', '{tipo_documento}', '', '', ''),
('CB', 20, 'DETALLE', '', 'sac:DocumentSerialID', '', '{serie}', '', '', ''),
('CB', 21, 'DETALLE', '', 'sac:DocumentNumberID', '', '{numero}', '', '', ''),
('CB', 22, 'DETALLE', '', 'sac:VoidReasonDescription', '', '{motivo}', '', 'S', '');

INSERT INTO FORMATO (CODIGO, DESCRIPCION, ASUNTO, CUERPO, DETALLE, PIE) VALUES
('formato_estandar_comprobante_fte', 'Factura y boleta electrónica', '{nombre_documento_comprobante} {nro_documento_comprobante}',
'{razon_social_emisor}
RUC {nro_doc_emisor} - {direccion_emisor}
{nombre_documento_comprobante} {nro_documento_comprobante}
Fecha de emisión: {fecha_emision_pdf_comprobante}    Moneda: {tipo_moneda_comprobante}    Forma de pago: {forma_pago}
Cliente: {cliente_razon_social_comprobante}
Documento: {cliente_nro_doc_identidad_comprobante}    Dirección: {cliente_direccion_comprobante}

Item  Código  Descripción  Cantidad  Precio unitario  Descuento  Valor de venta',
'{detalle_orden}  {cod_producto}  {descripcion}  {cantidad} {tipo_unidad_medida_nombre}  {precio_venta_unitario_pdf}  {monto_dscto_pdf}  {valor_venta_pdf}',
'
Operación gravada: {total_valor_venta_comprobante_pdf}
IGV: {sumatoria_igv_comprobante_pdf}
Importe total: {total_venta_comprobante_pdf}
SON: {monto_letras_comprobante}
{leyenda_detraccion_comprobante}
Representación impresa de la {nombre_documento_comprobante}'),
('formato_estandar_comprobante_fte_other', 'Nota de crédito y débito electrónica', '{nombre_documento_comprobante} {nro_documento_comprobante}',
'{razon_social_emisor}
RUC {nro_doc_emisor} - {direccion_emisor}
{nombre_documento_comprobante} {nro_documento_comprobante}
Fecha de emisión: {fecha_emision_pdf_comprobante}    Moneda: {tipo_moneda_comprobante}
Cliente: {cliente_razon_social_comprobante}
Documento: {cliente_nro_doc_identidad_comprobante}
Documento que modifica: {doc_ref_nro_comprobante}    Motivo: {motivo_nota_comprobante}

Item  Código  Descripción  Cantidad  Precio unitario  Descuento  Valor de venta',
'{detalle_orden}  {cod_producto}  {descripcion}  {cantidad} {tipo_unidad_medida_nombre}  {precio_venta_unitario_pdf}  {monto_dscto_pdf}  {valor_venta_pdf}',
'
Operación gravada: {total_valor_venta_comprobante_pdf}
IGV: {sumatoria_igv_comprobante_pdf}
Importe total: {total_venta_comprobante_pdf}
Representación impresa de la {nombre_documento_comprobante}'),
('formato_estandar_guia_remision_electronica', 'Guía de remisión electrónica', '{nombre_documento_comprobante} {nro_documento_comprobante}',
'{razon_social_emisor}
RUC {nro_doc_emisor}
{nombre_documento_comprobante} {nro_documento_comprobante}
Fecha de emisión: {fecha_emision_pdf_comprobante}
Destinatario: {cliente_razon_social_comprobante} ({cliente_nro_doc_identidad_comprobante})

Item  Código  Descripción  Cantidad',
'{detalle_orden}  {cod_producto}  {descripcion}  {cantidad} {tipo_unidad_medida_nombre}',
'Representación impresa de la {nombre_documento_comprobante}'),
('correo_estandar_envio_comprobante_fte', 'Correo de envío del comprobante electrónico',
'{nombre_documento_comprobante} {nro_documento_comprobante} - {razon_social_emisor}',
'Estimado cliente {cliente_razon_social_comprobante}:

{razon_social_emisor} (RUC {nro_doc_emisor}) le envía su {nombre_documento_comprobante} {nro_documento_comprobante}
emitida el {fecha_emision_pdf_comprobante} por {tipo_moneda_comprobante} {total_venta_comprobante_pdf}.

Se adjuntan su representación impresa (PDF), el XML firmado y la constancia de recepción (CDR) de SUNAT.', '', '');

INSERT INTO TRANSACT_RULES (NOMBRE, SCRIPT) VALUES
('gbl_obtener_cabecera_comprobante_fte', $$
SELECT c.ID_COMPROBANTE AS comprobante, c.ID_EMISOR AS emisor, c.COD_EMISOR AS cod_emisor,
    c.COD_ESTADO AS cod_estado_comprobante, COALESCE(c.ULTIMO_ERROR, '') AS ultimo_error,
    COALESCE(c.RUTA_ARCHIVO_XML, '') AS ruta_archivo_xml, COALESCE(c.RUTA_ARCHIVO_PDF, '') AS ruta_archivo_pdf,
    COALESCE(c.RUTA_ARCHIVO_CDR, '') AS ruta_archivo_cdr,
    e.NRO_DOC AS nro_doc_emisor, e.TIPO_DOC_SUNAT AS tipo_doc_sunat_emisor, e.RAZON_SOCIAL AS razon_social_emisor,
    e.NOMBRE_COMERCIAL AS nombre_comercial_emisor, e.DIRECCION AS direccion_emisor,
    e.CODIGO_ESTABLECIMIENTO AS codigo_establecimiento_emisor, e.USUARIO_SUNAT AS usuario_sunat_emisor,
    e.CLAVE_SUNAT AS clave_sunat_emisor, e.SERVICIO_SUNAT AS servicio_sunat_emisor, e.CLAVEPFX AS clavepfx_emisor,
    e.FORMATO_FT_BT AS formato_ft_bt, e.FORMATO_NC_ND AS formato_nc_nd, e.FORMATO_NO_DOMICILIADO AS formato_no_domiciliado,
    e.FORMATO_NO_DOMICILIADO_NC_ND AS formato_no_domiciliado_nc_nd,
    c.TIPO_DOCUMENTO AS tipo_documento_comprobante, c.NRO_DOCUMENTO AS nro_documento_comprobante,
    CASE c.TIPO_DOCUMENTO WHEN '01' THEN 'FACTURA ELECTRÓNICA' WHEN '03' THEN 'BOLETA DE VENTA ELECTRÓNICA'
        WHEN '07' THEN 'NOTA DE CRÉDITO ELECTRÓNICA' WHEN '08' THEN 'NOTA DE DÉBITO ELECTRÓNICA' ELSE 'COMPROBANTE ELECTRÓNICO' END AS nombre_documento_comprobante,
    c.FECHA_EMISION AS fecha_emision_comprobante, c.HORA_EMISION AS hora_emision_comprobante,
    c.FECHA_VENCIMIENTO AS fecha_vencimiento_comprobante, to_char(c.FECHA_EMISION, 'DD/MM/YYYY') AS fecha_emision_pdf_comprobante,
    c.TIPO_MONEDA AS tipo_moneda_comprobante, c.TIPO_OPERACION AS tipo_operacion_comprobante,
    c.NOM_TIPO_OPERACION AS nom_tipo_operacion_comprobante,
    c.CLIENTE_TIPO_DOC AS cliente_tipo_doc_identidad_comprobante, c.CLIENTE_NRO_DOC AS cliente_nro_doc_identidad_comprobante,
    c.CLIENTE_RAZON_SOCIAL AS cliente_razon_social_comprobante, c.CLIENTE_DIRECCION AS cliente_direccion_comprobante,
    c.CLIENTE_EMAIL AS cliente_email_comprobante, e.CORREOS_EN_COPIA AS correos_en_copia,
    c.TOTAL_VALOR_VENTA AS total_valor_venta_comprobante, c.SUMATORIA_IGV AS sumatoria_igv_comprobante,
    c.TOTAL_VENTA AS total_venta_comprobante, to_char(c.TOTAL_VALOR_VENTA, 'FM999,999,990.00') AS total_valor_venta_comprobante_pdf,
    to_char(c.SUMATORIA_IGV, 'FM999,999,990.00') AS sumatoria_igv_comprobante_pdf,
    to_char(c.TOTAL_VENTA, 'FM999,999,990.00') AS total_venta_comprobante_pdf,
    c.MONTO_LETRAS AS monto_letras_comprobante, c.FORMA_PAGO AS forma_pago,
    c.FACTOR_DSCTO_GLOBAL AS factor_dscto_global, c.MONTO_DSCTO_GLOBAL AS monto_dscto_global,
    c.TOTAL_VALOR_VENTA + c.MONTO_DSCTO_GLOBAL AS base_dscto_global, 0 AS monto_retencion,
    COALESCE((SELECT SUM(a.MONTO_IGV) FROM COMPROBANTE_ANTICIPO a WHERE a.ID_COMPROBANTE = c.ID_COMPROBANTE AND a.ID_EMISOR = c.ID_EMISOR), 0) AS monto_anticipo,
    c.APLICA_DETRACCION AS aplica_detraccion_comprobante, c.COD_DETRACCION AS cod_detraccion_comprobante,
    c.PORC_DETRACCION AS porc_detraccion_comprobante, c.MONTO_DETRACCION AS monto_detraccion_comprobante,
    CASE WHEN c.APLICA_DETRACCION = 'SI' THEN 'Operación sujeta a detracción: ' || c.PORC_DETRACCION || '% ' || c.TIPO_MONEDA || ' ' || c.MONTO_DETRACCION ELSE '' END AS leyenda_detraccion_comprobante,
    c.TIPO_NOTA AS tipo_nota_credito_comprobante, c.TIPO_NOTA AS tipo_nota_debito_comprobante,
    c.MOTIVO_NOTA AS motivo_nota_comprobante, c.DOC_REF_TIPO AS doc_ref_tipo_comprobante, c.DOC_REF_NRO AS doc_ref_nro_comprobante
FROM COMPROBANTE c JOIN EMISOR e ON e.ID_EMISOR = c.ID_EMISOR
WHERE c.ID_COMPROBANTE = @comprobante AND c.ID_EMISOR = @emisor
$$),
('gbl_obtener_detalle_comprobante_fte', $$
SELECT d.ORDEN AS detalle_orden, d.COD_PRODUCTO AS cod_producto, d.DESCRIPCION AS descripcion,
    d.UNIDAD_MEDIDA AS tipo_unidad_medida, d.UNIDAD_MEDIDA_NOMBRE AS tipo_unidad_medida_nombre, d.CANTIDAD AS cantidad,
    d.VALOR_UNITARIO AS valor_unitario, d.PRECIO_UNITARIO AS precio_venta_unitario, d.VALOR_VENTA AS valor_venta,
    d.MONTO_IGV AS monto_igv, d.PORCENTAJE_IGV AS porcentaje_igv, d.CODIGO_AFECTACION AS codigo_afectacion,
    d.CODIGO_TRIBUTO AS codigo_tributo, d.NOMBRE_TRIBUTO AS nombre_tributo,
    d.CODIGO_TRIBUTO_INTERNACIONAL AS codigo_tributo_internacional, d.CODIGO_INTERNO_AFECTACION AS codigo_interno_afectacion,
    d.SISTEMA_ISC AS sistema_isc, d.BASE_ISC AS base_isc, d.MONTO_ISC AS monto_isc, c.TIPO_MONEDA AS tipo_moneda,
    to_char(d.PRECIO_UNITARIO, 'FM999,999,990.00') AS precio_venta_unitario_pdf,
    to_char(d.MONTO_DSCTO, 'FM999,999,990.00') AS monto_dscto_pdf, to_char(d.VALOR_VENTA, 'FM999,999,990.00') AS valor_venta_pdf,
    'detalle' AS tipo_detalle
FROM COMPROBANTE_DETALLE d JOIN COMPROBANTE c ON c.ID_COMPROBANTE = d.ID_COMPROBANTE AND c.ID_EMISOR = d.ID_EMISOR
WHERE d.ID_COMPROBANTE = @comprobante AND d.ID_EMISOR = @emisor ORDER BY d.ORDEN
$$),
('gbl_obtener_cuotas_comprobante_fte', $$
SELECT lpad(ID_CUOTA::text, 3, '0') AS ID_CUOTA, MONTO_CUOTA, to_char(FECHA_VENCIMIENTO, 'YYYY-MM-DD') AS FECHA_VENCIMIENTO
FROM COMPROBANTE_CUOTA WHERE ID_COMPROBANTE = @comprobante AND ID_EMISOR = @emisor ORDER BY ID_CUOTA
$$),
('gbl_obtener_anticipos_comprobante_fte', $$
SELECT TIPO, NUMERO, TIPO_DOC_RELACIONADO, MONTO_IGV, DESCRIPCION AS DESCRIPCION_PDF,
    to_char(-MONTO_IGV, 'FM999,999,990.00') AS MONTO_PDF
FROM COMPROBANTE_ANTICIPO WHERE ID_COMPROBANTE = @comprobante AND ID_EMISOR = @emisor ORDER BY ITEM
$$),
('gbl_obtener_ruc_comprobante_fte', $$
SELECT RAZON_SOCIAL, DIRECCION FROM sunat.PADRON_RUCS WHERE RUC = @RUC
$$),
('gbl_obtener_estructura_xml_fte', $$
SELECT UBICACION, RAIZ, NODO, ATRIBUTO, VALOR_DEFECTO, FORMATO, CDATA, RRSSPP
FROM ESTRUCTURA_XML WHERE TIPO = @tipo AND VERSION = @version ORDER BY ORDEN
$$),
('gbl_actualizar_estado_venta_solver', $$
UPDATE VENTA SET ID_COMPROBANTE = @id, ESTADO_FTE = @estado, RUTA_XML = @xml, RUTA_PDF = @pdf, RUTA_CDR = @cdr
WHERE C_EMPRESA = (SELECT C_EMPRESA FROM EMISOR WHERE ID_EMISOR = @emisor) AND C_VENTA = @cod_emisor
$$),
('gbl_actualizar_estado_venta_solver_anulada', $$
UPDATE VENTA SET ESTADO_ANULACION = @estado
WHERE C_EMPRESA = (SELECT C_EMPRESA FROM EMISOR WHERE ID_EMISOR = @emisor) AND C_VENTA = @cod_emisor
$$),
('gbl_obtiene_datos_qr_comprobante_local', $$
SELECT e.NRO_DOCUMENTO AS nro_doc_emisor, v.TIPO_DOCUMENTO AS tipo_documento_comprobante,
    v.NRO_DOCUMENTO AS nro_documento_comprobante, to_char(v.IGV, 'FM999999990.00') AS sumatoria_igv_comprobante_pdf,
    to_char(v.TOTAL, 'FM999999990.00') AS total_venta_comprobante_pdf, to_char(v.FECHA, 'DD/MM/YYYY') AS fecha_emision_pdf_comprobante,
    v.CLIENTE_TIPO_DOC AS cliente_tipo_doc_identidad_comprobante, v.CLIENTE_NRO_DOC AS cliente_nro_doc_identidad_comprobante
FROM VENTA v JOIN EMPRESA e ON e.C_EMPRESA = v.C_EMPRESA
WHERE v.C_EMPRESA = @empresa AND v.C_VENTA = @venta
$$),
('gbl_obtener_cabecera_comunicado_baja_fte', $$
SELECT b.ID_COMUNICADOBAJA AS comprobante, b.ID_EMISOR AS emisor, b.ESTADO AS cod_estado,
    COALESCE(b.ULTIMO_ERROR, '') AS ultimo_error, COALESCE(b.NRO_TICKET, '') AS nro_ticket,
    COALESCE(b.RUTA_ARCHIVO_XML, '') AS ruta_archivo_xml, COALESCE(b.RUTA_ARCHIVO_CDR, '') AS ruta_archivo_cdr,
    b.TIPO AS tipo_documento_comprobante, b.NRO_DOCUMENTO AS nro_documento_comprobante,
    b.FECHA_EMISION AS fecha_emision_comprobante, b.FECHA_REFERENCIA AS fecha_referencia_comprobante,
    e.NRO_DOC AS nro_doc_emisor, e.TIPO_DOC_SUNAT AS tipo_doc_sunat_emisor, e.RAZON_SOCIAL AS razon_social_emisor,
    e.USUARIO_SUNAT AS usuario_sunat_emisor, e.CLAVE_SUNAT AS clave_sunat_emisor,
    e.SERVICIO_SUNAT AS servicio_sunat_emisor, e.CLAVEPFX AS clavepfx_emisor
FROM COMUNICADOBAJA b JOIN EMISOR e ON e.ID_EMISOR = b.ID_EMISOR
WHERE b.ID_COMUNICADOBAJA = @comprobante AND b.ID_EMISOR = @emisor
$$),
('gbl_obtener_detalle_comunicado_baja_fte', $$
SELECT ITEM AS detalle_orden, TIPO_DOCUMENTO AS tipo_documento, SERIE || '-' || NUMERO AS nro_documento,
    SERIE AS serie, NUMERO AS numero, CLIENTE_TIPO_DOC AS cliente_tipo_doc, CLIENTE_NRO_DOC AS cliente_nro_doc,
    CONDICION AS condicion, TIPO_MONEDA AS tipo_moneda, TOTAL AS total, VALOR_VENTA AS valor_venta, IGV AS igv,
    MOTIVO AS motivo, COD_EMISOR AS cod_emisor, 'detalle' AS tipo_detalle
FROM COMUNICADOBAJA_DETALLE WHERE ID_COMUNICADOBAJA = @comprobante AND ID_EMISOR = @emisor ORDER BY ITEM
$$),
('gbl_obtener_bol_pendientes_baja_fte', $$
SELECT ID_EMISOR, ID_COMUNICADOBAJA FROM COMUNICADOBAJA WHERE TIPO = 'RC' AND ESTADO = 1 ORDER BY FECHA_EMISION, ID_COMUNICADOBAJA
$$),
('gbl_obtener_fact_pendientes_baja_fte', $$
SELECT ID_EMISOR, ID_COMUNICADOBAJA FROM COMUNICADOBAJA WHERE TIPO = 'CB' AND ESTADO = 1 ORDER BY FECHA_EMISION, ID_COMUNICADOBAJA
$$);
