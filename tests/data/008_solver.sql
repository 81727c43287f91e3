-- 008 sample: business units on three levels with sales, and pending integration rows.
INSERT INTO solver.UNIDAD_NEGOCIO VALUES
('01', '100', '000', 'COMERCIAL'),
('01', '110', '100', 'VENTAS LIMA'),
('01', '111', '110', 'TIENDA MIRAFLORES'),
('01', '112', '110', 'TIENDA SURCO'),
('01', '120', '100', 'VENTAS PROVINCIAS'),
('01', '200', '000', 'SERVICIOS'),
('01', '210', '200', 'MANTENIMIENTO');

INSERT INTO solver.VENTA VALUES
('01', 'V0001', '2026-03-05', '111', 'P001', 'C001', 'VD01', 'PEN', 'E01', 'CJ1', 'VTA', 1500.00),
('01', 'V0002', '2026-03-18', '111', 'P002', 'C002', 'VD01', 'PEN', 'E01', 'CJ1', 'VTA', 820.50),
('01', 'V0003', '2026-04-02', '112', 'P001', 'C001', 'VD02', 'PEN', 'E02', 'CJ2', 'VTA', 640.00),
('01', 'V0004', '2026-04-20', '120', 'P003', 'C003', 'VD02', 'USD', 'E03', 'CJ3', 'VTA', 300.00),
('01', 'V0005', '2026-05-11', '210', 'S001', 'C002', 'VD03', 'PEN', 'E01', 'CJ1', 'SRV', 2100.00),
('01', 'V0006', '2026-11-30', '110', 'P001', 'C004', 'VD01', 'PEN', 'E01', 'CJ1', 'VTA', 99.90);

INSERT INTO solver.integracion (C_EMPRESA, C_FECHA, C_ORDEN, C_PAGINA, TABLE_NAME, TABLE_DATA) VALUES
('01', '2026-12-01 08:00:00', '1', '1', 'solver.VENTA',
 '[{"MyFila":1,"C_EMPRESA":"01","C_VENTA":"V0007","FECHA":"2026-12-01","C_UNIDAD_NEGOCIO":"112","C_PRODUCTO":"P002","C_CLIENTE":"C005","C_VENDEDOR":"VD02","C_MONEDA":"PEN","C_ESTABLECIMIENTO":"E02","C_CAJA":"CJ2","MODULO":"VTA","TOTAL":455.25}]'),
('01', '2026-12-01 08:00:00', '2', '1', 'solver.UNIDAD_NEGOCIO',
 '[{"MyFila":1,"C_EMPRESA":"01","C_UNIDAD_NEGOCIO":"120","C_UNIDAD_NEGOCIO_REF":"100","NOMBRE":"VENTAS REGIONES"}]'),
('01', '2026-12-01 08:05:00', '3', '1', 'solver.NO_EXISTE',
 '[{"MyFila":1,"C_EMPRESA":"01","CODIGO":"X1"}]');
