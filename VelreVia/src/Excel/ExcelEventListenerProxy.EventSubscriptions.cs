/*
 * Wires Excel's application events to this proxy's handlers. The constructor stores its
 * collaborators, takes the running Excel Application from Excel-DNA and passes it to
 * SetClientData. It attaches the workbook open, activate, before-close and after-save handlers and
 * the sheet-activate handler, then attaches the change and selection handlers through
 * ResumeAllUpdates. Dispose detaches every handler the constructor attached.
 */
using ExcelDna.Integration;
using IDataAccessLayer;
using JalnoTix.Interfaces;
using Microsoft.Office.Interop.Excel;
using VelreVia.Ribbon;

namespace VelreVia.Excel
{
    /// <summary>
    /// Attaches the handlers to Excel's application events. The change and selection handlers are
    /// detached while all updates are paused.
    /// </summary>
    public partial class ExcelEventListenerProxy
    {
        public ExcelEventListenerProxy(IExcelProxy excelProxy, IExcelEventListener excelEventListener, IClientData clientData,
            IJalnoTix jalnoTix, IRibbonState ribbonState, ISettingsHandler settingsHandler)
        {
            _excelProxy = excelProxy;
            _excelEventListener = excelEventListener;
            _clientData = clientData;
            _jalnoTix = jalnoTix;
            _ribbonState = ribbonState;
            _settingsHandler = settingsHandler;
            // ExcelDnaUtil.Application gives an object, cast here to the interop Application so
            // its events can be subscribed.
            _myApplication = (Application)ExcelDnaUtil.Application;

            SetClientData(_myApplication);

            _myApplication.WorkbookOpen += MyApplicationOnWorkbookOpen;
            _myApplication.WorkbookActivate += MyApplicationOnWorkbookActivate;
            _myApplication.WorkbookBeforeClose += myApplication_WorkbookBeforeClose;
            _myApplication.WorkbookAfterSave += _myApplication_WorkbookAfterSave;
            _myApplication.SheetActivate += _myApplicationSheetActivate;
            ResumeAllUpdates();
        }

        private void PauseAllUpdates()
        {
            _myApplication.SheetChange -= MyApplicationOnSheetChange;
            _myApplication.SheetSelectionChange -= MyApplicationOnSheetSelectionChange;
        }

        private void ResumeAllUpdates()
        {
            // Detaching first keeps each handler attached only once, even when ResumeAllUpdates
            // runs while updates are already on.
            PauseAllUpdates();
            _myApplication.SheetChange += MyApplicationOnSheetChange;
            _myApplication.SheetSelectionChange += MyApplicationOnSheetSelectionChange;
        }

        public void Dispose()
        {
            // PauseAllUpdates detaches the change and selection handlers, so Dispose covers them
            // as well as the workbook and sheet-activate handlers.
            PauseAllUpdates();
            _myApplication.WorkbookOpen -= MyApplicationOnWorkbookOpen;
            _myApplication.WorkbookActivate -= MyApplicationOnWorkbookActivate;
            _myApplication.WorkbookBeforeClose -= myApplication_WorkbookBeforeClose;
            _myApplication.WorkbookAfterSave -= _myApplication_WorkbookAfterSave;
            _myApplication.SheetActivate -= _myApplicationSheetActivate;
        }
    }
}
