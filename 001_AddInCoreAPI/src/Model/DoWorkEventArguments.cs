/*
 * Input and output of one unit of work; the Cancel flag inherited from CancelEventArgs lets the
 * worker mark it as cancelled.
 */
using System.ComponentModel;

namespace AddInCoreAPI.Model
{
    public class DoWorkEventArguments : CancelEventArgs
    {
        /// <summary>
        /// Arguments to use for work
        /// </summary>
        public object Arguments { get; set; }

        /// <summary>
		/// Result after handle work
		/// </summary>
		public object Result { get; set; }
    }
}
