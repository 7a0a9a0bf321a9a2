/*
 * Gives the MSI custom actions logging, a stored installation directory and regex search and
 * replace on files. Each logging or file call opens a fresh CustomAction on the configured log
 * path, appends to it and closes it on dispose, so no handle stays open between calls.
 * SaveInstallDir goes through a PropertyBag kept as XML at the property-bag path. Both paths
 * default to the temp folder and can be changed with SetLogfile and SetPropertyBag.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Text.RegularExpressions;


namespace Garbenia.Install
{
    public class InstallHelper : IDisposable
    {
        public void SaveInstallDir(string installDir)
        {
            // Remove returns false rather than throwing for a missing key, and the finally adds
            // the new value in any case, so an earlier value is replaced. Disposing the bag writes
            // the file.
            using (PropertyBag bag = new PropertyBag(_propBagFile))
            {
                try
                {
                    bag.Remove("INSTALLDIR");
                }
                finally
                {
                    bag.Add("INSTALLDIR", installDir);
                }
            }
        }

        public InstallHelper()
        {
           string logfile = Path.Combine(Path.GetTempPath(), "IAInstallHelperLog.txt");
           string propbagfile = Path.Combine(Path.GetTempPath(), "IAInstallHelperPropertyBag.dat");

            SetLogfile(logfile);
            SetPropertyBag(propbagfile);
        }

        private string _logfile = string.Empty;
        private string _propBagFile = string.Empty;

        public void Write(string args, params object[] p)
        {
            using (CustomAction ca = new CustomAction(_logfile))
            {
                ca.WriteLine(args, p);
            }
        }

        public void WriteEndOfLine()
        {
            using (CustomAction ca = new CustomAction(_logfile))
            {
                ca.WriteEndOfLine();
            }
        }

        public string SQLServerInstance
        {
            get { return Garbenia.Install.ConfigurationProperties.SQLServerHostNameInstance; }
        }

        /// <summary>
        /// Treats searchText as a regex in multiline mode (^ and $ match at line breaks) and
        /// returns the first match. No match and any error both yield an empty string, with errors
        /// written to the log.
        /// </summary>
        public string FindTextInFile(string filePath, string searchText)
        {
            using (CustomAction ca = new CustomAction(_logfile))
            {
                try
                {
                    ca.WriteLine("Looking for {0} in {1}", searchText, filePath);

                    StreamReader fs = new StreamReader(filePath);
                    string rawData = fs.ReadToEnd();
                    fs.Close();

                    Match m = Regex.Match(rawData, searchText, RegexOptions.Multiline);
                    return m.Value;
                }
                catch (Exception exp)
                {
                    ca.WriteLine(exp.Message);
                }

            }

            return string.Empty;
        }

        /// <summary>
        /// Replaces every match and rewrites the whole file using StreamWriter's default UTF-8
        /// encoding; replaceText may use substitutions such as $1. Errors are logged and swallowed,
        /// so the caller sees no failure.
        /// </summary>
        public void ReplaceTextInFile(string filePath, string searchText, string replaceText)
        {
            using (CustomAction ca = new CustomAction(_logfile))
            {
                try
                {
                    ca.WriteLine("Replacing {0} with {1} in {2}", searchText, replaceText, filePath);

                    StreamReader fs = new StreamReader(filePath);
                    string rawData = fs.ReadToEnd();
                    fs.Close();

                    rawData = Regex.Replace(rawData, searchText, replaceText, RegexOptions.Multiline);

                    StreamWriter stream = new StreamWriter(filePath);
                    stream.Write(rawData);
                    stream.Close();
                }
                catch (Exception exp)
                {
                    ca.WriteLine(exp.Message);
                }

            }
        }

        public void SetLogfile(string logfile)
        {
            _logfile = logfile;
        }
        public void SetPropertyBag(string file)
        {
            _propBagFile = file;
        }

        /// <summary>
        /// Errors such as a locked file are swallowed; File.Delete does nothing when the file is
        /// absent.
        /// </summary>
        public void DeletePropertyBag()
        {
            try
            {
                File.Delete(_propBagFile);
            }
            catch { }
        }

        /// <summary>
        /// Nothing to release, because each call opens and closes its own log.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
