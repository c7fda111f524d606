using System;

namespace Quavimex.Services
{
    /// <summary>
    /// Event arguments for update status changes
    /// </summary>
    public class UpdateStatusEventArgs : EventArgs
    {
        public UpdateStatus Status { get; set; }
        /// <summary>
        /// Both are nullable, so a status can carry no percentage and no message.
        /// </summary>
        public int? ProgressPercentage { get; set; }
        public string? Message { get; set; }
    }
}
