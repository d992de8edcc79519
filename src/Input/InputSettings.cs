using System;

namespace PELRILOR.Input
{
    /// <summary>
    /// Shared timing constants for input handling across all players.
    /// </summary>
    public static class InputSettings
    {
        /// <summary>
        /// When pressing a button multiple times within this timestamp, this triggers a double click operation.
        /// </summary>
        public static readonly TimeSpan DoubleClickTime = new(0, 0, 0, 0, 500);
    }
}
