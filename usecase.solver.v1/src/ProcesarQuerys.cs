/*
 * Runs the tbl_ventas_reportes_detalladaxcentro_costo script with the caller's filters and turns
 * each returned row into a UnidadNegocio. These are assembled into a tree at most three levels
 * deep. Roots are rows whose c_unidad_ref is "000", and children and grandchildren are found by
 * matching c_unidad_ref against the parent's c_unidad. Deeper rows are dropped, and each total is
 * copied as returned, not summed up the tree.
 */
using data.sql.v1.Core;
using data.sql.v1.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace usecase.solver.v1
{
    public class ProcesarQuerys
    {
        /// <summary>
        /// Tree node: c_unidad is the node's own code and c_unidad_ref its parent's code. childrens
        /// is a list, possibly empty, on the first two levels and stays null on third-level nodes.
        /// </summary>
        public class UnidadNegocio
        {
            public string c_unidad { get; set; }
            public string c_unidad_ref { get; set; }
            public string nombre { get; set; }
            public double total { get; set; }
            public List<UnidadNegocio> childrens { get; set; }
        }
        /// <summary>
        /// Each argument is passed straight through as a script parameter; modulo travels as BASE
        /// and c_unidad_negocio as CENTRO_COSTO.
        /// </summary>
        public static List<UnidadNegocio> ProcesarCentroCostoDetallado(string c_empresa, int anio, string c_producto, string c_unidad_negocio, string c_cliente, string c_vendedor, string c_moneda, int mes, int mes_fin, string c_establecimiento, string modulo, string c_caja)
        {
            DataSQL enlaceDB = new DataSQL(new DataConfig.Server());
            DBRequest request_1 = new DBRequest
            {
                items = new List<DBRequest.ItemDBRequest>()
                {
                    new DBRequest.ItemDBRequest() { name = "script", value = "tbl_ventas_reportes_detalladaxcentro_costo" },
                    new DBRequest.ItemDBRequest() { name = "C_EMPRESA", value = c_empresa },
                    new DBRequest.ItemDBRequest() { name = "ANIO", value = anio },
                    new DBRequest.ItemDBRequest() { name = "C_PRODUCTO", value = c_producto },
                    new DBRequest.ItemDBRequest() { name = "CENTRO_COSTO", value = c_unidad_negocio },
                    new DBRequest.ItemDBRequest() { name = "C_CLIENTE", value = c_cliente },
                    new DBRequest.ItemDBRequest() { name = "VENDEDOR", value = c_vendedor },
                    new DBRequest.ItemDBRequest() { name = "MONEDA", value = c_moneda },
                    new DBRequest.ItemDBRequest() { name = "MES", value = mes },
                    new DBRequest.ItemDBRequest() { name = "MES_FIN", value = mes_fin },
                    new DBRequest.ItemDBRequest() { name = "C_ESTABLECIMIENTO", value = c_establecimiento },
                    new DBRequest.ItemDBRequest() { name = "BASE", value = modulo },
                    new DBRequest.ItemDBRequest() { name = "C_CAJA", value = c_caja }
                }
            };

            DBResponse query_1 = enlaceDB.RunQuery(request_1);
            // universe is the flat list of every returned row, in query order, that the tree is
            // built from.
            List<UnidadNegocio> universe = new List<UnidadNegocio>();
            foreach (Dictionary<string, object> row_1 in query_1.result.rows)
            {
                var unidad_negocio = new UnidadNegocio();
                unidad_negocio.c_unidad = row_1["C_UNIDAD_NEGOCIO"].ToString();
                unidad_negocio.c_unidad_ref = row_1["C_UNIDAD_NEGOCIO_REF"].ToString();
                unidad_negocio.nombre = row_1["NOMBRE"].ToString();
                unidad_negocio.total = Convert.ToDouble(row_1["Total"]);
                universe.Add(unidad_negocio);
            }

            // Construcción del árbol
            List<UnidadNegocio> listaUnidadesNegocio = new List<UnidadNegocio>();
            // For example, rows A(ref 000), B(ref A), C(ref B) and D(ref C) yield A with child B
            // with child C. D, and any row whose parent code matches no returned row, never
            // appear.
            foreach (var unidad_negocio_raiz in universe.Where(x => x.c_unidad_ref.Equals("000")).ToList())
            {
                // obtenemos las unidades negocio de primer nivel
                UnidadNegocio unidad_negocio_padre = new UnidadNegocio();
                unidad_negocio_padre.c_unidad = unidad_negocio_raiz.c_unidad;
                unidad_negocio_padre.c_unidad_ref = unidad_negocio_raiz.c_unidad_ref;
                unidad_negocio_padre.nombre = unidad_negocio_raiz.nombre;
                unidad_negocio_padre.total = unidad_negocio_raiz.total;

                // Each level rescans all of universe and copies matches into fresh nodes, so the
                // returned tree shares no objects with universe.
                var unidad_negocio_hijos = universe.Where(u => u.c_unidad_ref == unidad_negocio_padre.c_unidad).Select(u => new { u.c_unidad, u.c_unidad_ref, u.nombre, u.total });
                List<UnidadNegocio> listaHijos = new List<UnidadNegocio>();
                foreach(var unidad_hijo in unidad_negocio_hijos)
                {
                    UnidadNegocio hijo = new UnidadNegocio();
                    hijo.c_unidad = unidad_hijo.c_unidad;
                    hijo.c_unidad_ref = unidad_hijo.c_unidad_ref;
                    hijo.nombre = unidad_hijo.nombre;
                    hijo.total = unidad_hijo.total;
                    List<UnidadNegocio> listaHijo = new List<UnidadNegocio>();
                    var unidad_negocio_hijo = universe.Where(u => u.c_unidad_ref == hijo.c_unidad).Select(u => new { u.c_unidad, u.c_unidad_ref, u.nombre, u.total }) ;
                    foreach (var unidad in unidad_negocio_hijo)
                    {
                        // Grandchildren get no childrens list and are not searched for children of
                        // their own, which caps the depth at three.
                        UnidadNegocio nivel2 = new UnidadNegocio();
                        nivel2.c_unidad = unidad.c_unidad;
                        nivel2.c_unidad_ref = unidad.c_unidad_ref;
                        nivel2.nombre = unidad.nombre;
                        nivel2.total = unidad.total;
                        listaHijo.Add(nivel2);
                    }

                    hijo.childrens = listaHijo;
                    listaHijos.Add(hijo);
                }
                unidad_negocio_padre.childrens = listaHijos;
                listaUnidadesNegocio.Add(unidad_negocio_padre);
            }
            // Roots keep the order in which the script returned them.
            return listaUnidadesNegocio;
        }
    }
}
