using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanShareScanner.Tests
{
    /// <summary>
    /// Drives MainForm as Main builds it, on the settings file that SettingsManager uses (the
    /// test run gets a temp HOME from .ci/run, inside stubs/lan).
    /// </summary>
    static class Driver
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static MainForm Start(AppSettings saved, bool show = true)
        {
            SettingsManager.Save(saved);
            var form = new MainForm();
            if (show) { form.Show(); Pump(() => form.Visible); }
            return form;
        }

        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, Private).GetValue(target);
        }

        public static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, Private).Invoke(target, args);
        }

        public static string Status(MainForm form)
        {
            return Get<ToolStripStatusLabel>(form, "lblStatus").Text.Trim();
        }

        /// <summary>Runs the message loop until done() holds.</summary>
        public static void Pump(Func<bool> done, int seconds = 120)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(done(), "timed out");
        }

        /// <summary>Types the subnet, clicks 扫描共享及主机名 and waits for the scan to end.</summary>
        public static void ScanAll(MainForm form, string subnet)
        {
            Get<ComboBox>(form, "cmbSubnet").Text = subnet;
            Get<Button>(form, "btnScan").PerformClick();
            Pump(() => Status(form).StartsWith("扫描完成"));
        }

        /// <summary>
        /// Hands the next modal window (a message box or a CredentialDialog) to answer, from a
        /// timer that ticks inside its modal loop.
        /// </summary>
        static readonly HashSet<Form> Answered = new HashSet<Form>();

        public static void WhenDialog(Action<Form> answer)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                Form dialog = null;
                foreach (Form f in Application.OpenForms)
                    if (!(f is MainForm) && f.Visible && !Answered.Contains(f)) dialog = f;
                if (dialog == null) return;
                timer.Stop();
                Answered.Add(dialog);
                answer(dialog);
            };
            timer.Start();
        }

        /// <summary>Runs click and returns the text of the message box it shows.</summary>
        public static string MessageFrom(Action click)
        {
            string text = null;
            WhenDialog(box => { text = Get<string>(box, "msgbox_text"); box.Close(); });
            click();
            return text;
        }

        /// <summary>Answers a CredentialDialog with this login and OK.</summary>
        public static void Login(string user, string password)
        {
            WhenDialog(dialog =>
            {
                Get<TextBox>(dialog, "txtUsername").Text = user;
                Get<TextBox>(dialog, "txtPassword").Text = password;
                ((Button)((CredentialDialog)dialog).AcceptButton).PerformClick();
            });
        }
    }
}
