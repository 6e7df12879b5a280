/*
 * Runs CheckForUnlockingCode while a Dialogs helper answers the activation dialog and records any
 * message boxes. FirstKey reads the private RegSDKeyName field by reflection. Dispose deletes that
 * key tree under HKEY_CURRENT_USER so the next test starts with no stored licence, and its false
 * argument keeps a missing key from throwing.
 */
using System;
using System.Reflection;
using log4net;
using LicenseValidator;
using Microsoft.Win32;
using Xunit;

namespace LicenseValidator.Tests
{
    public class ProductCheckTests : IDisposable
    {
        private readonly UnlockingCodeProtection protection = new UnlockingCodeProtection(LogManager.GetLogger(typeof(ProductCheckTests)));

        private string FirstKey
        {
            get { return (string)typeof(UnlockingCodeProtection).GetField("RegSDKeyName", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(protection); }
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(FirstKey, false);
        }

        [Fact]
        public void EmptyRegistryAsksForCodeAndCancelGivesZero()
        {
            // -2 can't be a list index, so if it is still -2 the answer never ran. It is checked
            // after the using block.
            int shownProduct = -2;
            using (Dialogs dialogs = new Dialogs(dialog =>
            {
                shownProduct = dialog.lstProducts.SelectedIndex;
                Dialogs.ButtonOf(dialog, "Cancel").PerformClick();
            }))
            {
                Assert.Equal(0, protection.CheckForUnlockingCode());
                Assert.True(dialogs.AskedForCode);
                Assert.Empty(dialogs.Messages);
            }
            Assert.Equal(0, shownProduct);
        }

        [Fact]
        public void WrongCodeIsRefused()
        {
            using (Dialogs dialogs = new Dialogs(dialog =>
            {
                dialog.lstProducts.SelectedIndex = 1;
                dialog.textBox_SerialNumber.Text = protection.GenerateSerialNumber();
                // A fresh serial with a made-up code must be refused with one message, and the
                // check returns 0.
                dialog.textBox_UnlockingCode.Text = "NOT-THE-CODE";
                Dialogs.ButtonOf(dialog, "Ok").PerformClick();
            }))
            {
                Assert.Equal(0, protection.CheckForUnlockingCode());
                Assert.Contains("The unlocking code is wrong", Assert.Single(dialogs.Messages));
            }
        }

        [Fact]
        public void StoredProductWithoutMatchingCodeAsksToFixActivation()
        {
            // Only a product ID is stored, with no serial or code. That must bring up a message
            // about fixing the activation instead of the dialog.
            protection.checked_keyLocation = FirstKey;
            protection.StoreProdId(5);
            using (Dialogs dialogs = new Dialogs(dialog => Dialogs.ButtonOf(dialog, "Cancel").PerformClick()))
            {
                Assert.Equal(0, protection.CheckForUnlockingCode());
                Assert.False(dialogs.AskedForCode);
                Assert.Contains("fix the activation", Assert.Single(dialogs.Messages));
            }
        }
    }
}
