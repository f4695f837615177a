using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The program's root is the tests' base folder: each test starts there with no data folder and no
// settings beside the exe, and disposes the launcher it opened.
public abstract class LauncherTestBase : IDisposable
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly string[] RootFiles = { "玩家名.txt", "玩家名历史.txt", "启动设置.txt", "launcher.ps1", "launcher.log" };
    protected readonly string root = AppDomain.CurrentDomain.BaseDirectory;
    internal JiezhuangLauncher launcher;

    protected LauncherTestBase()
    {
        if (Directory.Exists(Path.Combine(root, "data"))) Directory.Delete(Path.Combine(root, "data"), true);
        foreach (string name in RootFiles) File.Delete(Path.Combine(root, name));
    }

    public virtual void Dispose()
    {
        if (launcher != null) launcher.Dispose();
    }

    /// <summary>A launcher whose handle exists, so that its workers can BeginInvoke.</summary>
    internal JiezhuangLauncher Open()
    {
        launcher = new JiezhuangLauncher();
        GC.KeepAlive(launcher.Handle);
        return launcher;
    }

    protected void WriteData(string name, string text)
    {
        Directory.CreateDirectory(Path.Combine(root, "data"));
        File.WriteAllText(Path.Combine(root, "data", name), text, new UTF8Encoding(false));
    }

    protected string ReadData(string name)
    {
        return File.ReadAllText(Path.Combine(root, "data", name), Encoding.UTF8);
    }

    /// <summary>Calls a private member of the launcher (a Type for static ones), chosen by name
    /// and argument count. Out values come back in args.</summary>
    internal static object Call(object target, string name, params object[] args)
    {
        Type type = target as Type ?? target.GetType();
        foreach (MethodInfo m in type.GetMethods(Any))
        {
            if (m.Name != name || m.GetParameters().Length != args.Length) continue;
            try { return m.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }
        throw new MissingMethodException(type.Name, name);
    }

    internal static T Get<T>(object target, string name)
    {
        return (T)target.GetType().GetField(name, Any).GetValue(target);
    }

    /// <summary>Runs the window's messages until done. A message box that opens meanwhile is
    /// closed, and its title is handed back (null when none opened).</summary>
    internal static string PumpUntil(Func<bool> done)
    {
        string box = null;
        System.Windows.Forms.Timer watch = new System.Windows.Forms.Timer();
        watch.Interval = 200;
        watch.Tick += delegate
        {
            foreach (Form f in Application.OpenForms)
                if (f.Modal) { box = f.Text; f.Close(); break; }
        };
        watch.Start();
        DateTime limit = DateTime.UtcNow.AddSeconds(90);
        try
        {
            while (!done() && DateTime.UtcNow < limit)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
        finally { watch.Dispose(); }
        Assert.True(done(), "timed out");
        return box;
    }

    internal static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>The repository folder that holds the given relative path, found upwards from the
    /// base folder.</summary>
    internal static string RepoPath(string rel)
    {
        for (DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, rel)) || Directory.Exists(Path.Combine(d.FullName, rel)))
                return Path.Combine(d.FullName, rel);
        throw new FileNotFoundException(rel);
    }
}

/// <summary>A loopback HTTP server for the tests: serves Pages by path, 404 for the rest.</summary>
internal class LocalHttpServer : IDisposable
{
    public readonly Dictionary<string, byte[]> Pages = new Dictionary<string, byte[]>();
    public readonly string BaseUrl;
    private readonly HttpListener listener = new HttpListener();

    public LocalHttpServer()
    {
        BaseUrl = "http://127.0.0.1:" + LauncherTestBase.FreePort() + "/";
        listener.Prefixes.Add(BaseUrl);
        listener.Start();
        Thread t = new Thread(delegate()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext c = listener.GetContext();
                    byte[] body;
                    lock (Pages) Pages.TryGetValue(Uri.UnescapeDataString(c.Request.Url.AbsolutePath), out body);
                    if (body == null) c.Response.StatusCode = 404;
                    else c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }
            catch (Exception) { }
        });
        t.IsBackground = true;
        t.Start();
    }

    public void Put(string path, string text)
    {
        lock (Pages) Pages[path] = Encoding.UTF8.GetBytes(text);
    }

    public void Dispose()
    {
        listener.Close();
    }
}
