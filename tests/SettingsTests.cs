/*
 * Checks that SettingsManager keeps every AppSettings field across a save and load, falls back to
 * empty defaults on a corrupt or missing file while keeping the corrupt text as a .bak copy, that
 * CryptoHelper round-trips passwords, and that the window icon and every image list entry draw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static LanShareScanner.Tests.Driver;

namespace LanShareScanner.Tests
{
    /// <summary>The settings file, password encryption and the icons.</summary>
    public class SettingsTests
    {
        /// <summary>
        /// Reads SettingsManager's private static SettingsPath so the test can corrupt or delete
        /// the very file Load reads.
        /// </summary>
        static string SettingsFile { get { return (string)typeof(SettingsManager).GetField("SettingsPath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null); } }

        [Fact]
        public void SettingsSurviveARestartAndBadFilesGiveEmptyDefaults()
        {
            var saved = new AppSettings { DefaultStartTab = 2, LastSubnet = "127.0.0" };
            saved.Favorites.Add("127.0.0.2");
            // EncryptedPassword is kept as given, so the plain text secret comes back unchanged
            // after the load.
            saved.Credentials.Add(new CredentialEntry { Host = "127.0.0.3", Username = "lanuser", EncryptedPassword = "secret" });
            saved.SavedResults.Add(new ScanResultEntry { IP = "127.0.0.2", Shares = new List<string> { "Public", "Docs" } });
            saved.SavedHostnames.Add(new HostnameEntry { IP = "127.0.0.2", Hostname = "fileserver", Ms = 7 });
            SettingsManager.Save(saved);

            var loaded = SettingsManager.Load();
            Assert.Equal(2, loaded.DefaultStartTab);
            Assert.Equal("127.0.0", loaded.LastSubnet);
            Assert.Equal(new[] { "127.0.0.2" }, loaded.Favorites);
            var credential = loaded.Credentials.Single();
            Assert.Equal(new[] { "127.0.0.3", "lanuser", "secret" }, new[] { credential.Host, credential.Username, credential.EncryptedPassword });
            Assert.Equal(new[] { "Public", "Docs" }, loaded.SavedResults.Single(r => r.IP == "127.0.0.2").Shares);
            var name = loaded.SavedHostnames.Single();
            Assert.Equal("fileserver", name.Hostname);
            Assert.Equal(7, name.Ms);

            // First a truncated XML file, then no file at all; both must load as fresh defaults.
            foreach (var bad in new[] { "<AppSettings><Favorites>", null })
            {
                if (bad == null) File.Delete(SettingsFile); else File.WriteAllText(SettingsFile, bad);
                var empty = SettingsManager.Load();
                // The unreadable file is copied to .bak before the defaults are returned; a
                // missing file leaves no copy to check.
                if (bad != null) Assert.Equal(bad, File.ReadAllText(SettingsFile + ".bak"));
                Assert.Empty(empty.Favorites);
                Assert.Empty(empty.Credentials);
                Assert.Empty(empty.SavedResults);
                Assert.Empty(empty.SavedHostnames);
                Assert.Equal(0, empty.DefaultStartTab);
                Assert.Null(empty.LastSubnet);
            }
        }

        [Fact]
        public void PasswordsRoundTripAndForeignTextDecryptsToEmpty()
        {
            string encrypted = CryptoHelper.Encrypt("lanpass3");
            Assert.NotEqual("lanpass3", encrypted);
            // The Base64 payload, read as UTF-8, must not contain the plaintext.
            Assert.DoesNotContain("lanpass3", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encrypted)));
            Assert.Equal("lanpass3", CryptoHelper.Decrypt(encrypted));
            // Empty text encrypts to empty text rather than to a payload.
            Assert.Equal("", CryptoHelper.Encrypt(""));
            // Bytes this helper didn't produce decrypt to an empty string instead of throwing.
            Assert.Equal("", CryptoHelper.Decrypt(Convert.ToBase64String(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 })));
        }

        [Fact]
        public void WindowIconAndEveryImageListEntryDraw()
        {
            using (var form = new MainForm())
            {
                var icon = new Icon(form.Icon, 64, 64).ToBitmap();
                Assert.Equal(new Size(64, 64), icon.Size);
                // The top-left corner is fully transparent, and the pixel at 32,45 must be warm,
                // with high red, middling green and low blue.
                Assert.Equal(0, icon.GetPixel(0, 0).A);
                var folder = icon.GetPixel(32, 45);
                Assert.True(folder.R > 200 && folder.G > 150 && folder.B < 100, folder.ToString());
                foreach (var list in new[] { "imgListTree", "imgListLv", "imgListFavLv", "imgListHn" })
                {
                    var images = Get<ImageList>(form, list).Images;
                    Assert.NotEmpty(images);
                    foreach (Image image in images)
                    {
                        var bitmap = new Bitmap(image);
                        // Every image must be opaque just below its centre, proving something was
                        // drawn there.
                        Assert.Equal(255, bitmap.GetPixel(bitmap.Width / 2, bitmap.Height / 2 + 1).A);
                    }
                }
            }
        }
    }
}
