namespace CyviNo.Delegates
{
    /// <summary>
    /// Reports a step out of a total; indeterminate marks progress whose total is not known.
    /// </summary>
    public delegate void ProgressReportDelegate(long currentStep, long totalSteps, bool indeterminate, string message);
}
