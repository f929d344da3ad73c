using System;
using System.Reflection;
using System.Windows.Forms;

namespace UDmmLib
{
    public class DllPathInit
    {
        private static string myApplicationPath;

        public static bool Init()
        {
            try
            {
                myApplicationPath = Assembly.GetExecutingAssembly().Location;
                int lastIndex = myApplicationPath.LastIndexOf("\\");
                if (lastIndex > 0)
                {
                    // Keeps the trailing backslash so a file name can be appended directly.
                    myApplicationPath = myApplicationPath.Substring(0, lastIndex + 1);
                }

                AppDomain currentDomain = AppDomain.CurrentDomain;
                
                // Runs only when normal probing fails; the handler then loads referenced DLLs from
                // this library's folder.
                currentDomain.AssemblyResolve += new ResolveEventHandler(MyResolveEventHandler);
            }
            catch (Exception e)
            {
                MessageBox.Show("DllPathInit exception " + e.Message);
                return false;
            }
            return true;
        }

        private static System.Reflection.Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            Assembly newAssembly;
            string assemblyFileName = string.Empty;

            Assembly asm = Assembly.GetExecutingAssembly();
            AssemblyName[] referedAssemblies = asm.GetReferencedAssemblies();

            foreach (AssemblyName referedAssembly in referedAssemblies)
            {
                // Matches on the simple name only, the text before the first comma (or the whole
                // requested name where it has none), so version and culture are ignored.
                if (referedAssembly.FullName.Substring(0, referedAssembly.FullName.IndexOf(",")) == args.Name.Split(',')[0])
                {
                    assemblyFileName = myApplicationPath + args.Name.Split(',')[0] + ".dll";
                    break;
                }
            }

            // Null tells the runtime this handler cannot supply the assembly, also when its DLL is
            // not in this library's folder, so other handlers or the normal load failure follow.
            if (assemblyFileName.Length == 0 || !System.IO.File.Exists(assemblyFileName))
            {
                return null;
            }

            newAssembly = Assembly.LoadFrom(assemblyFileName);
            return newAssembly;
        }
    }
}
