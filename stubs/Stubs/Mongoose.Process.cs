// Stand-in for the SmartConnector host's processor base (the host program cannot be had here).
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Mongoose.Common;

namespace Mongoose.Process
{
    /// <summary>
    /// Base of every processor the host runs.
    /// </summary>
    public abstract class Processor
    {
        private volatile bool _isCancellationRequested;

        /// <summary>
        /// Set by the host to stop a long-running processor.
        /// </summary>
        public bool IsCancellationRequested
        {
            get { return _isCancellationRequested; }
            set { _isCancellationRequested = value; }
        }

        /// <summary>
        /// Validates the processor's settings (a bad one throws) and runs it.
        /// </summary>
        public IEnumerable<Prompt> Execute()
        {
            Validator.ValidateObject(this, new ValidationContext(this), true);
            return Execute_Subclass();
        }

        protected abstract IEnumerable<Prompt> Execute_Subclass();
    }

    /// <summary>
    /// Marks a processor that runs until the host cancels it.
    /// </summary>
    public interface ILongRunningProcess
    {
    }
}
