using System;

namespace PELRILOR.Input
{
    /// <summary>
    /// Base class for all virtual controls.
    /// </summary>
    public class InputOperation : IDisposable
    {
        /// <summary>
        /// The type of this control.
        /// </summary>
        public OperationType type;

        /// <summary>
        /// The current player index which has the control.
        /// <para />-1 = no player.
        /// <para />Default: -1
        /// </summary>
        public int input_index;

        /// <summary>
        /// Set once on the first call so that repeated Dispose calls release nothing twice.
        /// </summary>
        private bool _disposed;

        public override string ToString()
        {
            return string.Format("[{0}]{1}", input_index, type);
        }
        /// <summary>
        /// Setting an object static means that a `Dispose`-call on it throws.
        /// </summary>
        public void SetStatic()
        {
            // One-way switch: nothing resets Disposable to true, so a static object stays
            // non-disposable for its lifetime.
            Disposable = false;
        }

        /// <summary>
        /// Gets a value indicating whether this object is disposable.
        /// </summary>
        /// <value>
        /// <c>true</c> if disposable; otherwise, <c>false</c>.
        /// </value>
        public bool Disposable { get; private set; } = true;

        /// <summary>
        /// Calls the virtual method <see cref="Dispose(bool)"/> which disposes the required data.
        /// <para />Static objects (see <see cref="SetStatic"/>) are not disposed.
        /// </summary>
        public void Dispose()
        {
            // A static object throws here rather than being silently skipped, so callers must
            // check Disposable first.
            if (!Disposable)
                throw new InvalidOperationException();

            Dispose(true);
            // Suppressing finalization is only reached after a successful dispose, never for
            // static objects.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the required data.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release the managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Guard makes repeated disposal a no-op; subclasses overriding this should keep the
            // check before releasing anything.
            if (_disposed)
                return;

            _disposed = true;
        }
    }
}
