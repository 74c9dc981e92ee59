/*
 * Runs a Windows service that, on a timer, reloads document-manager settings from a settings table
 * into static fields and passes them to Helper.mSendDocument for one processing pass. OnStart
 * creates the timer with its first delay and its period both taken from the FREQUENCY app setting,
 * and OnStop disposes it. Each timer callback first takes a flag with Interlocked, so two passes
 * never run at once. It then copies each recognised Property/Value row into its field, builds the
 * root path, decrypts the report server password and calls the helper. Errors in a pass are logged
 * and not rethrown, and the flag is released in finally, so the next tick runs normally.
 */
using PELTANIX.Common.Utilities;
using PELTANIX.Service.Extensions;
using System;
using System.Configuration;
using System.Data;
using System.ServiceProcess;
using System.Threading;

namespace PELTANIX.VUE.DocumentManager.WindowsService
{
    /// <summary>
    /// The service control manager calls OnStart and OnStop on this ServiceBase subclass. The
    /// constructor only sets up the component container and the service name, and no timer exists
    /// until OnStart runs.
    /// </summary>
    public class DocumentManagerService : ServiceBase
    {
        /// <summary>
        /// These static settings are filled from the settings table on every pass. Only rows that
        /// match a case are assigned, so a field keeps its earlier value when its row is missing
        /// from a later pass.
        /// </summary>
        public static string mStrEmailFrom = "";
        public static string mStrSMTPServer = "";
        public static string mStrEmailBCC = "";
        public static string mStrEmailSubject = "";
        public static string mStrEmailBody = "";
        public static string mStrRootFolderPath = "";
        public static string mStrCanLogErrors = "";
        public static string mStrNoImageText = "";
        public static string mStrCanZipFile = "";
        public static string mStrFTPServerName = "";
        public static string mStrFTPUserName = "";
        public static string mStrFTPPassword = "";
        public static string mStrMailMergeFieldClassName = "";
        /// <summary>
        /// This default stays in use until a DM_BASEURL row overwrites it.
        /// </summary>
        public static string mStrBaseURL = "http://localhost";
        public static string mStringAdobeExePath = string.Empty;
        public static string mStrPDFFitWidth = "";
        public static string mStrPDFAutoSizePdfPage = "";
        public static string mStrPDFPageWidth = "";
        public static string mStrPDFHeaderHeight = "";
        public static string mStrPDFFooterHeight = "";
        public static string mStrPDFFooterWidth = "";
        public static string mStrPDFEmbedFonts = "";
        public static string mStrReportServer = "";
        public static string mStrReportServerUserName = "";
        public static string mStrReportServerPassword = "";
        public static string mStrReportServerDomain = "";
        public static string mStrReportServiceURL = "";
        public static string mStrReportExecServiceURL = "";
        public static string mStrServerReportPath = "";
        public static string mEnableOrganizeFileUpload = string.Empty;
        public static string mOrganizeRootFolderPath = string.Empty;
        public static string mFileTypeNotPDFConversion = string.Empty;
        /// <summary>
        /// This default is appended to the root folder. A DM_SUBFOLDERSPATH row with an empty value
        /// clears it, and the root is then used alone.
        /// </summary>
        public static string mSubFoldersPath = "\\Document Manager\\Docs\\";
        public static string mIsReqSeparateInputTemplates = string.Empty;
        /// <summary>
        /// This stays empty until an ENCRYPTIONKEY row is read. While it is empty, the password is
        /// decrypted with the overload that takes a boolean.
        /// </summary>
        public static string mEncryptionKey = string.Empty;
        /// <summary>
        /// The timer is held in a static field so it stays reachable and is not garbage-collected
        /// while the service runs, and so OnStop can dispose it.
        /// </summary>
        public static Timer oTimer;
        /// <summary>
        /// 1 while a pass runs, so that a timer callback that comes meanwhile does not start a
        /// second pass on the same static fields.
        /// </summary>
        private static int mIsPassRunning = 0;

        private System.ComponentModel.IContainer components = null;

        public DocumentManagerService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            Helper.mWriteToLog("Document Manager Service Started", "TRUE");

            // FREQUENCY is in milliseconds and serves as both the first delay and the period. With
            // the default of 60000, the first pass runs one minute after start and then one runs
            // every minute.
            int dueTime = 60000;

            if (ConfigurationManager.AppSettings["FREQUENCY"] != null)
            {
                // Convert.ToInt32 throws on non-numeric text, and then OnStart fails before any
                // timer exists. A value of 0 starts the first pass at once, and as a period it
                // turns off repeating.
                dueTime = Convert.ToInt32(ConfigurationManager.AppSettings["FREQUENCY"]);
            }

            // The service instance is passed as the state, so the callback's sender parameter is
            // this instance, and it is handed on to Helper.mSendDocument unchanged.
            oTimer = new Timer(mSendDocument, this, dueTime, dueTime);
        }

        protected override void OnStop()
        {
            // This uses the debug flag from the last pass, so if no pass has run yet it gets the
            // empty initial value. OnStart logs with a fixed "TRUE" instead.
            Helper.mWriteToLog("Document Manager Service Stopped", mStrCanLogErrors);
            // The null check covers OnStart having failed before it created the timer. Disposing
            // the timer does not wait for a callback that is already running.
            oTimer?.Dispose();
        }

        /// <summary>
        /// This is the timer callback and runs on a thread-pool thread. Settings are reloaded on
        /// every pass, so changes in the table take effect at the next tick without a restart.
        /// </summary>
        private void mSendDocument(object sender)
        {
            // A pass still running makes this callback skip its turn; the next interval tries again.
            if (Interlocked.CompareExchange(ref mIsPassRunning, 1, 0) != 0)
            {
                return;
            }
            try
            {
                Helper.mWriteToLog("mSendDocument method called", "TRUE");

                // Get System Data for Windows Service
                DataTable dtResult = Helper.GetSystemSettingDataForWindowsService();

                // A null or empty table ends the pass without calling the helper and leaves every
                // field as it was.
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    for (int i = 0; i < dtResult.Rows.Count; i++)
                    {
                        // The property name is upper-cased, so matching ignores case. Rows whose
                        // names match no case are ignored, and when a name appears twice the later
                        // row wins.
                        switch (dtResult.Rows[i]["Property"].ToString().ToUpper())
                        {
                            case "DM_ADOBEEXEPATH":
                                // Each value is read with ToString, so a DBNull value becomes an
                                // empty string and is stored as empty.
                                mStringAdobeExePath = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_EMAILFROM":
                                mStrEmailFrom = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_SMTPSERVER":
                                mStrSMTPServer = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_ROOTFOLDERPATH":
                                mStrRootFolderPath = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_SERVICE_DEBUG":
                                mStrCanLogErrors = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_NOIMAGETEXT":
                                mStrNoImageText = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_CANZIPFILE":
                                mStrCanZipFile = dtResult.Rows[i]["Value"].ToString();
                                break;

                            case "DM_FTPSERVERNAME":
                                mStrFTPServerName = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_FTPUSERNAME":
                                mStrFTPUserName = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_FTPPASSWORD":
                                mStrFTPPassword = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_EMAILBCC":
                                mStrEmailBCC = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_EMAILSUBJECT":
                                mStrEmailSubject = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_EMAILBODY":
                                mStrEmailBody = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_MAILMERGEFIELD":
                                mStrMailMergeFieldClassName = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_BASEURL":
                                mStrBaseURL = dtResult.Rows[i]["Value"].ToString();
                                break;

                            case "DM_PDFFITWIDTH":
                                mStrPDFFitWidth = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_PDFAUTOSIZEPDFPAGE":
                                mStrPDFAutoSizePdfPage = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_PDFPAGEWIDTH":
                                mStrPDFPageWidth = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_PDFHEADERHEIGHT":
                                mStrPDFHeaderHeight = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_PDFFOOTERHEIGHT":
                                mStrPDFFooterHeight = dtResult.Rows[i]["Value"].ToString();
                                break;

                            case "DM_PDFFOOTERWIDTH":
                                mStrPDFFooterWidth = dtResult.Rows[i]["Value"].ToString();
                                break;

                            case "DM_PDFEMBEDFONTS":
                                mStrPDFEmbedFonts = dtResult.Rows[i]["Value"].ToString();
                                break;

                            // The report-server rows use their own prefix but are loaded in the
                            // same loop as the DM rows.
                            case "CSSIGR_SSRS_SERVERREPORTURI":
                                mStrReportServer = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "CSSIGR_SSRS_USERNAME":
                                mStrReportServerUserName = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "CSSIGR_SSRS_PASSWORD":
                                mStrReportServerPassword = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "CSSIGR_SSRS_DOMAIN":
                                mStrReportServerDomain = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "CSSIGR_SSRS_REPORTSERVICEURL":
                                mStrReportServiceURL = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "CSSIGR_SSRS_SERVERREPORTPATH":
                                mStrServerReportPath = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "CSSIGR_SSRS_REPORTEXECSERVICEURL":
                                mStrReportExecServiceURL = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_ENABLEORGANIZEFILEUPLOAD":
                                mEnableOrganizeFileUpload = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_ORGANIZEROOTFOLDERPATH":
                                mOrganizeRootFolderPath = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_FILETYPENOTPDFCONVERSION":
                                mFileTypeNotPDFConversion = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_SUBFOLDERSPATH":
                                mSubFoldersPath = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "DM_ISREQSEPARATEINPUTTEMPLATES":
                                mIsReqSeparateInputTemplates = dtResult.Rows[i]["Value"].ToString();
                                break;
                            case "ENCRYPTIONKEY":
                                mEncryptionKey = dtResult.Rows[i]["Value"].ToString();
                                break;
                        }

                    }

                    // The sub-path is concatenated as it stands. For example, root "D:\Data" and
                    // "\Document Manager\Docs\" give "D:\Data\Document Manager\Docs\". The stored
                    // sub-path has to carry its own separators.
                    // A local, so a root kept from an earlier pass does not get the sub-path twice.
                    string strRootFolderPath = mStrRootFolderPath + ((!string.IsNullOrEmpty(mSubFoldersPath)) ? mSubFoldersPath : string.Empty);

                    // Without an ENCRYPTIONKEY row, the overload taking a boolean is used.
                    // Otherwise the configured key is used. The stored password must have been
                    // encrypted the same way, or Decrypt fails and the pass ends in the catch
                    // block. The field keeps the stored value, so a later pass without the row does
                    // not decrypt the plain text again.
                    string strReportServerPassword;
                    if (string.IsNullOrEmpty(mEncryptionKey))
                    {
                        strReportServerPassword = SecurityHelper.Decrypt(mStrReportServerPassword, true);
                    }
                    else { strReportServerPassword = SecurityHelper.Decrypt(mStrReportServerPassword, mEncryptionKey); }

                    // All arguments are strings passed by position, so their order must match the
                    // helper's parameter order. A swap would still compile and would silently
                    // exchange two settings. The decrypted local password is passed, not the
                    // stored field.
                    Helper.mSendDocument(sender, mStrEmailFrom, mStrSMTPServer, strRootFolderPath, mStrCanLogErrors,
                                            mStrFTPServerName, mStrFTPUserName, mStrFTPPassword, mStrEmailBody, mStrEmailSubject,
                                            mStrEmailBCC, mStrMailMergeFieldClassName, mStrBaseURL, mStringAdobeExePath, mStrPDFFitWidth,
                                            mStrPDFAutoSizePdfPage, mStrPDFPageWidth, mStrPDFHeaderHeight, mStrPDFFooterHeight,
                                            mStrPDFFooterWidth, mStrPDFEmbedFonts, mStrReportServer, mStrReportServerUserName,
                                            strReportServerPassword, mStrReportServerDomain, mStrReportServiceURL,
                                            mStrReportExecServiceURL, mStrServerReportPath, mEnableOrganizeFileUpload,
                                            mOrganizeRootFolderPath, mIsReqSeparateInputTemplates);
                }
            }
            catch (Exception ex)
            {
                // The exception is handled here and not rethrown, so the timer keeps firing at its
                // period and the next pass reloads all settings.
                Helper.StartServiceIfStopped();
                // The debug flag used here is whatever has been read so far. If the failure came
                // before the DM_SERVICE_DEBUG row in this pass, the flag holds the value from an
                // earlier pass.
                Helper.mWriteToLog("Message: " + ex.Message, mStrCanLogErrors);
                Helper.mWriteToLog("Stack Trace: " + ex.StackTrace, mStrCanLogErrors);
                // Only one level of inner exception is logged, and any deeper causes are not
                // written.
                if (ex.InnerException != null)
                {
                    Helper.mWriteToLog("Inner Message: " + ex.InnerException.Message, mStrCanLogErrors);
                    Helper.mWriteToLog("Inner Message Stack: " + ex.InnerException.StackTrace, mStrCanLogErrors);
                }
            }
            finally
            {
                // Releasing the flag in finally means a failed pass, or one that ended with no
                // rows, still lets the next tick run. Using Interlocked.Exchange makes the reset
                // visible to the thread that runs the next callback.
                Interlocked.Exchange(ref mIsPassRunning, 0);
            }
        }

        /// <summary>
        /// The component container is disposed only on explicit disposal and not from a finalizer.
        /// After that, ServiceBase releases its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// This creates the container that Dispose releases and sets ServiceName, before the
        /// service control manager calls OnStart.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
