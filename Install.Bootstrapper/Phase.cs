/*
 * Names the engine's phases and defines event arguments for a phase starting, a phase ending with
 * its status, result and restart, and install progress.
 */
using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Install.Bootstrapper
{
    /// <summary>
    /// The phases of the engine, in the order they run.
    /// </summary>
    public enum Phase
    {
        Detect,
        Plan,
        Apply
    }

    public class PhaseBeginEventArgs : EventArgs
    {
        public PhaseBeginEventArgs(Phase phase)
        {
            Phase = phase;
        }

        public Phase Phase { get; private set; }
    }

    public class PhaseCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Stores each value as given; nothing here checks Result or Restart against Status.
        /// </summary>
        public PhaseCompletedEventArgs(Phase phase, int status, Result result, ApplyRestart restart)
        {
            Phase = phase;
            Status = status;
            Result = result;
            Restart = restart;
        }

        public Phase Phase { get; private set; }

        /// <summary>
        /// The HRESULT the phase ended with; 0 on success.
        /// </summary>
        public int Status { get; private set; }

        public Result Result { get; private set; }

        public ApplyRestart Restart { get; private set; }
    }

    public class InstallProgressEventArgs : EventArgs
    {
        public InstallProgressEventArgs(int progressPercentage)
        {
            ProgressPercentage = progressPercentage;
        }

        /// <summary>
        /// Kept as passed; nothing here limits it to the range 0 to 100.
        /// </summary>
        public int ProgressPercentage { get; private set; }
    }
}
