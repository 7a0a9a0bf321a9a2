/*
 * Exposes InstallHelper operations as Windows Installer custom actions that exchange data through
 * session properties. Each action returns Success even when the helper failed, because the helper
 * logs errors to its own file and yields empty results instead.
 */
using System.Runtime.Remoting;
using Microsoft.Win32;
using Microsoft.Deployment.WindowsInstaller;


namespace Garbenia.Install
{
    public class MsiWrapper
    {
        [CustomAction]
        public static ActionResult SQLServerInstance(Session session)
        {
            session.Log("Setting SQLServerInstance");

            using(InstallHelper ih = new InstallHelper())
            {
                // CA_SQLSERVER receives host or host\instance, built from configuration defaults
                // when the file can't be read.
                session["CA_SQLSERVER"] = ih.SQLServerInstance;
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult FindTextInFile(Session session)
        {
            session.Log("Setting FindTextInFile");

            using (InstallHelper ih = new InstallHelper())
            {
                string fileName = session["CA_FILENAME"];
                string searchText = session["CA_SEARCH_TEXT"];

                // CA_MATCH_TEXT is empty when nothing matched or the file couldn't be read.
                session["CA_MATCH_TEXT"] = ih.FindTextInFile(fileName, searchText);
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult ReplaceTextInFile(Session session)
        {
            session.Log("Setting ReplaceTextInFile");

            using (InstallHelper ih = new InstallHelper())
            {
                string fileName = session["CA_FILENAME"];
                string searchText = session["CA_SEARCH_TEXT"];
                string replaceTo = session["CA_REPLACE_TEXT"];

                // CA_REPLACE_TEXT may contain regex substitutions such as $1.
                ih.ReplaceTextInFile(fileName, searchText, replaceTo);
            }

            return ActionResult.Success;
        }
    }
}
