/*
 * Unpacks a base64 zip returned by the service, extracts its files into a folder, and maps the
 * response code of its first XML entry to an Estado. A code of '0' gives 3, codes 2000 to 3999
 * give 2, and any other code gives 1. An empty input returns Estado 1 without touching the disk.
 */
namespace usecase.sunat.services
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Xml;

    public class CDR
    {
        public static ResultSendBill ExtractFromBase64(string base64Zip, string pathToExtract)
        {
            ResultSendBill resultSendBill = new ResultSendBill();

            if (base64Zip.Length == 0)
            {
                resultSendBill.Estado = 1;
                resultSendBill.PathXML = "";
                resultSendBill.ResponseText = "El CDR no ha devuelto una respuesta válida, el comprobante puede seguir en proceso.";
                
                return resultSendBill;
            }

            string filenameXml = "";
            // The temporary zip is named from the first 15 characters of the base64 text plus
            // '.zip' and is placed in pathToExtract.
            string filename = Path.Combine(pathToExtract, base64Zip.Substring(0, 15) + ".zip");

            if (!Directory.Exists(Path.GetDirectoryName(filename)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filename));
            }

            File.WriteAllBytes(filename, Convert.FromBase64String(base64Zip));

            XmlDocument xmlDoc = new XmlDocument();
            using (ZipArchive archive = ZipFile.OpenRead(filename))
            {
                // Takes the first entry whose full name ends in '.xml' in any letter case; Name
                // drops any folder part inside the archive.
                filenameXml = archive.Entries.FirstOrDefault(item => item.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).Name;
                Stream stream = archive.Entries.FirstOrDefault(item => item.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).Open();
                xmlDoc.Load(stream);
            }

            string filenameOfXmlExtracted = Path.Combine(pathToExtract, filenameXml);
            // ExtractToDirectory without an overwrite flag throws IOException when a target file
            // already exists, so an earlier copy of this XML is deleted first.
            if (File.Exists(filenameOfXmlExtracted))
            {
                File.Delete(filenameOfXmlExtracted);
            }

            ZipFile.ExtractToDirectory(filename, pathToExtract);
            File.Delete(filename);

            string codigo = "-1";
            // The lookup matches the qualified name, so the CDR must use the cbc prefix; with no
            // match codigo stays '-1' and takes the rejection branch.
            if (xmlDoc.GetElementsByTagName("cbc:ResponseCode").Item(0) != null)
            {
                codigo = xmlDoc.GetElementsByTagName("cbc:ResponseCode").Item(0).InnerText;
            }

            if (codigo.Equals("0"))  //Aceptado
            {
                resultSendBill.Estado = 3;
                resultSendBill.PathXML = Path.Combine(pathToExtract, filenameXml);
                resultSendBill.ResponseText = "CDR Aprobado " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                
                return resultSendBill;
            }
            else
            {
                var description = xmlDoc.GetElementsByTagName("cbc:Description").Item(0).InnerText;
                var note = "";
                var result = "";

                // Each note gets a trailing comma: notes A and B give 'A,B,', and the text becomes
                // 'code|description|A,B,'.
                foreach (XmlNode item in xmlDoc.GetElementsByTagName("cbc:Note"))
                {
                    note = note + item.InnerText + ",";
                }

                result = string.Format("{0}|{1}", codigo, description);
                if (note != "")
                {
                    result = string.Format("{0}|{1}|{2}", codigo, description, note);
                }

                resultSendBill.Estado = 1;
                resultSendBill.PathXML = Path.Combine(pathToExtract, filenameXml);
                resultSendBill.ResponseText = result;

                // For example, '2500' gives Estado 2, while '4000' or '-1' keep Estado 1.
                if (Convert.ToInt32(codigo) >= 2000 && Convert.ToInt32(codigo) <= 3999)
                {
                    resultSendBill.Estado = 2;
                }

                return resultSendBill;
            }
        }
    }
}
