using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LicenseValidator;

namespace LicenseValidator.Tests
{
    /// <summary>
    /// Answers the modal windows that a call opens: the activation dialog through the given answer,
    /// a message box by noting its text and closing it.
    /// </summary>
    internal sealed class Dialogs : IDisposable
    {
        private readonly Timer timer = new Timer { Interval = 100 };
        private readonly HashSet<Form> seen = new HashSet<Form>();
        public readonly List<string> Messages = new List<string>();
        public bool AskedForCode;

        public Dialogs(Action<AskUnlockingCodeForm> answer)
        {
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(seen.Add).ToList())
                {
                    AskUnlockingCodeForm dialog = form as AskUnlockingCodeForm;
                    if (dialog == null)
                    {
                        Messages.Add(TextOf(form));
                        form.Close();
                    }
                    else if (answer != null)
                    {
                        AskedForCode = true;
                        answer(dialog);
                    }
                }
            };
            timer.Start();
        }

        public void Dispose()
        {
            timer.Dispose();
        }

        public static Button ButtonOf(Form form, string text)
        {
            return form.Controls.OfType<Button>().Single(button => button.Text == text);
        }

        // Mono's message box draws its text, so it is read from the form's own string fields.
        private static string TextOf(Form form)
        {
            return string.Join("\n", form.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(field => field.FieldType == typeof(string)).Select(field => field.GetValue(form)));
        }
    }
}
