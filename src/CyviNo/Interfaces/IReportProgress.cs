/*
 * Progress reporting: ReportProgress takes the step counts and a message, and ProgressChanged lets
 * listeners subscribe to progress updates.
 */
using CyviNo.Delegates;

namespace CyviNo.Interfaces
{
    public interface IReportProgress
    {
        event ProgressReportDelegate ProgressChanged;
        void ReportProgress(long currentStep, long totalSteps, bool indeterminate, string message);
    }
}
