// Stand-in for the EAC server (Garbenia Intelli-M Access) as far as its web-server plug-ins see it:
// loads one plug-in assembly through MEF, runs its controllers' discovery, and answers HTTP requests
// on a loopback port with the controller method that the request's verb and path name.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Garbenia.EAC.RuleAction.Discovery;
using Garbenia.EAC.RuleAction.WebServerPlugin;
using HttpServer;
using HttpServer.MVC.Controllers;

public class EacServer
{
    private readonly List<RequestController> _controllers;
    private HttpListener _listener;

    /// <summary>
    /// Loads the plug-in's exports of IWebServerPlugin, whatever their contract name, and runs discovery
    /// </summary>
    public EacServer(string pluginPath, string dataFolder)
    {
        Configuration.DataFolder = dataFolder;
        AssemblyCatalog catalog = new AssemblyCatalog(Assembly.LoadFrom(pluginPath));
        CompositionContainer container = new CompositionContainer(catalog);
        string identity = AttributedModelServices.GetTypeIdentity(typeof(IWebServerPlugin));
        _controllers = catalog.Parts.SelectMany(p => p.ExportDefinitions)
            .Where(e => identity.Equals(e.Metadata[CompositionConstants.ExportTypeIdentityMetadataName]))
            .SelectMany(e => container.GetExportedValue<IWebServerPlugin>(e.ContractName).Controllers).ToList();

        foreach (RequestController controller in _controllers)
        {
            foreach (string step in new string[] { "BeginDiscoverDevice", "EndDiscoverDevice", "BeginDiscoverDevices", "EndDiscoverDevices" })
            {
                MethodInfo method = controller.GetType().GetMethod(step, Type.EmptyTypes);
                if (method != null)
                    method.Invoke(controller, null);
            }
        }
    }

    public IList<RequestController> Controllers
    {
        get { return _controllers; }
    }

    /// <summary>
    /// VERB /A/B/C/D is the public string method {Verb}CD of a controller in namespace A.B
    /// (or {Verb}BCD in namespace A, ...), called on a clone that holds the request. Null: no such method.
    /// </summary>
    public string Handle(string verb, string path, NameValueCollection query, NameValueCollection form)
    {
        string[] parts = path.Trim('/').Split('/');
        verb = verb.Substring(0, 1).ToUpperInvariant() + verb.Substring(1).ToLowerInvariant();
        for (int i = 1; i < parts.Length; i++)
        {
            string space = string.Join(".", parts.Take(i));
            string name = verb + string.Concat(parts.Skip(i));
            foreach (RequestController controller in _controllers.Where(c => c.GetType().Namespace == space))
            {
                MethodInfo method = controller.GetType().GetMethod(name, Type.EmptyTypes);
                if (method == null || method.ReturnType != typeof(string))
                    continue;

                RequestController clone = (RequestController)controller.Clone();
                clone.Request = new HttpRequest { QueryString = new HttpInput(query), Form = new HttpInput(form) };
                return (string)method.Invoke(clone, null);
            }
        }
        return null;
    }

    public void Start(int port)
    {
        _listener = new HttpListener();
        _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        _listener.Start();
        new Thread(Listen) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        _listener.Close();
    }

    private void Listen()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.GetContext();
            }
            catch (Exception)
            {
                return; // stopped
            }
            ThreadPool.QueueUserWorkItem(_ => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        string answer;
        try
        {
            string body = new StreamReader(request.InputStream).ReadToEnd();
            answer = Handle(request.HttpMethod, request.Url.AbsolutePath, request.QueryString, System.Web.HttpUtility.ParseQueryString(body));
            if (answer == null)
            {
                context.Response.StatusCode = 404;
                answer = string.Format("No method answers {0} {1}", request.HttpMethod, request.Url.AbsolutePath);
            }
        }
        catch (Exception e)
        {
            context.Response.StatusCode = 500;
            answer = (e.InnerException ?? e).Message;
        }

        byte[] data = Encoding.UTF8.GetBytes(answer);
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.OutputStream.Write(data, 0, data.Length);
        context.Response.Close();
    }

    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: EacServer.exe <plug-in assembly> <port> <data folder>");
            return 2;
        }

        log4net.Config.BasicConfigurator.Configure();
        EacServer server = new EacServer(args[0], args[2]);
        server.Start(int.Parse(args[1]));
        Console.WriteLine("Listening on http://127.0.0.1:{0}/", args[1]);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
