using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

/// <summary>
/// Entry point: resolve referenced assemblies from the EXE's embedded resources
/// before WinForms starts, then hand off to AppForm.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // The EXE and the WinForms control library both ask for the Core library; load each
        // embedded assembly once, or the two copies' types don't match.
        var loaded = new Dictionary<string, Assembly>();
        AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
        {
            // Maps "Name, Version=..., Culture=..." to the resource "Name.dll".
            var name = new AssemblyName(e.Name).Name + ".dll";
            // Resolve can fire from several threads at once.
            lock (loaded)
            {
                Assembly assembly;
                if (!loaded.TryGetValue(name, out assembly))
                {
                    var data = Config.Resource(name);
                    // A null result is cached too, so a missing resource is looked up only once
                    // and the runtime's normal load failure follows.
                    loaded[name] = assembly = data == null ? null : Assembly.Load(data);
                }
                return assembly;
            }
        };
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Run();
    }

    // AppForm and the WebView2 types must not be loaded until the resolver above
    // is registered, so keep this call in its own non-inlined method.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Run()
    {
        Application.Run(new AppForm());
    }
}
