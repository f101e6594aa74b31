namespace VelreVia.Excel
{
    public interface IExcelPerformanceHandler
    {
        /// <summary>
        /// Returns true when colours and autofit were turned off.
        /// </summary>
        bool HandleDisableColorsAutofitIfNeeded();
        void NotifyUserAboutSlowPerformance();
        void RemoveSlowPerformanceText();
        void DisableColoring(string reason);
    }
}
