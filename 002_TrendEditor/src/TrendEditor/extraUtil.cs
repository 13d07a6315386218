/*
 * Checks whether text survives an ASCII round trip and, when it does not, tells the user which
 * characters were lost. The overloads fill in defaults and pass them down to the five-argument
 * isAscii. That method shows either a plain error box or a warning that the user can silence. The
 * "don't show again" choice is stored as a value under a current-user registry key, which
 * warningsDisabled reads and clearNoWarningsFlag deletes.
 */
namespace TrendEditor
{
    using MsgBoxCheck;
    using System;
    using System.Text;
    using System.Windows.Forms;

    internal class extraUtil
    {
        /// <summary>
        /// Data shorter than this many characters (16) is quoted in full in the message; longer
        /// data is left out.
        /// </summary>
        private const int showStringInMessageTreshold = 0x10;
        private const string regKey = @"Software\Zalrevel Medical\Trend Editor";
        private const string regValue1 = "DontShowAsciiWarningAgain";
        /// <summary>
        /// Holds the offending characters from the most recent failed check, wrapped in
        /// parentheses.
        /// </summary>
        private static string latestNonAscii = string.Empty;
        /// <summary>
        /// After each warning its Visible flag is set to whether warnings are now disabled; callers
        /// replace it with a real menu item.
        /// </summary>
        public static System.Windows.Forms.MenuItem menuItemToUpdate = new System.Windows.Forms.MenuItem();

        public static bool isAscii(string data, IWin32Window owner)
        {
            return isAscii(data, owner, true);
        }

        public static bool isAscii(string data, IWin32Window owner, bool notify)
        {
            return isAscii(data, owner, notify, false);
        }

        /// <summary>
        /// Selects the error or warning text that is appended after the character details.
        /// </summary>
        public static bool isAscii(string data, IWin32Window owner, bool notify, bool error)
        {
            string str = string.Empty;
            if (error)
            {
                str = translate.ErrorNonAscii;
            }
            else
            {
                str = translate.WarningNonAscii;
            }
            return isAscii(data, owner, notify, error, str);
        }

        public static bool isAscii(string data, IWin32Window owner, bool notify, bool error, string message)
        {
            Encoding encoding = Encoding.ASCII;
            byte[] bytes = encoding.GetBytes(data);
            char[] chars = new char[encoding.GetCharCount(bytes, 0, bytes.Length)];
            encoding.GetChars(bytes, 0, bytes.Length, chars, 0);
            string asciiText = new string(chars);
            // Encoding.ASCII turns each non-ASCII character into '?', so any change means the data
            // had non-ASCII content; e.g. "café" decodes to "caf?".
            if (asciiText == data)
            {
                return true;
            }
            // For "café" this gives "é", stored as "(é)".
            latestNonAscii = returnDiff(asciiText, data);
            latestNonAscii = "(" + latestNonAscii + ")";
            if (notify)
            {
                if (data.Length < showStringInMessageTreshold)
                {
                    message = "'" + data + "' " + translate.containsNonStandardChar + " " + latestNonAscii + "\n\n" + message;
                }
                else
                {
                    message = translate.nonStandardCharUsed + " " + latestNonAscii + "\n\n" + message;
                }
                if (error)
                {
                    System.Windows.Forms.MessageBox.Show(owner, message, translate.error, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                else
                {
                    // This dialog gets the registry key and value names so it can record the
                    // user's "don't show again" choice.
                    new MsgBoxCheck.MessageBox().Show(regKey, regValue1, DialogResult.OK, translate.dontShowAgain, message, translate.warning, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    menuItemToUpdate.Visible = warningsDisabled();
                }
            }
            return false;
        }

        /// <summary>
        /// Collects the characters of org that differ from ascii at the same position, each listed
        /// once, comparing only up to the shorter length.
        /// </summary>
        private static string returnDiff(string ascii, string org)
        {
            string diff = string.Empty;
            int length;
            if (ascii.Length >= org.Length)
            {
                length = org.Length;
            }
            else
            {
                length = ascii.Length;
            }
            for (int i = 0; i < length; i++)
            {
                string original = org.Substring(i, 1);
                if (ascii.Substring(i, 1) != original && diff.IndexOf(original) < 0)
                {
                    diff += original;
                }
            }
            return diff;
        }

        public static void clearNoWarningsFlag()
        {
            try
            {
                // CreateSubKey opens the key or creates it, and passing false keeps DeleteValue
                // from throwing when the value is absent.
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Zalrevel Medical\Trend Editor");
                key.DeleteValue("DontShowAsciiWarningAgain", false);
            }
            catch (Exception)
            {
            }
        }

        public static bool warningsDisabled()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Zalrevel Medical\Trend Editor");
                object obj2 = key.GetValue("DontShowAsciiWarningAgain");
                if (obj2 != null)
                {
                    // Any stored value whose text equals "true", ignoring case, disables the
                    // warning.
                    return (obj2.ToString().ToLower() == "true");
                }
                return false;
            }
            catch (Exception)
            {
                // If the registry cannot be read, warnings are treated as disabled.
                return true;
            }
        }
    }
}
