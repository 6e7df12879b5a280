/*
 * Drives AskUnlockingCodeForm directly. The theory checks the installation ID shown, the three
 * product entries, and when Activate and Ok are enabled. The fact puts a shell script named
 * iexplore first on PATH to capture the address that Activate opens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using LicenseValidator;
using VSDSupport;
using Xunit;

namespace LicenseValidator.Tests
{
    public class ActivationDialogTests
    {
        /// <summary>
        /// Product index 0 keeps both buttons off. With a product chosen, an empty serial disables
        /// both, a serial alone enables Activate, and a serial plus a code also enables Ok.
        /// </summary>
        [Theory]
        [InlineData(0, "SERIAL", "CODE", false, false)]
        [InlineData(1, "", "CODE", false, false)]
        [InlineData(1, "SERIAL", "", true, false)]
        [InlineData(1, "SERIAL", "CODE", true, true)]
        public void ActivateAndOkFollowTheEntries(int product, string serial, string code, bool activate, bool ok)
        {
            using (AskUnlockingCodeForm dialog = new AskUnlockingCodeForm())
            {
                dialog.Show();
                Assert.Equal(General.GetHDSerialNumber().ToString(), dialog.textBox_InstallationID.Text);
                Assert.Equal(3, dialog.lstProducts.Items.Count);

                dialog.lstProducts.SelectedIndex = product;
                dialog.textBox_SerialNumber.Text = serial;
                dialog.textBox_UnlockingCode.Text = code;
                Assert.Equal(activate, Dialogs.ButtonOf(dialog, "Activate").Enabled);
                Assert.Equal(ok, Dialogs.ButtonOf(dialog, "Ok").Enabled);
            }
        }

        [Fact]
        public void ActivateOpensTheActivationPageOnlyWithAProduct()
        {
            // A browser that notes the addresses it is asked to open.
            string browserFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string opened = Path.Combine(browserFolder, "opened");
            Directory.CreateDirectory(browserFolder);
            // The script appends its arguments to the file, so each page it is asked to open adds
            // one line.
            File.WriteAllText(Path.Combine(browserFolder, "iexplore"), "#!/bin/sh\necho \"$*\" >> \"" + opened + "\"\n");
            Process.Start("chmod", "+x " + Path.Combine(browserFolder, "iexplore")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // The colon separator is the Unix form. Prepending makes this script win over any
            // other iexplore on PATH, and the finally block restores PATH.
            Environment.SetEnvironmentVariable("PATH", browserFolder + ":" + path);

            try
            {
                // With no answer given, Dialogs records and closes any message box, including the
                // missing-product warning.
                using (Dialogs dialogs = new Dialogs(null))
                using (AskUnlockingCodeForm dialog = new AskUnlockingCodeForm())
                {
                    dialog.Show();
                    dialog.textBox_SerialNumber.Text = "A B&C";
                    // Activate is disabled on the placeholder entry, so its handler is called directly.
                    typeof(AskUnlockingCodeForm).GetMethod("btnActivate_Click", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(dialog, new object[] { null, EventArgs.Empty });
                    Assert.Contains("You have not selected a product yet.", Assert.Single(dialogs.Messages));

                    dialog.lstProducts.SelectedIndex = 1;
                    Dialogs.ButtonOf(dialog, "Activate").PerformClick();
                    // The page opens without the form waiting for it, so the file is polled up to
                    // 100 times at 100 ms, about ten seconds in all.
                    for (int wait = 0; wait < 100 && !File.Exists(opened); wait++)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                    string address = Assert.Single(File.ReadAllLines(opened));
                    // The serial "A B&C" must come out with the space as %20 and the ampersand as
                    // %26, so it can't split the query string.
                    Assert.EndsWith("?prodId=1&version=8.2.5&installationID=" + General.GetHDSerialNumber() + "&serialNo=A%20B%26C", address);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(browserFolder, true);
            }
        }
    }
}
