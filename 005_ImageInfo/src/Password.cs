/*
 * Keeps private SecureString copies of a current and a new password, so callers may dispose the
 * instances they passed in. Dispose frees both copies and clears the properties; later calls do
 * nothing.
 */
using System;
using System.Security;

namespace ImageInfo
{
    public class Password : IDisposable
    {
        private bool _disposed;

        public SecureString CurrentPassword { get; private set; }

        public SecureString NewPassword { get; private set; }

        public Password(SecureString currentPassword, SecureString newPassword)
        {
            // A null argument leaves that property null, which Dispose tolerates.
            if (currentPassword != null) CurrentPassword = currentPassword.Copy();
            if (newPassword != null) NewPassword = newPassword.Copy();
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only dispose when called by Dispose()
            if (_disposed == false)
            {
                // With disposing false nothing is freed, yet the object is still marked as
                // disposed.
                if (disposing)
                {
                    CurrentPassword?.Dispose();
                    CurrentPassword = null;

                    NewPassword?.Dispose();
                    NewPassword = null;
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
