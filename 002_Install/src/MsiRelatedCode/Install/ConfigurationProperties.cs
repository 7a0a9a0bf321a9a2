/*
 * Reads installer settings from a configuration XML file and falls back to hard-coded defaults
 * whenever the file, a node or any parsing step fails. The file is located through an environment
 * variable, a fixed Program Files folder or a Windows service's registry entry. Every property
 * reloads and parses the file on each get, so nothing is cached and two reads can differ if the
 * file changes in between. The SQL properties all parse the same connectionString node by
 * splitting it on delimiters. The combined ones (host plus instance, locality, user name,
 * password) are built by calling the simpler ones, and the report server properties split the
 * reportServerUrl node the same way.
 */
using System;
using System.Xml;
using System.IO;
using Microsoft.Win32;
using System.Security;
using Microsoft.Deployment.WindowsInstaller;

namespace Garbenia.Install
{
    public class ConfigurationProperties
    {
        /// <summary>
        /// Prefers the directory named by the install-home environment variable when it exists,
        /// with trailing backslashes stripped. Directory.Exists returns false for an unset
        /// variable, so that case goes on to the installDirectory node. Any failure, such as a
        /// missing file or a missing node (a null node throws when read), yields the built-in
        /// default path.
        /// </summary>
        public static string InstallationDirectory
        {
            get
            {
                string rv = string.Empty;
                try
                {
                    String iaHome = Environment.GetEnvironmentVariable("INTELLIMACCESS_HOME");

                    if (Directory.Exists(iaHome))
                    {
                        return iaHome.TrimEnd(new char[] { '\\' });
                    }
                    else
                    {
                        XmlDocument doc = new XmlDocument();
                        string propertiesFile = FindConfigurationPropertiesXmlFile();
                        doc.Load(@propertiesFile);

                        XmlNode node = doc.SelectSingleNode("configuration/properties/installDirectory");

                        rv = node.InnerXml;
                    }
                }
                catch
                {
                    rv = @"C:\Program Files\garbenia\Intelli-M Access";
                }

                return rv;
            }
        }

        /// <summary>
        /// Returns the connectionString node's inner XML verbatim; if the file can't be found or
        /// loaded or the node is missing, the built-in default connection string is returned
        /// instead.
        /// </summary>
        public static string SQLConnectionString
        {
            get
            {
                string rv = string.Empty;

                try
                {
                    XmlDocument doc = new XmlDocument();
                    string propertiesFile = FindConfigurationPropertiesXmlFile();
                    doc.Load(@propertiesFile);

                    XmlNode node = doc.SelectSingleNode("configuration/properties/connectionString");

                    rv = node.InnerXml;
                }
                catch
                {
                    //Default
                    rv = @"Data Source=.\PHYSICALSECURITY;Initial Catalog=garbenia;Uid=EACUser;Pwd=EACUser;";
                }


                return rv;
            }
        }

        /// <summary>
        /// Takes the text before the first semicolon and splits it on '=' and backslash, so the
        /// third piece is the named instance: Data Source=.\SQLX gives the pieces Data Source, .
        /// and SQLX, hence SQLX. With no backslash only two pieces exist and the result is empty,
        /// which SQLServerHostNameInstance treats as no instance. This relies on the data source
        /// being the first entry in the string.
        /// </summary>
        public static string SQLServerInstance
        {
            get
            {
                string rv = string.Empty;

                try
                {
                    XmlDocument doc = new XmlDocument();
                    string propertiesFile = FindConfigurationPropertiesXmlFile();
                    doc.Load(@propertiesFile);

                    XmlNode node = doc.SelectSingleNode("configuration/properties/connectionString");

                    string[] pieces = node.InnerXml.Split(new char[] {';'});
                    string[] server_split = pieces[0].Split(new char[] {'=', '\\'});

                    if (server_split.Length > 2)
                    {
                        rv = server_split[2];
                    }
                    else
                    {
                        rv = "";
                    }
                }
                catch
                {
                    //Default
                    rv = @"PHYSICALSECURITY";
                }


                return rv;
            }
        }

        /// <summary>
        /// Splits the whole connection string on '=', ';' and backslash and returns the second
        /// piece, the value after the first '=': Data Source=srv\SQLX;... starts Data Source, srv,
        /// SQLX, so srv is returned. Falls back to '.' (local machine) on any failure.
        /// </summary>
        public static string SQLServerHostname
        {
            get
            {
                string rv = string.Empty;

                try
                {
                    XmlDocument doc = new XmlDocument();
                    string propertiesFile = FindConfigurationPropertiesXmlFile();
                    doc.Load(@propertiesFile);

                    XmlNode node = doc.SelectSingleNode("configuration/properties/connectionString");

                    string[] pieces = node.InnerXml.Split(new char[] { '=', ';', '\\' });

                    return pieces[1];
                }
                catch
                {
                    //Default
                    rv = @".";
                }


                return rv;
            }
        }

        /// <summary>
        /// Joins host and instance as host\instance, or returns just the host when the instance is
        /// empty. Each part reloads the file separately and falls back to its own default on
        /// failure.
        /// </summary>
        public static string SQLServerHostNameInstance
        {
            get
            {
                string rv = SQLServerInstance;

                if (rv.Length > 0)
                {
                    return string.Format(@"{0}\{1}", SQLServerHostname, rv);
                }
                else
                {
                    return SQLServerHostname;
                }

            }
        }

        /// <summary>
        /// Counts the host as local when it contains "local" (which covers forms like localhost),
        /// or is "." or the IPv4 loopback address. The checks are case-sensitive, and any other
        /// name or address is treated as remote.
        /// </summary>
        public static bool SQLServerHostnameIsLocal
        {
            get
            {
                string rv = SQLServerHostname;

                if (rv.Contains("local") || rv == "." || rv == "127.0.0.1")
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Splits on '=', ';' and backslash, finds the pieces containing uid and pwd
        /// case-insensitively, and takes the piece after each; with several matches the last one
        /// wins. Example: ...;Uid=app;Pwd=p1; yields ..., Uid, app, Pwd, p1, so the result is
        /// Uid=app;Pwd=p1. A missing uid or pwd, or one in the final piece with no value after it,
        /// ends in the default credentials.
        /// </summary>
        public static string SQLServerCredentials
        {
            get
            {
                string rv = string.Empty;

                try
                {
                    XmlDocument doc = new XmlDocument();
                    string propertiesFile = FindConfigurationPropertiesXmlFile();
                    doc.Load(propertiesFile);

                    XmlNode node = doc.SelectSingleNode("configuration/properties/connectionString");

                    string[] pieces = node.InnerXml.Split(new char[] { '=', ';', '\\' });


                    // Zero can stand for "not found" because a found value index is always the
                    // match index plus one, so it is at least 1.
                    int uid = 0;
                    int pwd = 0;

                    //look for users and passwords
                    for (int i = 0; i < pieces.Length; i++)
                    {
                        if (pieces[i].ToLower().Contains("uid"))
                        {
                            uid = i + 1;
                        }
                        if (pieces[i].ToLower().Contains("pwd"))
                        {
                            pwd = i + 1;
                        }
                    }

                    if (uid == 0 || pwd == 0)
                        throw new Exception();

                    // Built without a trailing semicolon, while the default below has one;
                    // SQLServerUsername and SQLServerPassword read fixed indexes that work with
                    // either form.
                    return String.Format("Uid={0};Pwd={1}",
                        pieces[uid],
                        pieces[pwd]);
                }
                catch
                {
                    //Default
                    return "Uid=EACUser;Pwd=EACUser;";
                }
            }
        }

        /// <summary>
        /// Splitting the credentials on '=' and ';' gives Uid, user, Pwd, password, so index 1 is
        /// the user name.
        /// </summary>
        public static string SQLServerUsername
        {
            get
            {
                string rv = string.Empty;

                try
                {
                    string[] pieces = SQLServerCredentials.Split(new char[] { '=', ';' });

                    return pieces[1];
                }
                catch
                {
                    //Default
                    rv = @"EACUser";
                }


                return rv;
            }
        }

        /// <summary>
        /// Same split as SQLServerUsername; index 3 is the password.
        /// </summary>
        public static string SQLServerPassword
        {
            get
            {
                string rv = string.Empty;

                try
                {
                    string[] pieces = SQLServerCredentials.Split(new char[] { '=', ';' });

                    return pieces[3];
                }
                catch
                {
                    //Default
                    rv = @"EACUser";
                }


                return rv;
            }

        }


        /// <summary>
        /// Returns the reportServerUrl node text as-is. On any failure it builds a localhost
        /// default for the default report server instance, with port 8080 added when OSVersionEx
        /// reports Windows XP.
        /// </summary>
        public static string ReportServerUrl
        {
            get
            {
                string rv = string.Empty;

                try
                {
                    XmlDocument doc = new XmlDocument();
                    string propertiesFile = FindConfigurationPropertiesXmlFile();
                    doc.Load(@propertiesFile);

                    XmlNode node = doc.SelectSingleNode("configuration/properties/reportServerUrl");

                    return node.InnerXml;
                }
                catch
                {
                    rv = @"http://localhost/ReportServer_PHYSICALSECURITY";

                    if (OSVersionEx.SystemInfo.Version == OSVersionEx.WindowsVersion.WindowsXP)
                    {
                        rv = @"http://localhost:8080/ReportServer_PHYSICALSECURITY";
                    }
                }

                return rv;
            }
        }


        /// <summary>
        /// Splitting a URL on '/' yields the scheme with its colon, an empty piece from the double
        /// slash, then the authority. Piece 2 is therefore the host, including any :port suffix.
        /// The fallback is plain localhost with no port, whatever the OS.
        /// </summary>
        public static string ReportServerHostname
        {
            get
            {
                string rv = string.Empty;

                try
                {
                    XmlDocument doc = new XmlDocument();
                    string propertiesFile = FindConfigurationPropertiesXmlFile();
                    doc.Load(@propertiesFile);

                    XmlNode node = doc.SelectSingleNode("configuration/properties/reportServerUrl");

                    string[] pieces = node.InnerXml.Split(new char[] { '/' });
                    rv = pieces[2];

                }
                catch
                {
                    rv = "localhost";
                }

                return rv;
            }
        }

        /// <summary>
        /// Takes the last path segment and returns the text after its first underscore, so a
        /// segment ReportServer_SQLX gives SQLX. A segment with no underscore, or an empty one left
        /// by a trailing slash, throws on index 1 and returns the default.
        /// </summary>
        public static string ReportServerDatabaseInstance
        {
            get
            {
                string rv = string.Empty;

                try
                {
                    XmlDocument doc = new XmlDocument();
                    string propertiesFile = FindConfigurationPropertiesXmlFile();
                    doc.Load(@propertiesFile);

                    XmlNode node = doc.SelectSingleNode("configuration/properties/reportServerUrl");

                    string[] pieces = node.InnerXml.Split(new char[] { '/' });
                    string[] pieces2 = pieces[pieces.Length - 1].Split(new char[] {'_'});
                    rv = pieces2[1];

                }
                catch
                {
                    rv = "PHYSICALSECURITY";
                }

                return rv;
            }
        }

        /// <summary>
        /// Tries three locations in order and moves on whenever the candidate file doesn't exist.
        /// First the Configuration subfolder under the install-home environment variable, then a
        /// fixed folder under Program Files, then the installation root derived from a service's
        /// ImagePath under HKLM. The registry-derived path is returned without an existence check,
        /// and a missing service key or ImagePath gives an empty string. Callers rely on doc.Load
        /// throwing in those cases to reach their defaults.
        /// </summary>
        private static string FindConfigurationPropertiesXmlFile()
        {
            string rv = string.Empty;

            //use the environment variable first
            string tmpIaHome = Environment.GetEnvironmentVariable("INTELLIMACCESS_HOME");

            if (!String.IsNullOrEmpty(tmpIaHome))
            {
                rv = Path.Combine(Environment.GetEnvironmentVariable("INTELLIMACCESS_HOME"), "Configuration\\ConfigurationProperties.xml");
            }

            //we didn't find it from the environment variable. 
            //next, use the "Program Files" path
            if (!File.Exists(rv))
            {
                rv = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"), "Garbenia\\Intelli-M Access\\Configuration\\ConfigurationProperties.xml");                
            }

            
            //next, look in the registry for the service path to find the installed dir
            if (!File.Exists(rv))
            {
                string tmpProgramFiles = string.Empty;
                // Reset so the Path.Combine chain below starts from nothing instead of the failed
                // Program Files candidate.
                rv = string.Empty;
                RegistryKey HKLM = Microsoft.Win32.Registry.LocalMachine;

                RegistryKey iaEdAccess = HKLM.OpenSubKey(@"System\CurrentControlSet\Services\garbenia EAC Data Access");
                if (iaEdAccess != null)
                {
                    // The empty default keeps tmpProgramFiles empty when the ImagePath value is
                    // absent, which skips the parsing below.
                    tmpProgramFiles = (string)iaEdAccess.GetValue("ImagePath", "");
                }

                if (!string.IsNullOrEmpty(tmpProgramFiles))
                {
                    //"C:\Program Files\Garbenia\Intelli-M Access\Core\MsiRelatedServices\Garbenia.EntryAndDetection.DataAccess.exe"
                    tmpProgramFiles = tmpProgramFiles.TrimEnd(new char[] { '"' });
                    tmpProgramFiles = tmpProgramFiles.TrimStart(new char[] { '"' });
                    string[] strPieces = tmpProgramFiles.Split(new char[] { '\\' });

                    // The drive piece gets an explicit backslash because Path.Combine of a bare
                    // drive such as C: and a folder produces a drive-relative path like C:Folder.
                    rv = Path.Combine(rv, strPieces[0]+"\\");

                    // Stopping at Length - 3 drops the last three pieces, the executable and its
                    // two parent folders: X:\A\B\Core\Svc\app.exe has six pieces, indexes 1 and 2
                    // are kept, giving X:\A\B.
                    for (int pieceNum = 1; pieceNum < strPieces.Length - 3; pieceNum++)
                    {
                        rv = Path.Combine(rv, strPieces[pieceNum]);
                    }

                    rv = Path.Combine(rv, "Configuration\\ConfigurationProperties.xml");
                }
            }

            return rv;
        }
    }
}
