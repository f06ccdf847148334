using System;
using System.Windows.Input;

namespace ImageInfo
{
    /// <summary>
    /// Shows the wait cursor over the app for the life of a using block and puts the previous
    /// cursor back when disposed.
    /// </summary>
    public class WaitCursor : IDisposable
    {
        private readonly Cursor _previous;

        public WaitCursor()
        {
            _previous = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = _previous;
        }
    }
}
