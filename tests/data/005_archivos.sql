-- 005 sample: uploaded files and the processes that point at them (loaded by stubs/start.sh,
-- which runs psql from the checkout's root).
\set ventas `base64 -w0 tests/data/005/ventas_202612.zip`
\set compras `base64 -w0 tests/data/005/compras_202612.zip`
\set ple `base64 -w0 tests/data/005/ple_202612.zip`
\set acta `base64 -w0 tests/data/005/acta_directorio.txt`
\set contrato `base64 -w0 tests/data/005/contrato_alquiler.txt`
INSERT INTO W_ARCHIVO (C_ARCHIVO, NOMBRE, CONTENIDO, DESCRIPCION, ORIGEN) VALUES
('5a000000-0000-4000-8000-000000000001', 'ventas_202612.zip', decode(:'ventas', 'base64'), 'Ventas diciembre', 'carga'),
('5a000000-0000-4000-8000-000000000002', 'compras_202612.zip', decode(:'compras', 'base64'), 'Compras diciembre', 'carga'),
('5a000000-0000-4000-8000-000000000003', 'ple_202612.zip', decode(:'ple', 'base64'), 'PLE diciembre', 'carga'),
('5a000000-0000-4000-8000-000000000004', 'acta_directorio.txt', decode(:'acta', 'base64'), 'Acta', 'carga'),
('5a000000-0000-4000-8000-000000000005', 'contrato_alquiler.txt', decode(:'contrato', 'base64'), 'Contrato', 'carga');

INSERT INTO DOCUMENTO_PROCESO (C_EMPRESA, C_TIPO, C_PROCESO, PERIODO, C_TIPO_DOCUMENTO, C_ARCHIVO_PROCESO, NO_EXTRACT_ZIP, C_USUARIO_REGISTRO, COMENTARIO, IND_AUDITORIAT, FEC_REGISTRO) VALUES
('01', 'VENT', '0001', '2026-12', '047', '5a000000-0000-4000-8000-000000000001', '', 'jperez', 'Ventas de diciembre', 'S', now() - interval '4 minutes'),
('01', 'COMP', '0001', '2026-12', '048', '5a000000-0000-4000-8000-000000000002', '', 'jperez', 'Compras de diciembre', 'S', now() - interval '3 minutes'),
('01', 'PLE', '0001', '2026-12', '', '5a000000-0000-4000-8000-000000000003', '', 'jperez', 'Libros electrónicos de diciembre', 'S', now() - interval '2 minutes'),
('01', 'OTRO', '0001', '2026-12', '090', '5a000000-0000-4000-8000-000000000004;5a000000-0000-4000-8000-000000000005', '*', 'jperez', 'Documentos societarios', '', now() - interval '1 minute');
