/*
 * Loads an add-in installer assembly from a file path and runs its setup. The first exported type
 * with a public instance Install method is created by its full name, and that method is invoked
 * once with the previous version string. If the file is missing, Install returns without doing
 * anything.
 */
using System;
using System.IO;
using System.Reflection;

namespace Evritra.Vantage.SetupUtility.Addin
{
    public class AddinInstallationLoader : IDisposable
    {
        private string _path;

        public AddinInstallationLoader(string addinPath)
        {
            _path = addinPath;
        }

        public void Install(string previousVersion = null)
        {
            if (!File.Exists(_path))
            {
                return;
            }

            var assembly = Assembly.LoadFrom(_path);

            foreach (var exportedType in assembly.GetExportedTypes())
            {
                if (exportedType.GetMethod("Install", BindingFlags.Public | BindingFlags.Instance) != null)
                {
                    var fullName = exportedType.FullName ?? throw new EntryPointNotFoundException("Not able to locate the AddinEntry");
                    var instance = assembly.CreateInstance(fullName);
                    // Invoke passes previousVersion as the only argument, so the target Install
                    // must take exactly one parameter that accepts a string or null.
                    exportedType.GetMethod("Install", BindingFlags.Public | BindingFlags.Instance)
                        .Invoke(instance, new object[] { previousVersion });
                    break;
                }
            }
        }
        
        
        public void Dispose()
        {
        }
    }
}
