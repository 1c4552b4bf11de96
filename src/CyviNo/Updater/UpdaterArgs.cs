using System;

namespace CyviNo.Updater
{
    /// <summary>
    /// One progress report of an updater: the step, its percent (0-100) and a message.
    /// </summary>
    public class UpdaterArgs : EventArgs
    {
        public UpdaterSteps Step { get; private set; }
        public double Percent { get; private set; }
        public string Message { get; private set; }

        public UpdaterArgs(UpdaterSteps step, double percent, string message)
        {
            Step = step;
            Percent = percent;
            Message = message;
        }
    }
}
