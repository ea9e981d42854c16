/*
 * Reads text files with a detected encoding and builds file names from patterns. LoadConfiguration
 * finds a file in the Config folder one level above the assembly's directory and reads it through
 * ReadFile, which asks the Ude charset detector for the encoding. GetNameFilePattern first
 * substitutes clock, GUID and tick placeholders. It then resolves {xpath|...|} and {valuetxt|...|}
 * tokens against the supplied content, and finally strips / : * < > and |.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Ude;

namespace torrelio.MicroFlow.Util
{
    public static class FileHelper
    {
        /// <summary>
        /// Returns an empty string, not null, when the folder or file is missing.
        /// </summary>
        public static string LoadConfiguration(string configName)
        {
            var path = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            var absoluteFileDirectory = Path.Combine(path, "Config");

            if (Directory.Exists(absoluteFileDirectory))
            {
                var absoluteFilePath = Path.Combine(absoluteFileDirectory, configName);
                if (File.Exists(absoluteFilePath))
                {
                    return ReadFile(absoluteFilePath);
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// When detection fails, the file is read a second time and ReadAllText picks the encoding
        /// from a BOM or defaults to UTF-8.
        /// </summary>
        public static string ReadFile(string path)
        {
            var content = File.ReadAllBytes(path);
            var encoding = GetUdeEncoding(content);
            string contentString = String.Empty;

            if (encoding != null)
            {
                contentString = encoding.GetString(content);
            }
            else
            {
                contentString = File.ReadAllText(path);
            }
            return contentString;
        }

        /// <summary>
        /// Returns null when Ude names no charset; Encoding.GetEncoding throws for a name the
        /// platform does not support.
        /// </summary>
        public static Encoding GetUdeEncoding(byte[] content)
        {
            using (MemoryStream ms = new MemoryStream(content))
            {
                CharsetDetector cdet = new CharsetDetector();
                cdet.Feed(ms);
                cdet.DataEnd();
                if (cdet.Charset != null)
                {
                    return Encoding.GetEncoding(cdet.Charset);
                }
            }
            return null;
        }

        public static String RemoveBOM(String contents)
        {
            // One leading U+FEFF is dropped only when the string is longer than one character. If
            // the string then starts with the three-character sequence, Replace removes every
            // occurrence of it, not just the first.
            if (contents.Length > 1 && contents.Substring(0, 1).ToCharArray()[0] == '\xFEFF')
            {
                contents = contents.Substring(1);
            }

            if (contents.StartsWith("ï»¿"))
            {
                contents = contents.Replace("ï»¿", "");
            }
            return contents;
        }

        public static String GetNameFilePattern(String namePattern, String content = null)
        {
            // Placeholders match in any case, and each one reads DateTime.Now afresh. {Date} uses
            // the current culture's short date, and any slashes in it are removed at the end.
            namePattern = Regex.Replace(namePattern, "{Date}", DateTime.Now.ToShortDateString(), RegexOptions.IgnoreCase);
            namePattern = Regex.Replace(namePattern, "{Year}", DateTime.Now.ToString("yyyy"), RegexOptions.IgnoreCase);
            namePattern = Regex.Replace(namePattern, "{Month}", DateTime.Now.ToString("MM"), RegexOptions.IgnoreCase);
            namePattern = Regex.Replace(namePattern, "{Day}", DateTime.Now.ToString("dd"), RegexOptions.IgnoreCase);
            // Example: a time of 14:30:05.123 gives 143005123.
            namePattern = Regex.Replace(namePattern, "{time}", DateTime.Now.ToString("HHmmssfff"), RegexOptions.IgnoreCase);
            namePattern = Regex.Replace(namePattern, "{Guid}", Guid.NewGuid().ToString(), RegexOptions.IgnoreCase);
            namePattern = Regex.Replace(namePattern, "{Ticks}", DateTime.Now.Ticks.ToString(), RegexOptions.IgnoreCase);
            if (namePattern.ToLower().IndexOf("{xpath") != -1)
            {
                namePattern = XPathPatternNameReplace(namePattern, "{xpath", namePattern, content);
            }
            if (namePattern.ToLower().IndexOf("{valuetxt") != -1)
            {
                namePattern = XpathTxtPatternNameReplace("{valuetxt", namePattern, content);
            }
            return RemovingSpecialCharacters(namePattern);
        }

        /// <summary>
        /// Each pass takes the text between the first two pipes of the not-yet-consumed name as the
        /// XPath, and deletes that token from the working copy so the next pass reaches the next
        /// token. It then replaces the token in the result with the value the XPath selects from
        /// content, after namespaces are removed. Example: Inv_{xpath|/a/b|}.xml with content
        /// &lt;a&gt;&lt;b&gt;42&lt;/b&gt;&lt;/a&gt; gives Inv_42.xml.
        /// </summary>
        private static String XPathPatternNameReplace(String selectedPattern, String patternName, String namePattern, String content)
        {
            String nameFileWork = namePattern;
            String patternFixe = String.Empty;
            while (selectedPattern.ToLower().Contains(patternName))
            {
                String xPath = nameFileWork.Split('|')[1];
                patternFixe = patternName + "|" + xPath + "|}";
                nameFileWork = Regex.Replace(nameFileWork, Regex.Escape(patternFixe), "", RegexOptions.IgnoreCase);
                selectedPattern = Regex.Replace(selectedPattern, Regex.Escape(patternFixe), match => XmlHelper.GetValueByXPathComplete(content, xPath, true), RegexOptions.IgnoreCase);
            }
            return selectedPattern;
        }

        private static String XpathTxtPatternNameReplace(String patternName, String namePattern, String content)
        {
            String[] patternValueTxtConcat = namePattern.Split('|')[1].Split('§');
            String delimiterLineTxt = patternValueTxtConcat[0];
            String numberLineXpathTxt = patternValueTxtConcat[1];
            Int32 positionInLineXpathTxt = Int32.Parse(patternValueTxtConcat[2]);

            String patternFixe = patternName + "|" + delimiterLineTxt + "§" + numberLineXpathTxt + "§" + positionInLineXpathTxt + "|}";
            String value = String.Empty;

            value = GetValueText(content, numberLineXpathTxt, delimiterLineTxt, positionInLineXpathTxt);
            namePattern = namePattern.Replace(patternFixe, value);
            return namePattern;
        }

        /// <summary>
        /// Finds the first line that starts with the prefix followed by the delimiter, splits it on
        /// each delimiter character and returns the field at the given index. Returns an empty
        /// string when no line matches; an index past the last field throws.
        /// </summary>
        public static String GetValueText(String content, String numberLineXpathTxt, String delimiterLineTxt, Int32 positionInLineXpathTxt)
        {
            using (StringReader reader = new StringReader(content))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith(numberLineXpathTxt + delimiterLineTxt))
                    {
                        return line.Split(delimiterLineTxt.ToCharArray())[positionInLineXpathTxt];
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Removes only these six characters; others, such as backslash, ? and quotes, are kept.
        /// </summary>
        private static String RemovingSpecialCharacters(String selectedPattern)
        {
            return selectedPattern
                .Replace("/", String.Empty)
                .Replace(":", String.Empty)
                .Replace("*", String.Empty)
                .Replace("<", String.Empty)
                .Replace(">", String.Empty)
                .Replace("|", String.Empty);
        }
    }
}
