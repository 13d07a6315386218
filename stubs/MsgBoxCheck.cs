// Stand-in for the MsgBoxCheck library: a message box with a "do not show again" check box.
// A ticked box is kept as "True" in the given registry value under HKEY_CURRENT_USER; while it
// is there, Show returns the given answer without showing anything.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MsgBoxCheck
{
    public class MessageBox
    {
        public DialogResult Show(string regKey, string regValue, DialogResult dontShowResult, string checkText,
            string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(regKey))
            {
                object stored = key.GetValue(regValue);
                if (stored != null && stored.ToString().ToLower() == "true")
                    return dontShowResult;

                using (Form form = new Form())
                {
                    form.Text = title;
                    form.FormBorderStyle = FormBorderStyle.FixedDialog;
                    form.StartPosition = FormStartPosition.CenterParent;
                    form.ClientSize = new Size(360, 150);

                    Label text = new Label();
                    text.Text = message;
                    text.SetBounds(12, 12, 336, 80);
                    CheckBox check = new CheckBox();
                    check.Text = checkText;
                    check.SetBounds(12, 95, 250, 24);
                    Button ok = new Button();
                    ok.Text = buttons == MessageBoxButtons.OK ? "OK" : buttons.ToString();
                    ok.DialogResult = dontShowResult;
                    ok.SetBounds(273, 118, 75, 25);
                    form.Controls.AddRange(new Control[] { text, check, ok });
                    form.AcceptButton = ok;

                    DialogResult result = form.ShowDialog();
                    if (check.Checked)
                        key.SetValue(regValue, "True");
                    return result;
                }
            }
        }
    }
}
