/*
 * Static methods that each open their own DataSQL and run one UPDATE on the auditoria.CHECKLIST
 * row matching C_CHECKLIST. SetTotal sets TOTAL and resets AVANCE to zero, and SetStep then raises
 * AVANCE by one or by a count.
 */
using global.helper;
using System;

using data.sql.v1.DB;
using data.sql.v1;

using System.Xml.Serialization;
using data.sql.v1.Core;

namespace usecase.auditoriat.v1
{
    public class CheckListAuditoria
    {
        private static string Quote(string value)
        {
            // Doubling single quotes keeps the value inside its SQL literal, so O'Brien becomes
            // O''Brien; null passes through as null.
            return value == null ? null : value.Replace("'", "''");
        }
        public static void SetStatus(string checklist,string status)
        {
            DataSQL ado = new DataSQL(new DataConfig.Server(""));
            ado.RunQuery(string.Format("UPDATE auditoria.CHECKLIST SET IND_ESTADO='{1}' WHERE C_CHECKLIST='{0}'", Quote(checklist), Quote(status)));
        }
        public static void SetTotal(string checklist,int total)
        {
            DataSQL ado = new DataSQL(new DataConfig.Server(""));
            ado.RunQuery(string.Format("UPDATE auditoria.CHECKLIST SET TOTAL={1},AVANCE=0 WHERE C_CHECKLIST='{0}'", Quote(checklist),total));
        }
        public static void SetStep(string checklist)
        {
            DataSQL ado = new DataSQL(new DataConfig.Server(""));
            ado.RunQuery(string.Format("UPDATE auditoria.CHECKLIST SET AVANCE=AVANCE+1 WHERE C_CHECKLIST='{0}'", Quote(checklist)));
        }
        public static void SetStep(string checklist,int count)
        {
            DataSQL ado = new DataSQL(new DataConfig.Server(""));
            // The count is formatted unquoted, so -2 gives AVANCE+-2 and lowers the progress.
            ado.RunQuery(string.Format("UPDATE auditoria.CHECKLIST SET AVANCE=AVANCE+{1} WHERE C_CHECKLIST='{0}'", Quote(checklist) ,count));
        }
    }
}
