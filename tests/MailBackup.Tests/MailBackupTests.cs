/*
 * End-to-end tests that drive the backup application through its WinForms views on the shared STA
 * thread. They run against an IMAP server at AppSettings.PortNumber that the tests expect to hold
 * five mails, four in INBOX and one in Work. Start shows the login view, Login fills it in and
 * clicks it, and View reads whichever view is the main form's first control. Sql resets or seeds
 * the SQLite History table, which decides whether login leads to backup options or to history.
 * Backup and RunBackup run an export and wait for it, then tests read the EML, MSG, mbox or
 * zip-based PST output back. Some tests mount tmpfs drives or start local listeners to provoke
 * failures.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MailBackup.Common;
using MailBackup.Model;
using MailBackup.View;
using TORTEZA.SysMessagingItems;
using MimeKit;
using SYSLocalLibrary;
using Xunit;

namespace MailBackup.Tests
{
    public class MailBackupTests
    {
        /// <summary>
        /// The account the test server accepts; "wrong" is used as the refused password.
        /// </summary>
        const string User = "user@gmail.com", Password = "secret";

        // Opens the main window with the login view, as Program.Main does.
        static Navigator Start()
        {
            Navigator l_objNavigator = new Navigator();
            l_objNavigator.NavigateToView(ViewNames.SysFrmLoginInfo, new Manager());
            l_objNavigator.m_MainForm.Show();
            // DoEvents lets the shown form handle pending messages before callers read its
            // controls.
            Application.DoEvents();
            return l_objNavigator;
        }

        static T View<T>(Navigator p_objNavigator) where T : Control
        {
            // The navigator places the current view as the first control. The "as" cast yields
            // null when another view is showing, which tests use to see that login moved on.
            return p_objNavigator.m_MainForm.Controls[0] as T;
        }

        static string Login(Navigator p_objNavigator, string p_strUser, string p_strPassword, bool p_bRemember = false)
        {
            SysFrmLoginInfo l_objView = View<SysFrmLoginInfo>(p_objNavigator);
            l_objView.cmbUserName.Text = p_strUser;
            l_objView.txtPassword.Text = p_strPassword;
            l_objView.ckbRememberCredential.Checked = p_bRemember;
            l_objView.btnLogin.PerformClick();
            // PerformClick runs the handler before returning, so the label holds that attempt's
            // outcome; an empty text means no error.
            return l_objView.lblInvalidCredentials.Text;
        }

        // the program has no connection to the IMAP server left open
        static bool ImapConnectionsClosed()
        {
            // GetActiveTcpConnections is machine-wide, so this counts established connections to
            // the IMAP port from any process.
            return !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Any(c => c.RemoteEndPoint.Port == int.Parse(AppSettings.PortNumber) && c.State == TcpState.Established);
        }

        static void Sql(string p_strQuery)
        {
            SqlLiteDataBase l_objDataBase = SqlLiteDataBase.GetInstance();
            // The History table-creation query runs before the caller's query, so the History
            // table exists for it.
            l_objDataBase.ExecuteQuery(l_objDataBase.m_CreateHistoryTable, l_objDataBase.m_oSQLiteConnection);
            l_objDataBase.ExecuteQuery(p_strQuery, l_objDataBase.m_oSQLiteConnection);
        }

        [Fact]
        public void StartShowsLoginViewWithResourceTexts()
        {
            Gui.Run(() =>
            {
                SysFrmLoginInfo l_objView = View<SysFrmLoginInfo>(Start());
                Assert.Equal("Login to your Gmail account", l_objView.Lbl_LoginHeaderText);
                Assert.Equal("User name:", l_objView.Lbl_UserNameText);
                Assert.True(l_objView.labelX_EN.Visible);
            });
        }

        [Fact]
        public void LanguageChangeRelabelsAndIsKept()
        {
            Gui.Run(() =>
            {
                SysFrmLoginInfo l_objView = View<SysFrmLoginInfo>(Start());
                try
                {
                    l_objView.cmbLanguage.SelectedItem = "Deutsch";
                    Assert.Equal("Benutzername:", l_objView.Lbl_UserNameText);
                    Assert.Contains("<add key=\"AppLanguage\" value=\"de-De\" />", File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile));
                    // the installer's marker file picks the language at the next start
                    l_objView.cmbLanguage.SelectedItem = "English";
                    // gr.txt is written beside the application assembly, so it takes effect even
                    // though English was selected just before.
                    File.WriteAllText(Path.GetDirectoryName(typeof(Navigator).Assembly.Location) + "/gr.txt", "");
                    l_objView = View<SysFrmLoginInfo>(Start());
                    Assert.True(l_objView.labelX_Ger.Visible);
                    Assert.Equal("Klick hier", l_objView.lnkLbl_auth.Text);
                }
                finally
                {
                    // Resets the language so later tests, which assert English texts, still see
                    // them.
                    l_objView.cmbLanguage.SelectedItem = "English";
                }
            });
        }

        [Fact]
        public void LoginSucceedsAndEachErrorShowsItsMessage()
        {
            Gui.Run(() =>
            {
                Navigator l_objNavigator = Start();
                Assert.Equal(Common.Common.MESSAGE_ENTER_CREDENTIALS, Login(l_objNavigator, "", ""));
                Assert.Equal("Invalid user name.", Login(l_objNavigator, "us er@gmail.com", Password));
                Assert.Equal(Common.Common.MESSAGE_NOT_SUPPORTED_DOMAIN, Login(l_objNavigator, "user@yahoo.com", Password));
                Assert.Equal(Common.Common.MESSAGE_INVALID_CREDENTIALS, Login(l_objNavigator, User, "wrong"));
                // Waits up to 5 seconds for the refused login to drop its IMAP connection.
                Gui.WaitFor(ImapConnectionsClosed, 5);
                string l_strPort = AppSettings.PortNumber;
                // Port 1 is expected to have no listener, so the connection attempt fails
                // outright.
                AppSettings.PortNumber = "1";
                try { Assert.Equal(Common.Common.MESSAGE_UNABLE_TO_CONNECT, Login(l_objNavigator, User, Password)); }
                finally { AppSettings.PortNumber = l_strPort; }
                // a server that fails the TLS handshake: the cause is logged
                log4net.Appender.MemoryAppender l_objLog = new log4net.Appender.MemoryAppender();
                // Sends log4net output to memory so the logged cause can be inspected.
                log4net.Config.BasicConfigurator.Configure(l_objLog);
                // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
                TcpListener l_objPlain = new TcpListener(IPAddress.Loopback, 0);
                l_objPlain.Start();
                // Accepts the one connection and closes it at once, before any TLS handshake.
                ThreadPool.QueueUserWorkItem(delegate { l_objPlain.AcceptTcpClient().Close(); });
                AppSettings.PortNumber = ((IPEndPoint)l_objPlain.LocalEndpoint).Port.ToString();
                try { Assert.Equal(Common.Common.MESSAGE_UNABLE_TO_CONNECT, Login(l_objNavigator, User, Password)); }
                finally { AppSettings.PortNumber = l_strPort; l_objPlain.Stop(); }
                // The log must contain this text from the failed handshake.
                Assert.Contains(l_objLog.GetEvents(), e => e.RenderedMessage.Contains("AuthenticateASClient"));
                // a server that closes the connection after the greeting
                string l_strPfx = Path.GetTempFileName();
                // openssl packs the server certificate and key from /tmp/mailbackup-imap into a
                // PKCS#12 file with an empty password, which X509Certificate2 loads below.
                Process.Start("openssl", "pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass: -in /tmp/mailbackup-imap/server.crt -inkey /tmp/mailbackup-imap/server.key -out " + l_strPfx).WaitForExit();
                TcpListener l_objListener = new TcpListener(IPAddress.Loopback, 0);
                l_objListener.Start();
                ThreadPool.QueueUserWorkItem(delegate
                {
                    // Completes TLS, sends an IMAP OK greeting, reads one client command, then
                    // disposes the stream, which closes the connection.
                    using (SslStream l_objServer = new SslStream(l_objListener.AcceptTcpClient().GetStream()))
                    {
                        l_objServer.AuthenticateAsServer(new X509Certificate2(l_strPfx, ""));
                        l_objServer.Write(System.Text.Encoding.ASCII.GetBytes("* OK ready\r\n"));
                        l_objServer.Read(new byte[1024], 0, 1024);
                    }
                });
                AppSettings.PortNumber = ((IPEndPoint)l_objListener.LocalEndpoint).Port.ToString();
                try
                {
                    object l_objWorker = null;
                    // ValidateUser runs on a pool task with a 20-second Wait, so a hang becomes a
                    // failed assertion rather than a blocked test thread.
                    Task<bool> l_Login = Task.Run(() => View<SysFrmLoginInfo>(l_objNavigator).m_ObjPresenter.ValidateUser(User, Password, false, ref l_objWorker));
                    Assert.True(l_Login.Wait(20000) && !l_Login.Result);
                }
                finally { AppSettings.PortNumber = l_strPort; l_objListener.Stop(); }
                Stopwatch l_objWatch = Stopwatch.StartNew();
                // A name without a domain still logs in: no error text, and less than 10 seconds
                // elapsed.
                Assert.Equal("", Login(l_objNavigator, "user", Password));
                Assert.True(l_objWatch.Elapsed.TotalSeconds < 10);
                // A successful login replaces the login view.
                Assert.Null(View<SysFrmLoginInfo>(l_objNavigator));
            });
        }

        [Fact]
        public void RememberedCredentialsAreStoredEncryptedAndOffered()
        {
            Gui.Run(() =>
            {
                Login(Start(), User, Password, true);
                // Username and Password are joined by a space so one scalar holds both, and
                // neither plain value may appear in it.
                using (SQLiteCommand l_objCommand = new SQLiteCommand("select Username || ' ' || Password from Login", SqlLiteDataBase.GetInstance().m_oSQLiteConnection))
                {
                    string l_strStored = (string)l_objCommand.ExecuteScalar();
                    Assert.DoesNotContain(User, l_strStored);
                    Assert.DoesNotContain(Password, l_strStored);
                    // no pass phrase written in the code opens it
                    string l_strRead = null;
                    // Split(' ')[0] takes the Username column. A decryption failure leaves
                    // l_strRead null, which also passes.
                    try { l_strRead = StringCipher.Decrypt(l_strStored.Split(' ')[0], "Password"); } catch (CryptographicException) { }
                    Assert.NotEqual(User, l_strRead);
                }
                SysFrmLoginInfo l_objView = View<SysFrmLoginInfo>(Start());
                // A fresh Start reads the remembered row back and prefills both fields with the
                // plain values.
                Assert.Equal(User, l_objView.cmbUserName.Text);
                Assert.Equal(Password, l_objView.txtPassword.Text);
            });
        }

        [Fact]
        public void FoldersArriveAfterLogin()
        {
            Gui.Run(() =>
            {
                Navigator l_objNavigator = Start();
                Login(l_objNavigator, User, Password);
                // Folders load after login in the background, so the DTO list is polled for up to
                // the default 20 seconds.
                Gui.WaitFor(() => l_objNavigator.m_ObjViewDTO.m_LstFolders.Count > 0);
                // Sorted first, because arrival order is not asserted.
                Assert.Equal(new[] { "INBOX", "Work" }, l_objNavigator.m_ObjViewDTO.m_LstFolders.Select(f => f.m_folderPath).OrderBy(p => p));
            });
        }

        [Fact]
        public void LoginGoesToHistoryOnlyWhenUserHasRuns()
        {
            Gui.Run(() =>
            {
                Navigator l_objNavigator = Start();
                Sql("delete from History");
                Login(l_objNavigator, User, Password);
                // With no History rows, login leads to the backup option view.
                Assert.NotNull(View<SysFrmBackupOption>(l_objNavigator));
                Sql("insert into History values('user@gmail.com','2026-01-01 10:00:00','EML','/tmp/old',3)");
                l_objNavigator = Start();
                Login(l_objNavigator, User, Password);
                // SubItems[2] of the first row is the path column, which shows the inserted
                // '/tmp/old'.
                Assert.Equal("/tmp/old", View<SysFrmBackupHistory>(l_objNavigator).lvHistory.Items[0].SubItems[2].Text);
            });
        }

        [Fact]
        public void SingleUserGoogleAppsAuthenticatesBeforeLogin()
        {
            Gui.Run(() =>
            {
                // ProductName is static, so it is restored in finally to keep other tests on
                // GmailBackup.
                Constants.ProductName = Product.SingleUserGoogleApps;
                try
                {
                    Navigator l_objNavigator = Start();
                    Assert.Equal(Common.Common.MESSAGE_INVALID_CREDENTIALS, Login(l_objNavigator, User, "wrong"));
                    Gui.WaitFor(ImapConnectionsClosed, 5);
                    Assert.Equal("", Login(l_objNavigator, User, Password));
                    Assert.Null(View<SysFrmLoginInfo>(l_objNavigator));
                }
                finally
                {
                    Constants.ProductName = Product.GmailBackup;
                }
            });
        }

        // Logs in afresh with no history, runs a backup from the backup option view, returns the destination.
        static string Backup(ExportType p_ExportType, string p_strDest = null)
        {
            // Each call gets a fresh temp folder unless a destination is passed.
            string l_strDest = p_strDest ?? Path.Combine(Path.GetTempPath(), "backup-" + Guid.NewGuid().ToString("N"));
            Navigator l_objNavigator = Start();
            Sql("delete from History");
            Login(l_objNavigator, User, Password);
            // A full run must report all five mails.
            Assert.Equal("Backup finished: 5 mails.", RunBackup(l_objNavigator, p_ExportType, l_strDest));
            return l_strDest;
        }

        static string RunBackup(Navigator p_objNavigator, ExportType p_ExportType, string p_strDest)
        {
            Gui.WaitFor(() => p_objNavigator.m_ObjViewDTO.m_LstFolders.Count > 0);
            SysFrmBackupOption l_objView = View<SysFrmBackupOption>(p_objNavigator);
            l_objView.cmbExportType.SelectedItem = p_ExportType;
            l_objView.txtDestination.Text = p_strDest;
            l_objView.btnStart.PerformClick();
            // a full drive's alert is answered No
            Gui.WaitFor(() => { foreach (Form l_objAlert in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray()) l_objAlert.DialogResult = DialogResult.No; return l_objView.btnStart.Enabled; }, 60);
            // lblCount holds the final status, such as "Backup finished: 5 mails.".
            return l_objView.lblCount.Text;
        }

        [Fact]
        public void EmlBackupWritesOneFilePerMail()
        {
            Gui.Run(() =>
            {
                string l_strDest = Backup(ExportType.EML);
                // Mails go under destination/user/folder, one file per mail.
                Assert.Equal(4, Directory.GetFiles(Path.Combine(l_strDest, User, "INBOX"), "*.eml").Length);
                Assert.Single(Directory.GetFiles(Path.Combine(l_strDest, User, "Work"), "*.eml"));
                // folder paths of 232 and 240 characters: the names are cut, or the mails go up to the destination
                foreach (int l_nLength in new[] { 232, 240 })
                    Assert.Equal(m_Subjects, Subjects(Backup(ExportType.EML, Path.GetTempPath() + Guid.NewGuid().ToString("N").PadRight(l_nLength - Path.GetTempPath().Length - User.Length - 1, 'l'))));
            });
        }

        [Fact]
        public void MsgBackupWritesOneMsgPerMailThroughWriterXml()
        {
            Gui.Run(() =>
            {
                string l_strDest = Backup(ExportType.MSG);
                Assert.Equal(4, Directory.GetFiles(Path.Combine(l_strDest, User, "INBOX"), "*.msg").Length);
                Assert.Single(Directory.GetFiles(Path.Combine(l_strDest, User, "Work"), "*.msg"));
                // a drive with room for one more file only: the save fails as disk full, No stops the run
                string l_strFull = Path.Combine(Path.GetTempPath(), "inodes-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(l_strFull);
                // nr_inodes=4 caps the number of files and directories. The mount root and the
                // user and INBOX folders take three, leaving one for a single mail, hence
                // "stopped: 1 mails".
                Process.Start("mount", "-t tmpfs -o size=64m,nr_inodes=4 tmpfs " + l_strFull).WaitForExit();
                try
                {
                    Navigator l_objNavigator = Start();
                    Sql("delete from History");
                    Login(l_objNavigator, User, Password);
                    Assert.Equal("Backup stopped: 1 mails.", RunBackup(l_objNavigator, ExportType.MSG, l_strFull));
                    // the next run on the same view shows nothing of the stopped one
                    Assert.Equal("Backup finished: 5 mails.", RunBackup(l_objNavigator, ExportType.MSG, l_strFull + "-next"));
                    Assert.Equal("", View<SysFrmBackupOption>(l_objNavigator).lblInfo.Text);
                }
                finally
                {
                    // A lazy unmount detaches the drive even if something still holds it open.
                    Process.Start("umount", "-l " + l_strFull).WaitForExit();
                }
            });
        }

        [Fact]
        public void RunStoppedOnFullDriveIsRecordedAndResumedFromHistory()
        {
            Gui.Run(() =>
            {
                // a drive with room left for two mails (tmpfs counts 4 KB pages)
                string l_strDest = Path.Combine(Path.GetTempPath(), "full-" + Guid.NewGuid().ToString("N")), l_strFiller = Path.Combine(l_strDest, "filler");
                Directory.CreateDirectory(l_strDest);
                Process.Start("mount", "-t tmpfs -o size=64k tmpfs " + l_strDest).WaitForExit();
                try
                {
                    // 64 KB minus 56 KB of filler leaves 8 KB, which is two 4 KB pages, so two
                    // mails fit.
                    File.WriteAllBytes(l_strFiller, new byte[56 * 1024]);
                    Navigator l_objNavigator = Start();
                    Sql("delete from History");
                    Login(l_objNavigator, User, Password);
                    Assert.Equal("Backup stopped: 2 mails.", RunBackup(l_objNavigator, ExportType.EML, l_strDest));
                    // Freeing the filler gives the resumed run room for the remaining mails.
                    File.Delete(l_strFiller);
                    l_objNavigator = Start();
                    Login(l_objNavigator, User, Password);
                    SysFrmBackupHistory l_objHistory = View<SysFrmBackupHistory>(l_objNavigator);
                    // The stopped run is the only History row, since History was emptied before
                    // it.
                    ListViewItem l_objRun = l_objHistory.lvHistory.Items.Cast<ListViewItem>().Single();
                    // After skipping the first column, the row shows the export type, the
                    // destination and the 2 mails saved.
                    Assert.Equal(new[] { "EML", l_strDest, "2" }, l_objRun.SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(1).Select(p => p.Text));
                    l_objRun.Selected = true;
                    // Resume must open the backup option view, because RunBackup reads that view
                    // next.
                    l_objHistory.btnResume.PerformClick();
                    // The resumed run reports all five mails, and the check below finds exactly
                    // five subjects, with no duplicates.
                    Assert.Equal("Backup finished: 5 mails.", RunBackup(l_objNavigator, ExportType.EML, l_strDest));
                    // the next Start on the same view is a new backup of every mail
                    string l_strSecond = Path.Combine(Path.GetTempPath(), "second-" + Guid.NewGuid().ToString("N"));
                    Assert.Equal("Backup finished: 5 mails.", RunBackup(l_objNavigator, ExportType.EML, l_strSecond));
                    foreach (string l_strFolder in new[] { l_strDest, l_strSecond })
                        Assert.Equal(m_Subjects, Subjects(l_strFolder));
                    // a destination that can't be written: each mail fails once and the run ends
                    Process.Start("mount", "-o remount,ro " + l_strDest).WaitForExit();
                    // After the read-only remount nothing can be written, yet the run reports
                    // finished with 0 rather than stopped.
                    Assert.Equal("Backup finished: 0 mails.", RunBackup(l_objNavigator, ExportType.EML, l_strDest));
                }
                finally
                {
                    Process.Start("umount", "-l " + l_strDest).WaitForExit();
                }
            });
        }

        /// <summary>
        /// The five test mails' subjects, sorted; "Weekly report" appears twice, so comparisons
        /// also count duplicates.
        /// </summary>
        static readonly string[] m_Subjects = { "HTML news", "Invoice: December", "Project plan", "Weekly report", "Weekly report" };

        static string[] Subjects(string p_strDest)
        {
            // Reads every EML at any depth below destination/user and returns the subjects sorted,
            // for comparison with m_Subjects.
            return Directory.GetFiles(Path.Combine(p_strDest, User), "*.eml", SearchOption.AllDirectories).Select(p => MimeMessage.Load(p).Subject).OrderBy(p => p).ToArray();
        }

        [Fact]
        public void MboxBackupIsReadBackPerFolder()
        {
            Gui.Run(() =>
            {
                // The mbox export is a directory named user.mbox inside destination/user, with one
                // .mbox file per IMAP folder.
                string l_strMboxPath = Path.Combine(Backup(ExportType.MBOX), User, User + ".mbox");
                Assert.Equal(new[] { "HTML news", "Invoice: December", "Weekly report", "Weekly report" }, ReadMbox(Path.Combine(l_strMboxPath, "INBOX.mbox")));
                Assert.Equal(new[] { "Project plan" }, ReadMbox(Path.Combine(l_strMboxPath, "Work.mbox")));
            });
        }

        static string[] ReadMbox(string p_strPath)
        {
            using (FileStream l_objStream = File.OpenRead(p_strPath))
            {
                MimeParser l_objParser = new MimeParser(l_objStream, MimeFormat.Mbox);
                // Range(0, 10) caps the read at ten messages, and TakeWhile stops at the end of
                // the stream, so a file holding four mails yields four subjects.
                return Enumerable.Range(0, 10).TakeWhile(i => !l_objParser.IsEndOfStream).Select(i => l_objParser.ParseMessage().Subject).OrderBy(p => p).ToArray();
            }
        }

        [Fact]
        public void PstAndPawBackupsHoldFoldersAndMails()
        {
            Gui.Run(() =>
            {
                foreach (ExportType l_ExportType in new[] { ExportType.PST, ExportType.PAW })
                    using (ZipArchive l_objPst = new ZipArchive(File.OpenRead(Path.Combine(Backup(l_ExportType), User, User + ".pst"))))
                        Assert.Equal(new[] { "INBOX/", "INBOX/.eml", "INBOX/.eml", "INBOX/.eml", "INBOX/.eml", "Work/", "Work/.eml" }, l_objPst.Entries.Select(e => System.Text.RegularExpressions.Regex.Replace(e.FullName, "[0-9]", "")).OrderBy(p => p, StringComparer.Ordinal));
                // a folder gone from the server since login fails the run; what was written is kept
                string l_strDest = Path.Combine(Path.GetTempPath(), "gone-" + Guid.NewGuid().ToString("N"));
                Navigator l_objNavigator = Start();
                Sql("delete from History");
                Login(l_objNavigator, User, Password);
                Gui.WaitFor(() => l_objNavigator.m_ObjViewDTO.m_LstFolders.Count > 0);
                // Appended after the real folders, so INBOX and Work are written before the run
                // reaches the missing folder.
                l_objNavigator.m_ObjViewDTO.m_LstFolders.Add(new Folder { m_objFolderID = new FolderID { m_strFolderID = "Gone" }, m_folderPath = "Gone" });
                Assert.StartsWith("Backup failed", RunBackup(l_objNavigator, ExportType.PST, l_strDest));
                using (ZipArchive l_objPst = new ZipArchive(File.OpenRead(Path.Combine(l_strDest, User, User + ".pst"))))
                    Assert.Equal(7, l_objPst.Entries.Count);
                // a password changed on the server since login fails the run and leaves no connection open
                l_objNavigator.m_ObjViewDTO.m_ObjSysFrmLoginInfoDTO.m_strPassword = "changed";
                Assert.StartsWith("Backup failed", RunBackup(l_objNavigator, ExportType.PST, l_strDest));
                Gui.WaitFor(ImapConnectionsClosed, 5);
            });
        }
    }
}
