using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace WELVITIX.Tests
{
    public class ServiceTests
    {
        const string Url = "http://127.0.0.1:8080/Service1.svc/";
        /// <summary>
        /// File names are appended straight onto this setting, so the Filepath value must end with
        /// a path separator.
        /// </summary>
        static readonly string Folder = ConfigurationManager.AppSettings["Filepath"];

        /// <summary>
        /// The rows that the SQL Server stand-in stores while action runs.
        /// </summary>
        static string[] NewRows(Action action)
        {
            string file = ConfigurationManager.AppSettings["Rows"];
            // A missing rows file counts as zero lines. After the action the file must exist, or
            // File.ReadAllLines throws.
            int count = File.Exists(file) ? File.ReadAllLines(file).Length : 0;
            action();
            return File.ReadAllLines(file).Skip(count).ToArray();
        }

        static byte[] Gzip(byte[] data)
        {
            var output = new MemoryStream();
            // The GZipStream must be disposed before ToArray so that its last block and trailer
            // reach output.
            using (var gzip = new GZipStream(output, CompressionMode.Compress))
                gzip.Write(data, 0, data.Length);
            return output.ToArray();
        }

        [Fact]
        public void DownloadSendsStoredFile()
        {
            string name = Guid.NewGuid().ToString("N");
            byte[] data = { 0, 10, 13, 255 };
            File.WriteAllBytes(Folder + name + ".bin", data);
            using (var client = new WebClient())
            {
                Assert.Equal(data, client.DownloadData(Url + "File/" + name + "/bin"));
                Assert.Equal("application/octet-stream", client.ResponseHeaders["Content-Type"]);
                Assert.Equal("attachment; filename=" + name + ".bin", client.ResponseHeaders["Content-Disposition"]);
                // A name with no stored file must make the server answer with an error status,
                // which WebClient raises as a WebException.
                Assert.Throws<WebException>(() => client.DownloadData(Url + "File/missing" + name + "/bin"));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UploadStoresBodyAndLogsIt(bool gzip)
        {
            string name = Guid.NewGuid().ToString("N") + ".txt";
            byte[] body = { 1, 2, 3, 0, 255 };
            // The stored upload is expected at the uploaded name with dots turned to underscores,
            // followed by a minute stamp and .gz.
            string prefix = Folder + name.Replace(".", "_");
            string before = DateTime.Now.ToString("MM_dd_yyyy_HH_mm");
            string reply = null;
            string[] rows = NewRows(() =>
            {
                using (var client = new WebClient())
                {
                    client.Headers["Filename"] = name;
                    client.Headers["Content-Type"] = "application/octet-stream";
                    if (gzip)
                        client.Headers["Content-Encoding"] = "gzip";
                    reply = Encoding.UTF8.GetString(client.UploadData(Url + "Processfile", gzip ? Gzip(body) : body));
                }
            });
            string after = DateTime.Now.ToString("MM_dd_yyyy_HH_mm");

            Assert.Equal("File Uploaded Successfully. Thank You..!", XElement.Parse(reply).Value);
            // The stamp is taken before and after the upload, because the minute may change during
            // the request. In that case only the later name exists.
            string stored = File.Exists(prefix + before + ".gz") ? prefix + before + ".gz" : prefix + after + ".gz";
            Assert.Equal(body, File.ReadAllBytes(stored));
            Assert.Equal("usp_MELVINIXFileLog\t@Results=InsertMELVINIXFileLog\t@FilePath=" + stored + "\t@FileName=" + name, rows.Single());
        }

        [Fact]
        public void ErrorLogStoresRow()
        {
            string[] rows = NewRows(() => Service1.insertIntoErrorLog("message", "at A\n", "remarks"));
            Assert.Equal("sp_ErrorLog\t@RESULT=InsertIntoErrorLog\t@ErrorMessage=message\t@ErrorStackTrace=at A\\n\t@Remarks=remarks", rows.Single());
        }

        [Fact]
        public void FailedFileLogStoresErrorRowInstead()
        {
            string[] rows = NewRows(() => new Service1().InsertMELVINIXFileDetails("/tmp/a.gz", null));
            Assert.StartsWith("sp_ErrorLog\t@RESULT=InsertIntoErrorLog\t@ErrorMessage=Procedure or function 'usp_MELVINIXFileLog' expects parameter '@FileName', which was not supplied.", rows.Single());
            Assert.EndsWith("\t@Remarks=MELVINIXFileLoadLog.InsertMELVINIXFileLog Failed;", rows.Single());
        }

        [Fact]
        public void XElementToDataTableMakesRowOfEachElement()
        {
            DataTable table = new Service1().XElementToDataTable(XElement.Parse("<rows><row><a>1</a><b>2</b></row><row><a>3</a><b>4</b></row></rows>"));
            Assert.Equal(new[] { "a", "b" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // Cell values come back as strings, read row by row in document order.
            Assert.Equal(new object[] { "1", "2", "3", "4" }, table.Rows.Cast<DataRow>().SelectMany(r => r.ItemArray));
        }

        [Fact]
        public void DecompressUnwrapsGzip()
        {
            byte[] data = Encoding.UTF8.GetBytes("gzip data");
            Assert.Equal(data, Service1.Decompress(Gzip(data)));
        }
    }
}
