-- 008 solver: the integration queue synced into the solver tables, and the cost-centre report.
CREATE TABLE solver.integracion (
    C_EMPRESA varchar(10) NOT NULL,
    C_FECHA timestamp NOT NULL,
    C_ORDEN varchar(10) NOT NULL,
    C_PAGINA varchar(10) NOT NULL,
    TABLE_NAME varchar(100) NOT NULL,
    TABLE_DATA text NOT NULL,
    IND_ESTADO varchar(1) NOT NULL DEFAULT 'P',
    FECHA_PROCESO timestamp,
    ERRORES text,
    PRIMARY KEY (C_EMPRESA, C_FECHA, C_ORDEN, C_PAGINA, TABLE_NAME)
);

-- Business units: a root has C_UNIDAD_NEGOCIO_REF '000'.
CREATE TABLE solver.UNIDAD_NEGOCIO (
    C_EMPRESA varchar(10) NOT NULL,
    C_UNIDAD_NEGOCIO varchar(10) NOT NULL,
    C_UNIDAD_NEGOCIO_REF varchar(10) NOT NULL,
    NOMBRE varchar(100) NOT NULL,
    PRIMARY KEY (C_EMPRESA, C_UNIDAD_NEGOCIO)
);

CREATE TABLE solver.VENTA (
    C_EMPRESA varchar(10) NOT NULL,
    C_VENTA varchar(20) NOT NULL,
    FECHA date NOT NULL,
    C_UNIDAD_NEGOCIO varchar(10) NOT NULL,
    C_PRODUCTO varchar(20),
    C_CLIENTE varchar(20),
    C_VENDEDOR varchar(20),
    C_MONEDA varchar(3) NOT NULL DEFAULT 'PEN',
    C_ESTABLECIMIENTO varchar(10),
    C_CAJA varchar(10),
    MODULO varchar(10),
    TOTAL numeric(18,2) NOT NULL,
    PRIMARY KEY (C_EMPRESA, C_VENTA)
);

INSERT INTO TRANSACT_RULES (NOMBRE, SCRIPT) VALUES
('q_gbl_obtener_integracion_pendiente', $$
SELECT C_EMPRESA, C_FECHA, C_ORDEN, C_PAGINA, TABLE_NAME, TABLE_DATA FROM solver.integracion
WHERE IND_ESTADO = 'P' ORDER BY C_FECHA, C_ORDEN, C_PAGINA
$$),
-- The primary key's columns of TABLE, upper case as the integration's JSON keys; an unknown table fails.
('q_gbl_obtener_columnas_primarias_por_tabla', $$
SELECT upper(a.attname) AS COLUMN_NAME
FROM pg_index i JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = ANY (i.indkey)
WHERE i.indisprimary AND i.indrelid = CAST(CAST(@TABLE AS text) AS regclass)
ORDER BY array_position(i.indkey, a.attnum)
$$),
-- Each business unit of the company with the total of its sales that pass the filters; an
-- empty filter takes every value.
('tbl_ventas_reportes_detalladaxcentro_costo', $$
SELECT u.C_UNIDAD_NEGOCIO, u.C_UNIDAD_NEGOCIO_REF, u.NOMBRE, COALESCE(SUM(v.TOTAL), 0) AS Total
FROM solver.UNIDAD_NEGOCIO u
LEFT JOIN solver.VENTA v ON v.C_EMPRESA = u.C_EMPRESA AND v.C_UNIDAD_NEGOCIO = u.C_UNIDAD_NEGOCIO
    AND EXTRACT(YEAR FROM v.FECHA) = @ANIO AND EXTRACT(MONTH FROM v.FECHA) BETWEEN @MES AND @MES_FIN
    AND (@C_PRODUCTO = '' OR v.C_PRODUCTO = @C_PRODUCTO)
    AND (@CENTRO_COSTO = '' OR v.C_UNIDAD_NEGOCIO = @CENTRO_COSTO)
    AND (@C_CLIENTE = '' OR v.C_CLIENTE = @C_CLIENTE)
    AND (@VENDEDOR = '' OR v.C_VENDEDOR = @VENDEDOR)
    AND (@MONEDA = '' OR v.C_MONEDA = @MONEDA)
    AND (@C_ESTABLECIMIENTO = '' OR v.C_ESTABLECIMIENTO = @C_ESTABLECIMIENTO)
    AND (@BASE = '' OR v.MODULO = @BASE)
    AND (@C_CAJA = '' OR v.C_CAJA = @C_CAJA)
WHERE u.C_EMPRESA = @C_EMPRESA
GROUP BY u.C_UNIDAD_NEGOCIO, u.C_UNIDAD_NEGOCIO_REF, u.NOMBRE
ORDER BY u.C_UNIDAD_NEGOCIO
$$);
