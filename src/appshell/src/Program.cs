using System;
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
        AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
        {
            var name = new AssemblyName(e.Name).Name + ".dll";
            var data = Config.Resource(name);
            return data == null ? null : Assembly.Load(data);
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
