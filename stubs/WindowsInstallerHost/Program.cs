// Stand-in for Windows Installer's part: loads a custom-action assembly, builds a Session from
// NAME=VALUE arguments, calls the named [CustomAction] method and prints its result and the properties.
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: WindowsInstallerHost.exe <assembly> <custom action> [NAME=VALUE ...]");
            return 2;
        }

        MethodInfo action = Assembly.LoadFrom(args[0]).GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
            .FirstOrDefault(m => m.Name == args[1] && m.IsDefined(typeof(CustomActionAttribute), false));
        if (action == null)
        {
            Console.Error.WriteLine("No custom action {0} in {1}", args[1], args[0]);
            return 1;
        }

        // Unlike Windows Installer, whose session also holds package and built-in properties such
        // as ProductCode, this Session holds only the NAME=VALUE arguments.
        Session session = new Session();
        foreach (string pair in args.Skip(2))
        {
            string[] nameValue = pair.Split(new char[] { '=' }, 2);
            session[nameValue[0]] = nameValue.Length > 1 ? nameValue[1] : string.Empty;
        }

        Console.WriteLine("{0} returned {1}", action.Name, action.Invoke(null, new object[] { session }));
        foreach (var property in session.Properties)
        {
            Console.WriteLine("{0}={1}", property.Key, property.Value);
        }
        return 0;
    }
}
