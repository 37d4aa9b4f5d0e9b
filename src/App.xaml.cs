/*
 * Loads assemblies the runtime cannot find from resources embedded in this executable, and shows
 * any unhandled exception in a message box. OnStartup attaches both handlers to the current
 * AppDomain after the base startup has run. From then on, OnResolveAssembly is called for each
 * failed assembly lookup.
 */
using System;
using System.Reflection;
using System.Windows;

namespace CPETools2
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// A request for "Foo, Culture=neutral" tries the resource "Foo.dll". Null is returned when
        /// no resource matches, so the runtime treats the lookup as failed.
        /// </summary>
        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            //用来读取嵌入的程序集//
            AssemblyName assemblyName = new AssemblyName(args.Name);
            //读取DLL的名称//

            string path = assemblyName.Name + ".dll";
            // A request with no culture or a neutral one maps to a plain "Name.dll"; a satellite
            // request is looked up under a "culture\Name.dll" resource path.
            if (assemblyName.CultureInfo != null && !assemblyName.CultureInfo.Equals(System.Globalization.CultureInfo.InvariantCulture))
            {
                path = string.Format(@"{0}\{1}", assemblyName.CultureInfo, path);
            }
            using (System.IO.Stream stream = thisAssembly.GetManifestResourceStream(path))
            {
                if (stream == null)
                    return null;
                // The whole resource is read into one buffer sized from the stream length, and the
                // assembly is loaded from that memory.
                byte[] assemblyRawBytes = new byte[stream.Length];
                stream.Read(assemblyRawBytes, 0, assemblyRawBytes.Length);
                return Assembly.Load(assemblyRawBytes);
            }
        }
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnResolveAssembly);
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The exception text goes to both the console and a message box. This handler does not
            // stop the process from terminating.
            Console.WriteLine(e.ExceptionObject.ToString());
            MessageBox.Show(e.ExceptionObject.ToString());

        }
    }
}
