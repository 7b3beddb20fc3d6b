namespace OfficeHost
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// The add-in's windows as a user sees them: reports each form (dialog, message box) when it
    /// shows and hides, and lets the user press its buttons and type into its fields.
    /// </summary>
    public class Dialogs
    {
        private readonly TextWriter _output;
        private readonly HashSet<Form> _shown = new HashSet<Form>();
        private readonly System.Threading.Timer _timer;

        public Dialogs(TextWriter output)
        {
            _output = output;
            _timer = new System.Threading.Timer(state => Watch(), null, 0, 25);
        }

        public void List()
        {
            foreach (Form form in VisibleForms())
            {
                Say("dialog {0}", Describe(form));
            }
        }

        /// <summary>
        /// Clicks the button with that text or name on a visible form. The click runs on the form's
        /// thread and is not waited for: it may open the next dialog.
        /// </summary>
        public void Press(string button)
        {
            Button target = VisibleForms().SelectMany(f => Controls(f).OfType<Button>())
                .FirstOrDefault(b => Matches(b, button) && b.Enabled && b.Visible);
            if (target == null)
            {
                Say("no button {0}", button);
                return;
            }
            Say("pressed {0}", button);
            target.BeginInvoke((MethodInvoker)target.PerformClick);
        }

        public void Type(string field, string text)
        {
            TextBox target = VisibleForms().SelectMany(f => Controls(f).OfType<TextBox>()).FirstOrDefault(t => Matches(t, field));
            Control choice = target != null ? null : VisibleForms().SelectMany(f => Controls(f))
                .FirstOrDefault(c => (c is ComboBox || c is NumericUpDown || c is CheckBox || c is RadioButton) && Matches(c, field));
            if (choice != null)
            {
                // A list takes the item with that text, a number its value, a box or button true/false.
                choice.Invoke((MethodInvoker)(() =>
                {
                    if (choice is ComboBox)
                        ((ComboBox)choice).SelectedIndex = ((ComboBox)choice).FindStringExact(text);
                    else if (choice is NumericUpDown)
                        ((NumericUpDown)choice).Value = decimal.Parse(text);
                    else if (choice is CheckBox)
                        ((CheckBox)choice).Checked = bool.Parse(text);
                    else
                        ((RadioButton)choice).Checked = bool.Parse(text);
                }));
                Say("set {0} to {1}", field, text);
                return;
            }
            if (target == null)
            {
                Say("no field {0}", field);
                return;
            }
            target.Invoke((MethodInvoker)(() => target.Text = text));
            Say("typed into {0}", field);
        }

        private void Watch()
        {
            try
            {
                List<Form> visible = VisibleForms();
                lock (_shown)
                {
                    foreach (Form form in visible.Where(f => !_shown.Contains(f)))
                    {
                        _shown.Add(form);
                        // Mono makes a dialog shown without an owner the active form's own and
                        // finalizes the forms as the process ends, once GDI+ is gone: detaching
                        // owned forms then throws and the process ends with 255. Office's does not.
                        GC.SuppressFinalize(form);
                        Say("dialog shown: {0}", Describe(form));
                    }
                    foreach (Form form in _shown.Where(f => !visible.Contains(f)).ToList())
                    {
                        _shown.Remove(form);
                        Say("dialog hidden: {0}", form.Name);
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // A form's controls changed while they were read; the next round reads them again.
            }
        }

        /// <summary>
        /// The open forms, read under the lock Mono adds and removes them with, as the add-in's
        /// threads open and close forms meanwhile.
        /// </summary>
        public static List<Form> OpenForms()
        {
            lock (System.Windows.Forms.Application.OpenForms)
            {
                return System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList();
            }
        }

        /// <summary>
        /// Visible, and its thread has ended making its window. Mono gives the form its handle, and
        /// shows it, before it notes that thread: until then Invoke runs the call on the caller's
        /// thread, alongside the form's own thread still making its controls.
        /// </summary>
        public static bool IsShown(Form form)
        {
            return form.Visible && form.IsHandleCreated && form.InvokeRequired;
        }

        private List<Form> VisibleForms()
        {
            return OpenForms().Where(IsShown).ToList();
        }

        private static string Describe(Form form)
        {
            IEnumerable<string> texts = Controls(form).Where(c => (c is Label || c is TextBox) && c.Text.Length > 0).Select(c => "\"" + c.Text + "\"");
            // A message box draws its text itself (Mono keeps it in msgbox_text); a picture box with
            // an image shows as <its name>.
            object message = form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(form);
            texts = (message != null ? new[] { "\"" + message + "\"" } : texts).Concat(Controls(form).OfType<PictureBox>().Where(p => p.Image != null).Select(p => "<" + p.Name + ">"));
            IEnumerable<string> buttons = Controls(form).OfType<Button>().Where(b => b.Visible).Select(b => "[" + b.Text + "]");
            return string.Format("{0} \"{1}\" {2} {3}", form.Name, form.Text, string.Join(" ", texts), string.Join(" ", buttons));
        }

        private static IEnumerable<Control> Controls(Control parent)
        {
            foreach (Control control in parent.Controls.Cast<Control>().ToList())
            {
                yield return control;
                foreach (Control child in Controls(control))
                {
                    yield return child;
                }
            }
        }

        private static bool Matches(Control control, string name)
        {
            return string.Equals(control.Name, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(control.Text.Replace("&", ""), name, StringComparison.OrdinalIgnoreCase);
        }

        private void Say(string format, params object[] args)
        {
            lock (_output)
            {
                _output.WriteLine(format, args);
                _output.Flush();
            }
        }
    }
}
