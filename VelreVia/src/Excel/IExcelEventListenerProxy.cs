using System;

namespace VelreVia.Excel
{
    /// <summary>
    /// Listens to Excel's application events and hands them on to the IExcelEventListener.
    /// </summary>
    public interface IExcelEventListenerProxy : IDisposable
    {
        void PauseAll(bool paused);
    }
}
