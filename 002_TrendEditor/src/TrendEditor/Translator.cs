using System;
using System.Text;

namespace TrendEditor
{
    /// <summary>
    /// Handles the display language. 
    /// 
    /// When a resource is to be displayed, the following checks:
    /// Is the resource defined in the current language? 
    ///     Yes - display the resource
    ///     
    /// No - is the label key defined in the default language?
    ///     Yes - display the default language resource (default language is English when this class is written)
    ///     
    /// No - display the label key name.
    /// </summary>
    public class Translator
    {
        /// <summary>
        /// Lookups here pass no culture, so the thread's CurrentUICulture applies rather than
        /// translate.Culture.
        /// </summary>
        static System.Resources.ResourceManager translateResource = translate.ResourceManager;

        /// <summary>
        /// The name of the current UI culture, such as "en-US".
        /// </summary>
        public static string Locale
        {
            get { return System.Threading.Thread.CurrentThread.CurrentUICulture.Name; }
        }

        public static string resTranslate(string name)
        {
            string resourceTranslation = translateResource.GetString(name);


            if (resourceTranslation == null)
            {
                resourceTranslation = name;
            }

            // Resource texts store literal \n and \t sequences. These become a real line break and
            // tab, also when the key itself is returned.
            return resourceTranslation.Replace("\\n", Environment.NewLine).Replace("\\t", "\t");
        }

        public static bool isAscii(string testString)
        {
            System.Text.Encoding e = System.Text.Encoding.ASCII; // Set to ASCII

            // ASCII encoding turns every character above 127 into '?', so the round trip differs
            // and "é" gives false.
            byte[] buffer = e.GetBytes(testString);
            char[] chars = new char[e.GetCharCount(buffer, 0, buffer.Length)];
            e.GetChars(buffer, 0, buffer.Length, chars, 0);

            string output = new string(chars);

            return (output == testString);
        }        

        /// <summary>
        /// Looks up the resource for a label key.
        /// </summary>
        /// <param name="text">The text for the label key.</param>
        /// <returns>
        /// Returns the resource text if the label key is defined and not empty,
        /// otherwise returns the text.
        /// </returns>
        public static string compressString(string text)
        {
            string resourceTranslation = translateResource.GetString(text);

            // Unlike resTranslate, an empty resource also falls back to text, and escape sequences
            // are not converted.
            if (!string.IsNullOrEmpty(resourceTranslation))
            {
                return resourceTranslation;
            }
            else
            {
                return text;
            }
        }
    }
}
