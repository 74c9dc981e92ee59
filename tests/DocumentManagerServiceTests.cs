/*
 * Runs the service's non-public methods by reflection against a PostgreSQL test database, then
 * checks the log file and the folders where the test SMTP and FTP servers store what they receive.
 * Each test starts from an empty log, settings table and document table, which the constructor
 * clears. The tests share the static timer on DocumentManagerService and the fixed mail and FTP
 * folders, so run-unique names keep one run's mails and files apart from another's.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Npgsql;
using Xunit;

namespace PELTANIX.VUE.DocumentManager.WindowsService.Tests
{
    /// <summary>
    /// Drives the service's own OnStart, OnStop and timer pass against the test database and the
    /// SMTP and FTP servers that scripts/services starts.
    /// </summary>
    public class DocumentManagerServiceTests
    {
        const string MailFolder = "/var/lib/documentmanager/mail/new";
        const string FtpFolder = "/var/lib/documentmanager/ftp";
        /// <summary>
        /// The same path Helper.mWriteToLog appends to, so every assertion on the log reads what
        /// the service wrote.
        /// </summary>
        static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DocumentManagerService.log");

        readonly DocumentManagerService oService = new DocumentManagerService();

        /// <summary>
        /// xUnit builds a new instance for each test, so this clearing runs before every test and
        /// oService is fresh each time.
        /// </summary>
        public DocumentManagerServiceTests()
        {
            File.Delete(LogPath);
            Execute("DELETE FROM SystemSetting; DELETE FROM Document");
        }

        [Fact]
        public void OnStartLogsAndItsTimerRunsAPass()
        {
            Call("OnStart", new object[] { new string[0] });
            // Gives the timer time to fire; the assertion on "mSendDocument method called" depends
            // on a pass starting within this wait.
            Thread.Sleep(2500);
            using (ManualResetEvent oDone = new ManualResetEvent(false))
            {
                // Timer.Dispose(WaitHandle) signals only after queued callbacks finish, so the log
                // is complete before it is read.
                DocumentManagerService.oTimer.Dispose(oDone);
                oDone.WaitOne();
            }

            string strLog = File.ReadAllText(LogPath);
            Assert.Contains("Document Manager Service Started", strLog);
            Assert.Contains("mSendDocument method called", strLog);
        }

        [Fact]
        public void ATimerCallbackThatComesWhileAPassRunsDoesNotStartASecondPass()
        {
            Thread oFirstPass = new Thread(() => Call("mSendDocument", oService));
            using (NpgsqlConnection oConnection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["DocumentManager"].ConnectionString))
            {
                // The first pass waits for the settings table while this transaction locks it.
                oConnection.Open();
                NpgsqlTransaction oTransaction = oConnection.BeginTransaction();
                // LOCK TABLE takes its strongest mode by default, so the first pass's read of
                // SystemSetting blocks until the commit below.
                new NpgsqlCommand("LOCK TABLE SystemSetting", oConnection, oTransaction).ExecuteNonQuery();
                oFirstPass.Start();
                // An ungranted row in pg_locks shows the first pass is now waiting, so the second
                // pass surely starts while the first is in progress.
                while (Convert.ToInt64(Query("SELECT COUNT(*) FROM pg_locks WHERE NOT granted")) == 0)
                {
                    Thread.Sleep(50);
                }
                Thread oSecondPass = new Thread(() => Call("mSendDocument", oService));
                oSecondPass.Start();
                // Lets the second pass reach the service while the first is still blocked; after
                // the commit both threads can finish.
                Thread.Sleep(1000);
                oTransaction.Commit();
                oSecondPass.Join();
            }
            oFirstPass.Join();

            string[] arrLines = File.ReadAllLines(LogPath);
            Assert.Single(arrLines, strLine => strLine.EndsWith("mSendDocument method called"));
        }

        [Fact]
        public void APassWhosePasswordFailsToDecryptEndsInTheCatchBlock()
        {
            // The password is encrypted with App.config's SecurityKey, not with ENCRYPTIONKEY.
            AddSettings("DM_SERVICE_DEBUG", "TRUE", "ENCRYPTIONKEY", "AnotherKey", "CSSIGR_SSRS_PASSWORD", "Woqxcnev2CE=");

            // The assertions expect the decrypt failure to reach the service's catch block, which
            // logs both a message line and a stack-trace line.
            Call("mSendDocument", oService);

            string strLog = File.ReadAllText(LogPath);
            Assert.Contains("Message: ", strLog);
            Assert.Contains("Stack Trace: ", strLog);
        }

        [Fact]
        public void OnStopWritesNothingWhenDebugIsNotTrue()
        {
            AddSettings("DM_SERVICE_DEBUG", "FALSE");
            Call("mSendDocument", oService);
            // Removing the log after the pass leaves only OnStop able to recreate it.
            File.Delete(LogPath);

            Call("OnStop");

            Assert.False(File.Exists(LogPath));
        }

        [Fact]
        public void APassSendsTheQueuedDocumentsByMailAndFtpAndStopsAtAMissingFile()
        {
            // The mail folder accumulates across runs, so the run id in subject, recipients and
            // file names picks out only this run's output.
            string strRun = Guid.NewGuid().ToString("N");
            string strRoot = Path.Combine(Path.GetTempPath(), strRun);
            Directory.CreateDirectory(strRoot + "/Docs");
            File.WriteAllText(strRoot + "/Docs/" + strRun + "-1.txt", "first");
            File.WriteAllText(strRoot + "/Docs/" + strRun + "-2.txt", "second");
            AddSettings("dm_emailfrom", "sender@localhost", "dm_smtpserver", "127.0.0.1", "dm_rootfolderpath", strRoot,
                        "dm_subfolderspath", "/Docs/", "dm_service_debug", "TRUE", "dm_ftpservername", "127.0.0.1:2121",
                        "dm_ftpusername", "documentmanager", "dm_ftppassword", "documentmanager",
                        "dm_emailbcc", "bcc-" + strRun + "@localhost", "dm_emailsubject", "Subject " + strRun,
                        "dm_emailbody", "Body", "cssigr_ssrs_password", "");
            // The third row has no EmailTo and no file on disk; in Helper's order, mail is skipped
            // and the FTP step's file read throws before the row is marked sent.
            Execute("INSERT INTO Document (FileName, EmailTo) VALUES (@p0, @p1), (@p2, @p3), (@p4, NULL)",
                    strRun + "-1.txt", "one-" + strRun + "@localhost, two-" + strRun + "@localhost",
                    strRun + "-2.txt", "three-" + strRun + "@localhost", strRun + "-missing.txt");

            Call("mSendDocument", oService);

            string[] arrMails = Directory.GetFiles(MailFolder).Select(File.ReadAllText).Where(m => m.Contains("Subject " + strRun)).ToArray();
            Assert.Equal(2, arrMails.Length);
            string strFirst = arrMails.Single(m => m.Contains("filename=" + strRun + "-1.txt"));
            string strSecond = arrMails.Single(m => m.Contains("filename=" + strRun + "-2.txt"));
            // With two To addresses and a BCC, each mail is expected to carry all three, BCC last.
            Assert.Contains("X-RcptTo: one-" + strRun + "@localhost, two-" + strRun + "@localhost, bcc-" + strRun + "@localhost", strFirst);
            Assert.Contains("X-RcptTo: three-" + strRun + "@localhost, bcc-" + strRun + "@localhost", strSecond);
            Assert.Equal("first", File.ReadAllText(Path.Combine(FtpFolder, strRun + "-1.txt")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(FtpFolder, strRun + "-2.txt")));

            // ExecuteScalar yields the first column of the first row, so this checks the first
            // unsent row only.
            Assert.Equal(strRun + "-missing.txt", Query("SELECT FileName FROM Document WHERE NOT IsSent"));
            Assert.Contains("Message: ", File.ReadAllText(LogPath));
        }

        void Call(string strMethod, params object[] arrArguments)
        {
            // GetMethod by name alone finds private instance methods; Invoke wraps anything the
            // method throws in TargetInvocationException, failing the test.
            typeof(DocumentManagerService).GetMethod(strMethod, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(oService, arrArguments);
        }

        /// <summary>
        /// Takes property, value pairs; an odd count makes the last i + 1 index out of range.
        /// </summary>
        static void AddSettings(params string[] arrPropertiesAndValues)
        {
            for (int i = 0; i < arrPropertiesAndValues.Length; i += 2)
            {
                Execute("INSERT INTO SystemSetting (Property, Value) VALUES (@p0, @p1)", arrPropertiesAndValues[i], arrPropertiesAndValues[i + 1]);
            }
        }

        static void Execute(string strSql, params object[] arrValues)
        {
            Query(strSql, arrValues);
        }

        static object Query(string strSql, params object[] arrValues)
        {
            using (NpgsqlConnection oConnection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["DocumentManager"].ConnectionString))
            using (NpgsqlCommand oCommand = new NpgsqlCommand(strSql, oConnection))
            {
                for (int i = 0; i < arrValues.Length; i++)
                {
                    // Names p0, p1 and so on match the @p0, @p1 placeholders in the SQL by
                    // position.
                    oCommand.Parameters.AddWithValue("p" + i, arrValues[i]);
                }
                oConnection.Open();
                // A new connection and no transaction per call, so each statement commits on its
                // own before the service reads it.
                return oCommand.ExecuteScalar();
            }
        }
    }
}
