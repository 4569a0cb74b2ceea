/*
 * Registers and removes Windows catalog (.cat) files through the wintrust catalog-admin API, and
 * checks whether a catalog name is present in the system CatRoot folder. Each public operation
 * acquires its own admin context with the DriverActionVerify subsystem, makes one catalog call,
 * releases what it acquired and logs the outcome through Logger.Trace, so no handle outlives a
 * call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Evritra.VantageService.Utilities.LogUtil;

namespace PreloadAddins
{
    internal static class CatalogFileUtil
    {
        /// <summary>
        /// P/Invoke declarations. SetLastError is set on each, but the callers in this class check
        /// only the return values.
        /// </summary>
        internal class NativeMethods
        {
            private const string WintrustDll = "wintrust.dll";

            [DllImport(WintrustDll, CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CryptCATAdminAcquireContext")]
            public static extern bool CryptCATAdminAcquireContext(out IntPtr catAdminHandle, [In][MarshalAs(UnmanagedType.LPStruct)] Guid subsystem, [In] int flags);

            [DllImport(WintrustDll, CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CryptCATAdminReleaseContext")]
            public static extern bool CryptCATAdminReleaseContext([In] IntPtr catAdminHandle, [In] int flags);

            [DllImport(WintrustDll, CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CryptCATAdminReleaseCatalogContext")]
            public static extern bool CryptCATAdminReleaseCatalogContext([In] IntPtr catAdminHandle, [In] IntPtr catInfoHandle, [In] int flags);

            // pass catalog file  in strFile
            [DllImport(WintrustDll, CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CryptCATAdminAddCatalog")]
            public static extern IntPtr CryptCATAdminAddCatalog([In] IntPtr catAdminHandle, [In, MarshalAs(UnmanagedType.LPWStr)] string strFile, [In, MarshalAs(UnmanagedType.LPWStr)] string strBase, [In] int flags);

            // pass catalog file file name in strFile
            [DllImport(WintrustDll, CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CryptCATAdminRemoveCatalog")]
            public static extern bool CryptCATAdminRemoveCatalog([In] IntPtr catAdminHandle, [In, MarshalAs(UnmanagedType.LPWStr)] string strFile, [In] int flags);
        }

        /// <summary>
        /// Subsystem GUID that both AddCatalog and RemoveCatalog pass to
        /// CryptCATAdminAcquireContext. isCatInstall looks in the CatRoot subfolder whose name
        /// carries the same value.
        /// </summary>
        public static readonly Guid DriverActionVerify = new Guid("{f750e6c3-38ee-11d1-85e5-00c04fc295ee}");

        /// <summary>
        /// Copies the catalog at strFullPath into the system catalog store under the name
        /// strFilePart, and returns true only when the add call yields a catalog handle. On failure
        /// only the admin context is released, because no catalog context exists. On success the
        /// catalog context is released before the admin context that owns it.
        /// </summary>
        public static bool AddCatalog(string strFullPath, string strFilePart)
        {
            IntPtr catAdminContext;
            if (!NativeMethods.CryptCATAdminAcquireContext(out catAdminContext, DriverActionVerify, 0))
            {
                Logger.Trace("CAPI Error: Unable to obtain catalog administrator context");
                return false;
            }

            IntPtr catInfoContext = NativeMethods.CryptCATAdminAddCatalog(catAdminContext,
                strFullPath, // file name to be added as catalog
                strFilePart, 0 // only file name, not the full path
            );

            if (catInfoContext == IntPtr.Zero)
            {
                NativeMethods.CryptCATAdminReleaseContext(catAdminContext, 0);
                Logger.Trace("CAPI Error: Unable to add catalog file" + strFilePart);
                return false;
            }

            NativeMethods.CryptCATAdminReleaseCatalogContext(catAdminContext, catInfoContext, 0);
            NativeMethods.CryptCATAdminReleaseContext(catAdminContext, 0);
            Logger.Trace(strFilePart + " added successfully");
            return true;
        }
        /// <summary>
        /// Unregisters the catalog named strFile, which is a file name and not a path. The result
        /// only tells whether an admin context was acquired. Once one is acquired the method
        /// returns true whether or not the removal worked, and the removal outcome goes only to the
        /// trace log.
        /// </summary>
        public static bool RemoveCatalog(string strFile)
        {
            IntPtr catAdminContext;
            if (!NativeMethods.CryptCATAdminAcquireContext(out catAdminContext, DriverActionVerify, 0))
            {
                Logger.Trace("CAPI Error: Unable to obtain catalog administrator context");
                return false;
            }

            Logger.Trace(!NativeMethods.CryptCATAdminRemoveCatalog(catAdminContext, strFile, 0)
                ? "CAPI Error: Unable to remove catalog"
                : strFile + " removed successfully");

            if (catAdminContext != IntPtr.Zero)
            {
                NativeMethods.CryptCATAdminReleaseContext(catAdminContext, 0);
                Logger.Trace(strFile + " cleanup successfully");
            }

            return true;
        }

        /// <summary>
        /// Reports whether a file with this name exists in the fixed CatRoot folder on drive C. It
        /// reads the file system directly and does not call the catalog API.
        /// </summary>
        public static bool isCatInstall(string strFilename)
        {
                return File.Exists(@"C:\Windows\System32\CatRoot\{F750E6C3-38EE-11D1-85E5-00C04FC295EE}\" + strFilename);
        }
    }
}
