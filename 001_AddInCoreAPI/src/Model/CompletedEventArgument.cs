/*
 * Outcome of background work: its result, any error it raised, and whether it was cancelled.
 */
using System;

namespace AddInCoreAPI.Model
{
    public class CompletedEventArgument
    {
        /// <summary>
        /// Result of completed event
        /// </summary>
        public object Result { get; set; }

        /// <summary>
        /// Error when completing the work in the DoWork event
        /// </summary>
        public Exception Error { get; set; }

        public bool Cancelled { get; set; }
    }
}
