/*
 * Impersonates the process's own Windows identity for the lifetime of the object. The constructor
 * sets SuccefullyImpersonated only after Impersonate returns, so a thrown exception leaves it
 * false and is only logged as a warning. Dispose undoes the context.
 */
using System;
using System.Security.Principal;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.Utilities.Impersonate
{
    /// <summary>
    /// Impersonates the current Windows identity until disposed; a failure leaves
    /// SuccefullyImpersonated false.
    /// </summary>
    public class ImpersonateHelper : IDisposable
    {
        private readonly WindowsImpersonationContext _context;

        public ImpersonateHelper()
        {
            try
            {
                _context = WindowsIdentity.GetCurrent().Impersonate();
                SuccefullyImpersonated = true;
            }
            catch (Exception e)
            {
                Logger.Warn($"Exception while impersonating. ErrMsg: {e.Message}");
            }
        }

        public bool SuccefullyImpersonated { get; }

        public void Dispose()
        {
            // After a failed constructor _context is null, so the null-conditional makes Dispose a
            // no-op rather than a throw.
            _context?.Undo();
        }
    }
}
