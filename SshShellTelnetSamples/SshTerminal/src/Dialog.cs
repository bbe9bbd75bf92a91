using System;
using System.Drawing;
using System.Windows.Forms;

namespace SshShellTelnetSamples
{
    /// <summary>
    /// Lays out the small dialogs of the window programs: labelled fields one below the other, then OK
    /// and Cancel.
    /// </summary>
    internal static class Dialog
    {
        /// <summary>
        /// A drop-down list of an enum's values, with value selected.
        /// </summary>
        internal static ComboBox NewList(Type enumType, object value)
        {
            var list = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (var item in Enum.GetValues(enumType))
                list.Items.Add(item);
            list.SelectedItem = value;
            return list;
        }

        /// <summary>
        /// Adds a labelled field below those the dialog has (each field is a label and a control).
        /// </summary>
        internal static T AddField<T>(Form dialog, string label, T control) where T : Control
        {
            int top = 12 + dialog.Controls.Count / 2 * 27;
            dialog.Controls.Add(new Label { Text = label, Location = new Point(12, top + 3), AutoSize = true });
            control.SetBounds(140, top, 200, 20);
            dialog.Controls.Add(control);
            return control;
        }

        /// <summary>
        /// Adds OK, which runs ok and closes the dialog, and Cancel below the fields, and sets the
        /// dialog's size and title.
        /// </summary>
        internal static void AddButtons(Form dialog, string title, EventHandler ok)
        {
            int top = 20 + dialog.Controls.Count / 2 * 27;
            var btnOK = new Button { Text = "OK", Location = new Point(184, top), DialogResult = DialogResult.OK };
            var btnCancel = new Button { Text = "Cancel", Location = new Point(265, top), DialogResult = DialogResult.Cancel };
            btnOK.Click += ok;
            dialog.Controls.Add(btnOK);
            dialog.Controls.Add(btnCancel);
            dialog.AcceptButton = btnOK;
            dialog.CancelButton = btnCancel;
            dialog.ClientSize = new Size(352, top + 35);
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = false;
            dialog.MinimizeBox = false;
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.Text = title;
        }
    }
}
