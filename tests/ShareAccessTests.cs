/*
 * Tests that logins entered in CredentialDialog are saved encrypted, one per host, and let scans
 * list a host that needs them, that opening a share starts explorer.exe on its path, that without
 * explorer.exe the form connects itself and saves or reports the login, and that Win32Net sessions
 * gate share listing. Each test that connects ends with DisconnectShare so no session outlives it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static LanShareScanner.Tests.Driver;

namespace LanShareScanner.Tests
{
    /// <summary>Access passwords and opening shares, on stubs/lan's hosts and stand-ins.</summary>
    public class ShareAccessTests
    {
        /// <summary>
        /// Runs act with a PATH on which explorer.exe is stubs/explorer.exe with its listing sent to
        /// the returned file, or, when listing is false, with no explorer.exe at all.
        /// </summary>
        static string WithExplorer(bool listing, Action act)
        {
            // PATH is saved here and restored in the finally block even when act throws.
            string path = Environment.GetEnvironmentVariable("PATH");
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string shown = Path.Combine(dir, "shown.txt");
            if (listing)
            {
                // Finds the directory on the colon-separated PATH that already holds explorer.exe.
                string stubs = path.Split(':').First(d => File.Exists(Path.Combine(d, "explorer.exe")));
                string explorer = Path.Combine(dir, "explorer.exe");
                Directory.CreateDirectory(dir);
                // A shell wrapper that runs that explorer.exe with the same arguments and sends
                // its output and errors to shown.txt.
                File.WriteAllText(explorer, "#!/bin/sh\nexec '" + stubs + "/explorer.exe' \"$@\" > '" + shown + "' 2>&1\n");
                System.Diagnostics.Process.Start("chmod", "+x " + explorer).WaitForExit();
            }
            // Putting the wrapper's directory first makes it win the lookup; /usr/bin:/bin alone
            // leaves no explorer.exe to find.
            Environment.SetEnvironmentVariable("PATH", listing ? dir + ":" + path : "/usr/bin:/bin");
            try { act(); }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            if (!listing) return null;
            // Explorer runs apart from the click, so the output is polled for up to 20 seconds
            // until its expected text appears.
            Pump(() => File.Exists(shown) && File.ReadAllText(shown).Contains("blocks"), 20);
            return File.ReadAllText(shown);
        }

        [Fact]
        public void SavedPasswordIsEncryptedOnePerHostAndLetsTheScanListTheHost()
        {
            var saved = new AppSettings();
            saved.Favorites.Add("127.0.0.3");
            using (var form = Start(saved))
            {
                Pump(() => Status(form).StartsWith("收藏扫描完成"));
                Get<TabControl>(form, "tabLeft").SelectedIndex = 2;
                Get<ListView>(form, "lvFavHosts").Items[0].Selected = true;
                var tree = Get<TreeView>(form, "tvHosts");

                // Login arms the answer before the click, since the dialog blocks inside
                // PerformClick.
                Login("lanuser", "wrong");
                Get<Button>(form, "btnCredential").PerformClick();
                ScanAll(form, "127.0.0");
                Assert.DoesNotContain(tree.Nodes.Cast<TreeNode>(), n => n.Text.StartsWith("127.0.0.3"));

                Login("lanuser", "lanpass3");
                Get<Button>(form, "btnCredential").PerformClick();
                // Only one entry exists for the host after two logins.
                var credential = SettingsManager.Load().Credentials.Single();
                Assert.Equal("127.0.0.3", credential.Host);
                Assert.Equal("lanuser", credential.Username);
                Assert.NotEqual("lanpass3", credential.EncryptedPassword);
                Assert.Equal("lanpass3", CryptoHelper.Decrypt(credential.EncryptedPassword));

                ScanAll(form, "127.0.0");
                var host = tree.Nodes.Cast<TreeNode>().Single(n => n.Text.StartsWith("127.0.0.3"));
                Assert.Equal(new[] { "Projects", "Backup" }, host.Nodes.Cast<TreeNode>().Select(n => n.Text));
                Win32Net.DisconnectShare(@"\\127.0.0.3");
            }
        }

        [Fact]
        public void OpenShareStartsExplorerOnTheChosenShare()
        {
            var saved = new AppSettings();
            // The initializer adds to the Shares list the entry already holds.
            saved.SavedResults.Add(new ScanResultEntry { IP = "127.0.0.2", Shares = { "Public", "Team Docs" } });
            using (var form = Start(saved))
            {
                var tree = Get<TreeView>(form, "tvHosts");
                tree.SelectedNode = tree.Nodes[0];
                // Choosing row 1, Team Docs, checks that the selected share, not the host's first
                // one, is opened.
                Get<ListView>(form, "lvShares").Items[1].Selected = true;
                string shown = WithExplorer(true, Get<Button>(form, "btnOpenShare").PerformClick);
                // The output names Team Docs.txt, showing explorer got that share's path.
                Assert.Contains("Team Docs.txt", shown);
            }
        }

        [Fact]
        public void WithoutExplorerTheCredentialDialogConnectsAndSavesOrReportsFailure()
        {
            using (var form = Start(new AppSettings()))
            {
                Login("lanuser", "wrong");
                string failure = null;
                WithExplorer(false, () =>
                {
                    // The message-box answer is armed 300 ms later so that Login's earlier timer
                    // claims the CredentialDialog first and this one takes the failure message
                    // that follows.
                    System.Windows.Forms.Timer next = new System.Windows.Forms.Timer { Interval = 300 };
                    next.Tick += delegate { next.Stop(); WhenDialog(box => { failure = Get<string>(box, "msgbox_text"); box.Close(); }); };
                    next.Start();
                    Call(form, "OpenUncPath", @"\\127.0.0.3\Projects", "127.0.0.3");
                });
                Assert.StartsWith("连接失败", failure);
                Assert.Empty(SettingsManager.Load().Credentials);

                Login("lanuser", "lanpass3");
                // With the good password the connect succeeds and the login is saved for the host.
                WithExplorer(false, () => Call(form, "OpenUncPath", @"\\127.0.0.3\Projects", "127.0.0.3"));
                var credential = SettingsManager.Load().Credentials.Single();
                Assert.Equal("127.0.0.3", credential.Host);
                Assert.Equal("lanpass3", CryptoHelper.Decrypt(credential.EncryptedPassword));
                Win32Net.DisconnectShare(@"\\127.0.0.3");
            }
        }

        [Fact]
        public void ConnectShareAcceptsOnlyAGoodLoginAndDisconnectDropsIt()
        {
            using (var form = Start(new AppSettings(), show: false))
            {
                Assert.False(Win32Net.ConnectShare(@"\\127.0.0.3", "lanuser", "wrong"));
                Assert.Empty((System.Collections.Generic.List<string>)Call(form, "GetSharesSync", "127.0.0.3"));
                Assert.True(Win32Net.ConnectShare(@"\\127.0.0.3", "lanuser", "lanpass3"));
                Assert.Equal(new[] { "Projects", "Backup" }, (System.Collections.Generic.List<string>)Call(form, "GetSharesSync", "127.0.0.3"));
                Win32Net.DisconnectShare(@"\\127.0.0.3");
                Assert.Empty((System.Collections.Generic.List<string>)Call(form, "GetSharesSync", "127.0.0.3"));
            }
        }
    }
}
