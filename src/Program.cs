/*
 * Finds the package path from the first argument or the running executable, and waits for any
 * process named by a "/prc:" argument to exit. It then loads the setup file and either starts the
 * wizard directly for "/update" or runs the main form. The static constructor hooks assembly
 * resolution so that dependencies embedded as manifest resources can be loaded from memory.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Security.Principal;

namespace Install
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Mono compiles Main before this class's static constructor hooks the resolver, and
            // compiling the wizard's code loads Newtonsoft.Json, so that code is in start.
            start(args);
        }

        static void start(string[] args)
        {
            String packagePath;
            if (args.Length >= 1)
            {
                packagePath = args[0];
            }
            else
            {
                packagePath = Application.ExecutablePath;
            }
            bool update = false;
            for (int i = 0; i < args.Length; i++)
            {   
                if (args[i] == "/update")
                {
                    update = true;
                }
                // The text after the five-character "/prc:" prefix is parsed as a process id; a
                // bad number or a missing process throws, which is ignored, so setup continues
                // without waiting.
                if (args[i].StartsWith("/prc:"))
                {
                    try {
                        Process process = Process.GetProcessById(int.Parse(args[i].Substring(5)));
                        process.WaitForExit();
                    } catch (Exception)
                    {

                    }
                }
            }
            // setupFile.init must succeed before any form is built; on failure the user sees a
            // message and the program returns.
            if (!setupFile.init(packagePath))
            {
                MessageBox.Show("Setup file corrupted");
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm.update = update;
            MainForm form = new MainForm();
            // In update mode the wizard is started without Application.Run, so no message loop
            // runs for the form here.
            if (update)
            {
                form.startWizard();
                return;
            }
            Application.Run(form);
        }

        static Program()
        {
            // The simple name is the text before the first comma of the full name; for an assembly
            // named A, a request for Newtonsoft.Json maps to the resource "A.Newtonsoft.Json.dll".
            String myAssembly = System.Reflection.Assembly.GetExecutingAssembly().FullName.Split(',').First();
            AppDomain.CurrentDomain.AssemblyResolve += delegate (object sender, ResolveEventArgs _args)
            {
                String resourceName = myAssembly + "." + new AssemblyName(_args.Name).Name + ".dll";
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    // Returning null leaves the load unresolved by this handler.
                    if (stream == null)
                    {
                        return null;
                    }
                    byte[] assemblyData = new byte[stream.Length];
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    return System.Reflection.Assembly.Load(assemblyData);
                }
            };
        }
    }
}
