using System.Collections.Generic;
using System.IO;

namespace TrackIt.Core.Localization
{
    /// <summary>
    /// Gives the text of a metadata id, read from the Localization.txt data file (id, a tab, the
    /// text, one a line).
    /// </summary>
    public class Localizer
    {
        private readonly Dictionary<int, string> _texts = new Dictionary<int, string>();

        internal Localizer(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] parts = line.Split('\t');
                if (parts.Length == 2)
                {
                    _texts[int.Parse(parts[0])] = parts[1];
                }
            }
        }

        /// <summary>
        /// Empty for an id the data file does not hold.
        /// </summary>
        public string this[int metadataId]
        {
            get { string text; return _texts.TryGetValue(metadataId, out text) ? text : string.Empty; }
        }
    }

    public static class Localization
    {
        private static Localizer _defaultLocalizer;

        public static Localizer GetDefaultLocalizer()
        {
            if (_defaultLocalizer == null)
            {
                using (StreamReader reader = new StreamReader(typeof(Localization).Assembly.GetManifestResourceStream("Localization.txt")))
                {
                    _defaultLocalizer = new Localizer(reader);
                }
            }
            return _defaultLocalizer;
        }
    }
}
