/*
 * Exposes a WCF REST service with two operations: a GET of File/{name}/{ext} streams a file from
 * the folder named by the Filepath app setting, and a POST to /Processfile writes the request body
 * to a timestamped ".gz" file in that folder and records it through a stored procedure.
 * Processfile hands the saved path to InsertMELVINIXFileDetails, and any failure there goes to
 * insertIntoErrorLog, which writes to a second stored procedure and swallows its own errors. Both
 * operations share the Filepath setting, and both database methods share the MELVINIXServerString
 * connection string. The remaining helpers turn gzip bytes into plain bytes and XML into tables.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Configuration;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Data.SqlClient;
using System.Xml.Linq;

namespace WELVITIX
{
    [ServiceContract]

    public interface IService1
    {
        [OperationContract]
        [WebGet(UriTemplate = "File/{fileName}/{fileExtension}")]
        Stream DownloadFile(string fileName, string fileExtension);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/Processfile")]
        string Processfile(Stream stream);

        }
        /// <summary>
        /// Service1 holds no fields, so each call works only from its arguments, the request
        /// headers and configuration.
        /// </summary>
        public class Service1 : IService1
        {
          public Stream DownloadFile(string fileName, string fileExtension)
            {


                // The joined name is checked, so a slash or backslash in either segment is
                // rejected before any path is built, because both characters are in the invalid
                // set.
                if (!IsPlainFileName(fileName + "." + fileExtension))
                    throw new ArgumentException("Invalid file name.");

                // The setting is joined to the name with no separator added, so it must end in
                // one; "C:\data\" with "a" and "txt" gives "C:\data\a.txt".
                String Path = ConfigurationManager.AppSettings["Filepath"] + fileName + "." + fileExtension;

                string contentDisposition = "attachment; filename=" + fileName + "." + fileExtension;
                WebOperationContext.Current.OutgoingResponse.Headers["Content-Disposition"] = contentDisposition;

                WebOperationContext.Current.OutgoingResponse.ContentType = "application/octet-stream";

                // WCF writes the returned stream as the response body and closes it afterwards;
                // the headers set above go out with it.
                return File.OpenRead(Path);
            }

            


           

            public string file(string f)
            {
                return f;
            }

            private static bool IsPlainFileName(string name)
            {
                return !string.IsNullOrEmpty(name)
                    && name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0;
            }

            /// <summary>
            /// Splitting on every invalid character and joining with "_" puts one underscore in
            /// place of each such character, so "a/b:c.txt" becomes "a_b_c.txt".
            /// </summary>
            private static string ToPlainFileName(string name)
            {
                return string.Join("_", name.Split(System.IO.Path.GetInvalidFileNameChars()));
            }


            public string Processfile(Stream stream)
            {
                string fname = ToPlainFileName(Convert.ToString( WebOperationContext.Current.IncomingRequest.Headers["Filename"]));

                // The stamp uses a 24-hour clock with minute precision, so "report.gz" at 3:07 PM
                // on 5 Jan 2024 gives "report_gz01_05_2024_15_07"; a second upload of the same
                // name in that minute overwrites the first.
                string modname = fname.Replace(".", "_") + System.DateTime.Now.ToString("MM-dd-yyyy HH:mm").Replace(":", "_").Replace("-", "_").Replace(" ", "_");
                // The ".gz" suffix is added whatever the body holds, and the body is stored
                // exactly as it is read.
                string Path = ConfigurationManager.AppSettings["Filepath"] + modname + ".gz";
                byte[] buffer;

                using (FileStream fs = new FileStream(Path, FileMode.Create, FileAccess.ReadWrite))
                {
                    int numBytesRead;
                    // The loop copies 1,000,000-byte chunks until Read returns 0 at the end of the
                    // body, and it writes only the count read, because a chunk may be short.
                    buffer = new byte[1000000];
                    while ((numBytesRead = stream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        fs.Write(buffer, 0, numBytesRead);
                    }
                }
                // Logging runs after the using block has closed the file, and its failures are
                // caught inside the call, so the caller still gets the success message.
                InsertMELVINIXFileDetails(Path, fname);

                return "File Uploaded Successfully. Thank You..!"; 
            }

            /// <summary>
            /// The whole gzip input is inflated into memory in 4096-byte reads, so the result's
            /// size is limited only by available memory.
            /// </summary>
            public static byte[] Decompress(byte[] input)
            {
                using (var gZipStream = new GZipStream(new MemoryStream(input), CompressionMode.Decompress))
                {
                    var buffer = new byte[4096];
                    using (var output = new MemoryStream())
                    {
                        int n;
                        do
                        {
                            n = gZipStream.Read(buffer, 0, buffer.Length);
                            if (n > 0)
                            {
                                output.Write(buffer, 0, n);
                            }
                        } while (n > 0);

                        // ToArray returns only the bytes written, not the stream's spare capacity.
                        return output.ToArray();
                    }
                }
            }

            private void ConvertXMLToDT(string myXML)
            {
                DataSet dsContent=new DataSet();
                
                using (StringReader stringReader = new StringReader(myXML))
                {
                    dsContent.ReadXml(stringReader, XmlReadMode.Fragment);                    
                }
                // Tables[0] throws if the XML yields no table.
                DataTable dtContent = dsContent.Tables[0];
            }

            public DataTable XElementToDataTable(XElement x)
            {              
                DataTable dt = new DataTable();
                
                // First throws when x has no child elements, and a repeated child name makes
                // Columns.Add throw a duplicate-name exception.
                var root = x.Descendants().First();
                foreach (XElement xe in root.Descendants())
                    dt.Columns.Add(new DataColumn(xe.Name.ToString(), typeof(string)));

                // Rows are every descendant of x sharing the first element's name, so
                // <r><row><a/><b/></row><row>…</row></r> gives columns a and b and one row per row
                // element.
                var rows = x.Descendants(root.Name.ToString());
                foreach (XElement xe in rows)
                {
                    DataRow dr = dt.NewRow();
                    foreach (XElement xe2 in xe.Descendants())
                        dr[xe2.Name.ToString()] = xe2.Value;
                    dt.Rows.Add(dr);
                }
                return dt;
            }
            
            public void InsertMELVINIXFileDetails(string FilePath, string FileName)
            {
                // Throws before the try if the MELVINIXServerString connection string is absent.
                using (SqlConnection sqlConn = new SqlConnection(Convert.ToString(
                    System.Configuration.ConfigurationManager.ConnectionStrings["MELVINIXServerString"].ConnectionString)))
                {
                    try
                    {
                        SqlCommand sqlCmd = new SqlCommand("usp_MELVINIXFileLog", sqlConn);
                        sqlCmd.CommandType = CommandType.StoredProcedure;
                        sqlCmd.Parameters.Add(new SqlParameter("@Results", "InsertMELVINIXFileLog"));
                        sqlCmd.Parameters.Add(new SqlParameter("@FilePath", FilePath));
                        sqlCmd.Parameters.Add(new SqlParameter("@FileName", FileName));
                        // The connection opens only after the command is built, and the using
                        // block closes it whether or not the call succeeds.
                        sqlConn.Open();
                        sqlCmd.ExecuteNonQuery();
                    }


                    catch (Exception ex)
                    {
                        // The failure is recorded and not rethrown.
                        insertIntoErrorLog(ex.Message, ex.StackTrace,
                            "MELVINIXFileLoadLog.InsertMELVINIXFileLog Failed;");
                    }
                }

            }
            /// <summary>
            /// A missing connection string throws here before the try, but every failure inside the
            /// try is swallowed.
            /// </summary>
            public static void insertIntoErrorLog(string ErrorMessage, string StackTrace, string Remarks)
            {
                using (SqlConnection conn = new SqlConnection(Convert.ToString(System.Configuration.ConfigurationManager.ConnectionStrings["MELVINIXServerString"].ConnectionString)))
                {
                    try
                    {
                        SqlCommand cmd = new SqlCommand();
                        cmd.Connection = conn;
                        cmd.CommandText = "sp_ErrorLog";
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add(new SqlParameter("@RESULT", "InsertIntoErrorLog"));
                        cmd.Parameters.Add(new SqlParameter("@ErrorMessage", ErrorMessage));
                        cmd.Parameters.Add(new SqlParameter("@ErrorStackTrace", StackTrace));
                        cmd.Parameters.Add(new SqlParameter("@Remarks", Remarks));
                        conn.Open();
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception)
                    {
                        // Closing here happens anyway when the using block disposes the
                        // connection.
                        if (conn != null)
                            conn.Close();
                    }
                }
            }
        }
    
}
