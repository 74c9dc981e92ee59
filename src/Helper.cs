using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.ServiceProcess;
using Npgsql;

namespace PELTANIX.Service.Extensions
{
    /// <summary>
    /// Logging, settings, service control and the sending pass used by DocumentManagerService.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Appends a time-stamped line to DocumentManagerService.log in the service's base
        /// directory when canLog is "TRUE" (case ignored); otherwise writes nothing.
        /// </summary>
        public static void mWriteToLog(string message, string canLog)
        {
            if (string.Equals(canLog, "TRUE", StringComparison.OrdinalIgnoreCase))
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DocumentManagerService.log"),
                                   DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
        }

        /// <summary>
        /// Every row of the settings table, as columns Property and Value.
        /// </summary>
        public static DataTable GetSystemSettingDataForWindowsService()
        {
            return GetDataTable("SELECT Property, Value FROM SystemSetting");
        }

        /// <summary>
        /// Starts the service named by appSettings SERVICENAME when it is stopped. It runs inside
        /// the service's catch block, so it logs its own failures instead of throwing them.
        /// </summary>
        public static void StartServiceIfStopped()
        {
            try
            {
                using (ServiceController oController = new ServiceController(ConfigurationManager.AppSettings["SERVICENAME"]))
                {
                    if (oController.Status == ServiceControllerStatus.Stopped)
                    {
                        oController.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                mWriteToLog("StartServiceIfStopped failed: " + ex.Message, "TRUE");
            }
        }

        /// <summary>
        /// Sends every document not yet sent, in DocumentID order: by mail to its EmailTo when set,
        /// and by FTP when an FTP server is set; then marks it sent. A failure is not caught here,
        /// so it ends the pass and the document stays unsent for the next pass.
        /// </summary>
        public static void mSendDocument(object sender, string strEmailFrom, string strSMTPServer, string strRootFolderPath, string strCanLogErrors,
                                         string strFTPServerName, string strFTPUserName, string strFTPPassword, string strEmailBody, string strEmailSubject,
                                         string strEmailBCC, string strMailMergeFieldClassName, string strBaseURL, string strAdobeExePath, string strPDFFitWidth,
                                         string strPDFAutoSizePdfPage, string strPDFPageWidth, string strPDFHeaderHeight, string strPDFFooterHeight,
                                         string strPDFFooterWidth, string strPDFEmbedFonts, string strReportServer, string strReportServerUserName,
                                         string strReportServerPassword, string strReportServerDomain, string strReportServiceURL,
                                         string strReportExecServiceURL, string strServerReportPath, string strEnableOrganizeFileUpload,
                                         string strOrganizeRootFolderPath, string strIsReqSeparateInputTemplates)
        {
            DataTable dtDocuments = GetDataTable("SELECT DocumentID, FileName, EmailTo FROM Document WHERE NOT IsSent ORDER BY DocumentID");

            foreach (DataRow drDocument in dtDocuments.Rows)
            {
                string strFilePath = strRootFolderPath + drDocument["FileName"].ToString();
                string strEmailTo = drDocument["EmailTo"].ToString();

                if (!string.IsNullOrEmpty(strEmailTo))
                {
                    using (MailMessage oMail = new MailMessage(strEmailFrom, strEmailTo, strEmailSubject, strEmailBody))
                    using (SmtpClient oSmtpClient = new SmtpClient(strSMTPServer))
                    {
                        if (!string.IsNullOrEmpty(strEmailBCC))
                        {
                            oMail.Bcc.Add(strEmailBCC);
                        }
                        oMail.Attachments.Add(new Attachment(strFilePath));
                        oSmtpClient.Send(oMail);
                    }
                }

                if (!string.IsNullOrEmpty(strFTPServerName))
                {
                    FtpWebRequest oRequest = (FtpWebRequest)WebRequest.Create("ftp://" + strFTPServerName + "/" + Path.GetFileName(strFilePath));
                    oRequest.Method = WebRequestMethods.Ftp.UploadFile;
                    oRequest.Credentials = new NetworkCredential(strFTPUserName, strFTPPassword);
                    byte[] arrFile = File.ReadAllBytes(strFilePath);
                    using (Stream oStream = oRequest.GetRequestStream())
                    {
                        oStream.Write(arrFile, 0, arrFile.Length);
                    }
                    oRequest.GetResponse().Close();
                }

                using (NpgsqlConnection oConnection = new NpgsqlConnection(ConnectionString))
                using (NpgsqlCommand oCommand = new NpgsqlCommand("UPDATE Document SET IsSent = TRUE WHERE DocumentID = @DocumentID", oConnection))
                {
                    oCommand.Parameters.AddWithValue("DocumentID", drDocument["DocumentID"]);
                    oConnection.Open();
                    oCommand.ExecuteNonQuery();
                }
                mWriteToLog("Document " + drDocument["DocumentID"] + " sent", strCanLogErrors);
            }
        }

        private static string ConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["DocumentManager"].ConnectionString; }
        }

        private static DataTable GetDataTable(string strQuery)
        {
            DataTable dtResult = new DataTable();
            using (NpgsqlDataAdapter oAdapter = new NpgsqlDataAdapter(strQuery, ConnectionString))
            {
                oAdapter.Fill(dtResult);
            }
            return dtResult;
        }
    }
}
