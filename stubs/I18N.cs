// Stand-in for the Talsatec.Internationalisation library, which no registry serves. It holds only
// what the form calls: it reads the language file of the current UI culture from a folder of
// UTF-8 files with one key=value line each, and returns the text of a key.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Talsatec.Internationalisation
{
    public class I18N
    {
        private readonly Dictionary<string, string> mTexts = new Dictionary<string, string>();

        /// <summary>
        /// Reads &lt;language&gt;.txt from the folder, e.g. de.txt, or en.txt where there is none.
        /// </summary>
        public I18N(string folder)
        {
            var file = Path.Combine(folder, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName + ".txt");
            if (!File.Exists(file))
            {
                file = Path.Combine(folder, "en.txt");
            }
            foreach (var line in File.ReadAllLines(file, Encoding.UTF8))
            {
                int split = line.IndexOf('=');
                if (split > 0)
                {
                    mTexts[line.Substring(0, split)] = line.Substring(split + 1);
                }
            }
        }

        public string this[string key]
        {
            get { return mTexts[key]; }
        }
    }
}
