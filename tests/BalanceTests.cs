/*
 * Checks the balance integration use case against the shared test database. Each test first resets
 * rows of balance.INTEGRACION and PACIENTE_TRIAJE with Db.Run. It then calls ProcesarInformacion,
 * either for one reading ID or through its pending-readings job, and reads the outcome back with
 * Db.Rows. A reading set to 'P' is picked up and leaves a triage row plus a state and observation
 * on its integration row. The one that fails in the job test is left with 'E' and the exception
 * text.
 */
using System;
using usecase.balance.v1;
using Xunit;

namespace tests
{
    public class BalanceTests
    {
        [Fact]
        public void ReadingBecomesATriageRowOfThePatientFoundByIdRef()
        {
            // Setting IND_ESTADO back to 'P' and deleting any earlier triage row makes the test
            // repeatable, so the [0] lookup below can only see the row this run created.
            Db.Run("UPDATE balance.INTEGRACION SET IND_ESTADO = 'P' WHERE ID = 1; DELETE FROM PACIENTE_TRIAJE WHERE ID_REF = '1'");

            ProcesarInformacion.ProcesarInformacionPorId("1");

            var row = Db.Rows("SELECT * FROM PACIENTE_TRIAJE WHERE ID_REF = '1'")[0];
            // All thirteen columns are joined with spaces so that one comparison checks several
            // things at once: the patient match, the device model and serial, and every parsed
            // measurement. A database null would show as an empty gap, since DBNull turns into an
            // empty string.
            Assert.Equal("1 TBF4 1234 10/12/2026 08:15:30 72.50 170 120 80 72 23.5 35 M 36.5", string.Join(" ", row["ID_PACIENTE"], row["MODELO"], row["SERIE"], row["FECHA_HORA"], row["PESO"], row["ESTATURA"],
                row["PRESION_SISTOLICA"], row["PRESION_DIASTOLICA"], row["PULSACION_POR_MINUTO"], row["INDICE_GRASA"], row["EDAD"], row["SEXO"], row["TEMPERATURA"]));
            // The Values of the two selected columns come in select order, so '*' is the state
            // left by a successful reading.
            Assert.Equal("* Procesado correctamente", string.Join(" ", Db.Rows("SELECT IND_ESTADO, OBSERVACIONES FROM balance.INTEGRACION WHERE ID = 1")[0].Values));
        }

        [Fact]
        public void JobProcessesEachPendingReadingAndRegistersNewPatients()
        {
            // Keeping only readings 1 to 5, marking them all pending and removing other triage
            // rows and patients gives the job a known set. Two readings match existing patients,
            // two must register new ones, and one fails.
            Db.Run("DELETE FROM balance.INTEGRACION WHERE ID > 5; UPDATE balance.INTEGRACION SET IND_ESTADO = 'P'; DELETE FROM PACIENTE_TRIAJE; DELETE FROM balance.PACIENTE WHERE ID_REF NOT IN ('1', '900')");

            // The job returns 5, the number of pending readings it went through, which includes
            // the one that ends in error.
            Assert.Equal(5, ProcesarInformacion.Jobs.JobValidarPendientes());

            // Reading 1 finds its patient by ID_REF, reading 2 by the document (the patient of ID_REF 900).
            Assert.Equal("1 900", string.Join(" ", Db.Rows("SELECT p.ID_REF FROM PACIENTE_TRIAJE t JOIN balance.PACIENTE p ON p.ID_PACIENTE = t.ID_PACIENTE WHERE t.ID_REF IN ('1', '2') ORDER BY t.ID_REF").ConvertAll(x => x["ID_REF"])));
            // Patients for readings 3 and 4 were created from the readings themselves. The second
            // has document type CE and empty name columns, which is where the trailing spaces come
            // from.
            Assert.Equal("DNI 45678912 JUAN CARLOS PEREZ ROJAS|CE 001234567   ", string.Join("|", Db.Rows("SELECT TIPO_DOCUMENTO, NRO_DOCUMENTO, NOMBRES, APE_PATERNO, APE_MATERNO FROM balance.PACIENTE WHERE ID_REF IN ('3', '4') ORDER BY ID_REF").ConvertAll(x => string.Join(" ", x.Values))));
            // Reading 5 holds a date that does not parse, so its state becomes 'E' and the parse
            // exception's message is stored as the observation.
            Assert.Equal("E String was not recognized as a valid DateTime.", string.Join(" ", Db.Rows("SELECT IND_ESTADO, OBSERVACIONES FROM balance.INTEGRACION WHERE ID = 5")[0].Values));
            // Four triage rows means readings 1 to 4 each produced one and the failed reading
            // produced none.
            Assert.Equal(4L, Db.Value("SELECT count(*) FROM PACIENTE_TRIAJE"));
        }

        [Fact]
        public void DocumentIsDecodedFromItsHexPairs()
        {
            // HexadecimalDecimal reads a two-digit hex pair: 0x4E is 78.
            Assert.Equal(78, ProcesarInformacion.HexadecimalDecimal("4E"));
            // Lowercase digits are not accepted and give -1 instead of 78.
            Assert.Equal(-1, ProcesarInformacion.HexadecimalDecimal("4e"));
            // 0x3A is 58, and 58 - 2 - 50 = 6, so this pins the value of that pair.
            Assert.Equal(6, ProcesarInformacion.HexadecimalDecimal("3A") - 2 - 50);
            // The whole reading string goes in, not just its document pairs. The result is the
            // document as plain digits, the same number the job test expects for a registered
            // patient.
            Assert.Equal("45678912", ProcesarInformacion.TransformarHexadecimalDocumento("TBF410S12345674E36383A3C3E40393B"));
            // Another type reads 6 pairs, and a pair above 9 adds two digits.
            Assert.Equal("001234567", ProcesarInformacion.TransformarHexadecimalDocumento("TBF410S12345674A323340576E3E0000"));
        }

        [Fact]
        public void ReadingTooShortForAFieldLeavesItAndTheRestEmpty()
        {
            // Reading 90 has an empty ID_REF and content that stops partway through. Deleting
            // first lets both the insert and the triage lookup repeat.
            Db.Run("DELETE FROM balance.INTEGRACION WHERE ID = 90; DELETE FROM PACIENTE_TRIAJE WHERE ID_REF = '90'; INSERT INTO balance.INTEGRACION (ID, ID_REF, CONTENIDO) VALUES (90, '', 'TBF410S12345674E363436383A3C3E4010/12/26')");

            // Processing by ID works on this one reading regardless of the job's pending filter.
            ProcesarInformacion.ProcesarInformacionPorId("90");

            var row = Db.Rows("SELECT ID_PACIENTE, MODELO, SERIE, FECHA_HORA, PESO, TEMPERATURA FROM PACIENTE_TRIAJE WHERE ID_REF = '90'")[0];
            Assert.Equal("TBF4 1234", $"{row["MODELO"]} {row["SERIE"]}");
            // Model and serial still come from the start of the content, while the patient, date,
            // weight and temperature are all stored as database nulls.
            Assert.All(new[] { "ID_PACIENTE", "FECHA_HORA", "PESO", "TEMPERATURA" }, x => Assert.Equal(DBNull.Value, row[x]));
        }
    }
}
