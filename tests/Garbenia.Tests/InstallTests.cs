using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Garbenia.Install;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

// INTELLIMACCESS_HOME is process-wide
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garbenia.Tests
{
    public class InstallTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test has its own GUID-named folder,
        /// which serves as the install directory and holds every file the test writes.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public InstallTests()
        {
            Directory.CreateDirectory(_dir);
            // ConfigurationPropertiesReadTheFileOrFallBackToDefaults expects InstallationDirectory
            // to return exactly this value.
            Environment.SetEnvironmentVariable("INTELLIMACCESS_HOME", _dir);
        }

        public void Dispose()
        {
            // These are cleared before the delete, so a later test sees no install directory and
            // no ProgramFiles override unless it sets them itself.
            Environment.SetEnvironmentVariable("INTELLIMACCESS_HOME", null);
            Environment.SetEnvironmentVariable("ProgramFiles", null);
            // The recursive delete also removes the Configuration folder, the registry folder and
            // every temp file the test left.
            Directory.Delete(_dir, true);
        }

        // File.Exists looks for the name with the backslash; XmlDocument.Load reads it as a URI, where the backslash is a slash
        private void WriteProperties(string connectionString)
        {
            // The connection string is pasted in unescaped, so it must hold no XML markup. The
            // report server URL is fixed, and the tests expect the host reports:8080 and the
            // instance EAC to be taken from it.
            string xml = "<configuration><properties><connectionString>" + connectionString + "</connectionString>" +
                "<reportServerUrl>http://reports:8080/ReportServer_EAC</reportServerUrl></properties></configuration>";
            // This is written before the Configuration folder exists. Where the backslash is not a
            // separator, it becomes a file at the top of _dir whose name contains the backslash.
            File.WriteAllText(Path.Combine(_dir, "Configuration\\ConfigurationProperties.xml"), xml);
            Directory.CreateDirectory(Path.Combine(_dir, "Configuration"));
            // The same XML goes under Configuration/ConfigurationProperties.xml, the path that the
            // URI reading of the backslashed name resolves to.
            File.WriteAllText(Path.Combine(_dir, "Configuration", "ConfigurationProperties.xml"), xml);
        }

        private string TempFile(string text)
        {
            // The GUID name gives each call its own file, which Dispose deletes along with the
            // folder.
            string file = Path.Combine(_dir, Guid.NewGuid().ToString());
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void SQLServerInstanceIsHostAndInstanceOfTheConnectionString()
        {
            Session session = new Session();
            // With no properties file yet, the instance falls back to the local default
            // .\PHYSICALSECURITY, and the action still reports Success.
            Assert.Equal(ActionResult.Success, MsiWrapper.SQLServerInstance(session));
            Assert.Equal(@".\PHYSICALSECURITY", session["CA_SQLSERVER"]);

            // The Data Source holds host\instance, and the whole value, instance included, is
            // expected in CA_SQLSERVER.
            WriteProperties(@"Data Source=dbhost\EAC;Initial Catalog=garbenia;Uid=sa;Pwd=secret;");
            MsiWrapper.SQLServerInstance(session);
            Assert.Equal(@"dbhost\EAC", session["CA_SQLSERVER"]);

            // A Data Source with no instance name gives the bare host.
            WriteProperties("Data Source=dbhost;Initial Catalog=garbenia;Integrated Security=SSPI;");
            MsiWrapper.SQLServerInstance(session);
            Assert.Equal("dbhost", session["CA_SQLSERVER"]);

            // no INTELLIMACCESS_HOME, nothing under ProgramFiles: the install directory is two folders above the service's exe
            Environment.SetEnvironmentVariable("INTELLIMACCESS_HOME", null);
            Environment.SetEnvironmentVariable("ProgramFiles", _dir);
            // Mono keeps its emulated registry in the folder that MONO_REGISTRY_PATH names, so the
            // service key below is written under _dir.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(_dir, "registry"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"System\CurrentControlSet\Services\garbenia EAC Data Access"))
                key.SetValue("ImagePath", "\"" + _dir + @"\Core\MsiRelatedServices\Garbenia.EntryAndDetection.DataAccess.exe""");
            // The quoted ImagePath is _dir\Core\MsiRelatedServices\...exe. Two folders up from the
            // exe is _dir, which still holds the last file WriteProperties wrote, so the result
            // stays dbhost.
            MsiWrapper.SQLServerInstance(session);
            Assert.Equal("dbhost", session["CA_SQLSERVER"]);
        }

        [Fact]
        public void FindTextInFileSetsTheFirstMatch()
        {
            Session session = new Session();
            // Two lines match the pattern, and only the first one, port=8080, is expected in
            // CA_MATCH_TEXT.
            session["CA_FILENAME"] = TempFile("name=a\nport=8080\nport=9090\n");
            // Neither port line is at the start of the file, so the ^ anchor has to match at the
            // start of each line.
            session["CA_SEARCH_TEXT"] = @"^port=\d+";
            MsiWrapper.FindTextInFile(session);
            Assert.Equal("port=8080", session["CA_MATCH_TEXT"]);
        }

        [Fact]
        public void FindTextInMissingFileLogsTheError()
        {
            string log = Path.Combine(_dir, "helper.log");
            string missing = Path.Combine(_dir, "missing.txt");
            using (InstallHelper helper = new InstallHelper())
            {
                helper.SetLogfile(log);
                // A missing file gives an empty string instead of an exception. The first log line
                // names the pattern and the file, and the second carries an error that mentions
                // the file name.
                Assert.Equal(string.Empty, helper.FindTextInFile(missing, "port"));
            }
            string[] lines = File.ReadAllLines(log);
            Assert.Equal("Looking for port in " + missing, lines[0]);
            Assert.Contains("missing.txt", lines[1]);
        }

        [Fact]
        public void ReplaceTextInFileReplacesEveryMatch()
        {
            Session session = new Session();
            string file = TempFile("port=8080\nport=9090\n");
            session["CA_FILENAME"] = file;
            session["CA_SEARCH_TEXT"] = @"port=\d+";
            session["CA_REPLACE_TEXT"] = "port=80";
            MsiWrapper.ReplaceTextInFile(session);
            // Every match is replaced, and the \n line breaks are kept as they were.
            Assert.Equal("port=80\nport=80\n", File.ReadAllText(file));
        }

        [Fact]
        public void SaveInstallDirKeepsTheLastDirectoryInThePropertyBag()
        {
            string bagFile = Path.Combine(_dir, "bag.dat");
            using (InstallHelper helper = new InstallHelper())
            {
                helper.SetPropertyBag(bagFile);
                helper.SaveInstallDir(@"C:\First");
                // The second save replaces the INSTALLDIR entry instead of adding one, so the bag
                // read back has a single entry, D:\Second.
                helper.SaveInstallDir(@"D:\Second");
                // A separate PropertyBag opens the same file while the helper is still alive,
                // which checks what SaveInstallDir wrote to the file.
                using (PropertyBag bag = new PropertyBag(bagFile))
                {
                    Assert.Single(bag);
                    Assert.Equal(@"D:\Second", bag["INSTALLDIR"]);
                }
                // DeletePropertyBag removes the bag file itself, which is checked once the helper
                // is disposed.
                helper.DeletePropertyBag();
            }
            Assert.False(File.Exists(bagFile));
        }

        [Fact]
        public void ShellExecuteLogsOutputErrorsAndExitCode()
        {
            string log = Path.Combine(_dir, "ca.log");
            using (CustomAction ca = new CustomAction(log))
            {
                // Program and arguments come as one string split at |. Here the shell writes out
                // to stdout and err to stderr, then exits with 3, and that exit code is returned.
                Assert.Equal(3, ca.DeferredShellExecute("/bin/sh|-c \"echo out; echo err >&2; exit 3\""));
                // A program that cannot be started gives -1 instead of an exception.
                Assert.Equal(-1, ca.ShellExecute(Path.Combine(_dir, "no-such-program"), ""));
            }
            string[] lines = File.ReadAllLines(log);
            // Each entry starts with a stamp such as 12/11/2026 02:05:06.789 PM: followed by the
            // text.
            string stamp = @"^\d\d/\d\d/\d{4} \d\d:\d\d:\d\d\.\d{3} [AP]M: ";
            Assert.Matches(stamp + "Starting command '/bin/sh -c", lines[0]);
            Assert.Matches(stamp + "out$", lines[1]);
            Assert.Matches(stamp + "err$", lines[2]);
            Assert.Matches(stamp + "Command exited with value 3$", lines[3]);
            // Log entries 4 and 6 are left unchecked. Entry 5 starts the second command, and entry
            // 7 gives its -1.
            Assert.Matches(stamp + "Starting command '" + Path.Combine(_dir, "no-such-program"), lines[5]);
            Assert.Matches(stamp + "Command exited with value -1$", lines[7]);
        }

        [Fact]
        public void ConfigurationPropertiesReadTheFileOrFallBackToDefaults()
        {
            WriteProperties(@"Data Source=dbhost\EAC;Initial Catalog=garbenia;Uid=sa;Pwd=secret;");
            Assert.Equal(_dir, ConfigurationProperties.InstallationDirectory);
            Assert.Equal(@"Data Source=dbhost\EAC;Initial Catalog=garbenia;Uid=sa;Pwd=secret;", ConfigurationProperties.SQLConnectionString);
            // A named host such as dbhost does not count as local.
            Assert.False(ConfigurationProperties.SQLServerHostnameIsLocal);
            // The credentials are the Uid and Pwd pairs of the connection string, joined without
            // the trailing semicolon.
            Assert.Equal("Uid=sa;Pwd=secret", ConfigurationProperties.SQLServerCredentials);
            Assert.Equal("sa", ConfigurationProperties.SQLServerUsername);
            Assert.Equal("secret", ConfigurationProperties.SQLServerPassword);
            Assert.Equal("http://reports:8080/ReportServer_EAC", ConfigurationProperties.ReportServerUrl);
            // The hostname keeps the port, and the database instance is the text after
            // ReportServer_ in the URL.
            Assert.Equal("reports:8080", ConfigurationProperties.ReportServerHostname);
            Assert.Equal("EAC", ConfigurationProperties.ReportServerDatabaseInstance);

            WriteProperties("Data Source=(local);Initial Catalog=garbenia;Integrated Security=SSPI;");
            // (local) counts as local. With integrated security and no Uid or Pwd, the credentials
            // fall back to the EACUser default, this time with a trailing semicolon.
            Assert.True(ConfigurationProperties.SQLServerHostnameIsLocal);
            Assert.Equal("Uid=EACUser;Pwd=EACUser;", ConfigurationProperties.SQLServerCredentials);

            Environment.SetEnvironmentVariable("INTELLIMACCESS_HOME", null);
            // Without INTELLIMACCESS_HOME the directory is a fixed Windows path.
            Assert.Equal(@"C:\Program Files\garbenia\Intelli-M Access", ConfigurationProperties.InstallationDirectory);
            // No properties file is read from there, so every value below comes from the defaults:
            // the local PHYSICALSECURITY instance, the EACUser credentials and a report server on
            // localhost.
            Assert.Equal(@"Data Source=.\PHYSICALSECURITY;Initial Catalog=garbenia;Uid=EACUser;Pwd=EACUser;", ConfigurationProperties.SQLConnectionString);
            Assert.True(ConfigurationProperties.SQLServerHostnameIsLocal);
            Assert.Equal("EACUser", ConfigurationProperties.SQLServerUsername);
            Assert.Equal("EACUser", ConfigurationProperties.SQLServerPassword);
            Assert.Equal("http://localhost/ReportServer_PHYSICALSECURITY", ConfigurationProperties.ReportServerUrl);
            Assert.Equal("localhost", ConfigurationProperties.ReportServerHostname);
            Assert.Equal("PHYSICALSECURITY", ConfigurationProperties.ReportServerDatabaseInstance);
        }

        [Fact]
        public void DatesCarryMilliseconds()
        {
            // The invariant culture fixes the month and day names and the date patterns, so the
            // expected strings do not depend on the machine's locale.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            DateTime d = new DateTime(2026, 12, 11, 14, 5, 6, 789);
            // The short form is month/day/year with a 12-hour clock, so 14:05 shows as 02:05 PM,
            // followed by .789 milliseconds.
            Assert.Equal("12/11/2026 02:05:06.789 PM", d.ToShortDateMilliseconds());
            // The long form uses the full weekday and month names and a 24-hour clock, again with
            // milliseconds.
            Assert.Equal("Friday, 11 December 2026 14:05:06.789", d.ToDateMilliseconds());
            Assert.Equal("14:05:06.789", d.ToTimeMilliseconds());
        }
    }
}
