/*
 * Gives each Excel worksheet a lasting id stored in an "ID" custom property, and caches the
 * interop worksheet under that id for GetWorksheet. The two Ensure methods find a sheet: either
 * the one calling the current function or the active one. GetUniqueWorksheetId then tags the sheet
 * if needed and checks the id against the workbook and sheet names first recorded for it. When
 * either name differs, it writes a fresh id. The three dictionaries share one lock.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using ExcelDna.Integration;
using JalnoTix.Interfaces;

namespace VelreVia.Excel
{
    using Excel = Microsoft.Office.Interop.Excel;

    public class SmartWorksheetHandler : IWorksheetHandler
    {
        private readonly IJalnoTix _jalnoTix;
        /// <summary>
        /// Maps each id to its worksheet; an entry is replaced on each lookup and cleared by
        /// Dispose.
        /// </summary>
        private readonly Dictionary<string, Excel.Worksheet> _worksheets = new Dictionary<string, Excel.Worksheet>();
        /// <summary>
        /// Records the workbook name, and below it the sheet name, first seen with each id. These
        /// maps reveal the same id turning up under another workbook or sheet name.
        /// </summary>
        private readonly Dictionary<string, string> _workSheetIdsWithWorkBookName = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _workSheetIdsWithWorkSheetName = new Dictionary<string, string>();
        private readonly object _worksheetsLock;
        private readonly Excel.Application _myApplication;
        private int _retriesEnsureCurrentWorksheetHasId;

        public SmartWorksheetHandler(IJalnoTix jalnoTix)
        {
            _jalnoTix = jalnoTix;
            _myApplication = (Excel.Application)ExcelDnaUtil.Application;
            _worksheetsLock = new object();
        }

        public Excel.Worksheet GetWorksheet(string worksheetId)
        {
            lock (_worksheetsLock)
            {
                 if (_worksheets.ContainsKey(worksheetId))
                    return _worksheets[worksheetId];
            }

            // Reached only on a miss, after the lock has been released.
            _jalnoTix.Warning($"XLL: No worksheet exists with id: {worksheetId}");
            return null;
        }

        public string EnsureCallerWorksheetHasId()
        {
            // The caller reference gives a sheet name of the form "[Book]Sheet", which the regex
            // splits into workbook and worksheet names. This works only while Excel is evaluating
            // a call that has a caller.
            var callerPath = XlCall.Excel(XlCall.xlSheetNm, XlCall.Excel(XlCall.xlfCaller)).ToString();
            var rgx = new Regex(@"^\[(.+)\](.+)$");
            var match = rgx.Match(callerPath);
            var workbookName = match.Groups[1].ToString();
            var worksheetName = match.Groups[2].ToString();

            var workbook = _myApplication.Workbooks[workbookName];
            var sheets = workbook.Worksheets;
            Excel.Worksheet worksheet = sheets[worksheetName];

            return GetUniqueWorksheetId(workbook, worksheet);
        }

        private string ReplaceWorksheetId(Excel.Worksheet worksheet)
        {
            // A millisecond timestamp becomes the new id and overwrites the existing ID property.
            var now = DateTime.Now.ToString("yyyyMMddhhmmssfff");
            foreach (Excel.CustomProperty customProperty in worksheet.CustomProperties)
            {
                if (customProperty.Name == "ID")
                {
                    customProperty.Value = now;
                }
            }

            return now;
        }

        public void WorkBookNameChanged(string oldWorkBookName, string newWorkBookName)
        {
            // Changes are gathered first and applied afterwards, so the dictionary isn't modified
            // while its keys are enumerated. Only the workbook-name map is updated.
            var workSheetIdsToChange = new Dictionary<string, string>();
            lock (_worksheetsLock)
            {
                foreach (var workSheetId in _workSheetIdsWithWorkBookName.Keys)
                {
                    if (_workSheetIdsWithWorkBookName[workSheetId] == oldWorkBookName)
                        workSheetIdsToChange.Add(workSheetId, newWorkBookName);
                }

                foreach (var workSheetIdToChange in workSheetIdsToChange)
                {
                    _workSheetIdsWithWorkBookName[workSheetIdToChange.Key] = workSheetIdToChange.Value;
                }
            }
        }

        public string EnsureCurrentWorksheetHasId()
        {
            try
            {
                var workbook = _myApplication.ActiveWorkbook;
                // A chart sheet returns the fixed id "chart" without tagging anything.
                if (workbook.ActiveChart != null)
                    return "chart";
                Excel.Worksheet worksheet = workbook.ActiveSheet;

                var uniqueWorksheetId = GetUniqueWorksheetId(workbook, worksheet);
                _retriesEnsureCurrentWorksheetHasId = 0;
                return uniqueWorksheetId;

            }
            catch (Exception ex)
            {
                // Consecutive failures are counted, and a success resets the count. After one
                // attempt and ten retries, the eleventh failure resets the count, logs and
                // rethrows.
                _retriesEnsureCurrentWorksheetHasId++;
                _jalnoTix.Warning($"EnsureCurrentWorksheetHasId failed with Exception. Retries left: {11 - _retriesEnsureCurrentWorksheetHasId}");
                if (_retriesEnsureCurrentWorksheetHasId > 10)
                {
                    _retriesEnsureCurrentWorksheetHasId = 0;
                    _jalnoTix.Warning("EnsureCurrentWorksheetHasId failed 10 times in a row. Giving up.");
                    _jalnoTix.Exception(ex);
                    throw;
                }

                // Waits about 100 ms on the current thread, then retries by recursion.
                Thread.CurrentThread.Join(100);
                return EnsureCurrentWorksheetHasId();
            }
        }

        private string GetUniqueWorksheetId(Excel.Workbook workbook, Excel.Worksheet worksheet)
        {
            var worksheetId = EnsureWorksheetIsTaggedWithId(worksheet);

            lock (_worksheetsLock)
            {
                // Example: an id recorded for workbook "A" but now found in "B" gets a new id
                // written to the sheet, and the sheet-name check then runs on that new id.
                if (_workSheetIdsWithWorkBookName.ContainsKey(worksheetId))
                {
                    if (_workSheetIdsWithWorkBookName[worksheetId] != workbook.Name)
                        worksheetId = ReplaceWorksheetId(worksheet);
                }
                else
                    _workSheetIdsWithWorkBookName.Add(worksheetId, workbook.Name);

                if (_workSheetIdsWithWorkSheetName.ContainsKey(worksheetId))
                {
                    if (_workSheetIdsWithWorkSheetName[worksheetId] != worksheet.Name)
                        worksheetId = ReplaceWorksheetId(worksheet);
                }
                else
                    _workSheetIdsWithWorkSheetName.Add(worksheetId, worksheet.Name);

                // The latest interop object replaces any older one under the same id.
                if (_worksheets.ContainsKey(worksheetId))
                    _worksheets.Remove(worksheetId);

                _worksheets.Add(worksheetId, worksheet);
            }

            return worksheetId;
        }




        /// <summary>
        /// Only reads the property and, unlike EnsureWorksheetIsTaggedWithId, never adds one; an
        /// untagged sheet gives an empty string.
        /// </summary>
        public string GetWorksheetId(Excel.Worksheet worksheet)
        {
            foreach (Excel.CustomProperty customProperty in worksheet.CustomProperties)
            {
                if (customProperty.Name == ("ID"))
                    return customProperty.Value;
            }
            return "";
        }


        private string EnsureWorksheetIsTaggedWithId(Excel.Worksheet worksheet)
        {
            foreach (Excel.CustomProperty customProperty in worksheet.CustomProperties)
            {
                if (customProperty.Name == ("ID"))
                    return customProperty.Value;
            }

            // An untagged sheet gets a timestamp id stored as its own custom property.
            var id = DateTime.Now.ToString("yyyyMMddhhmmssfff");
            worksheet.CustomProperties.Add("ID", id);
            return id;
        }

        public void Dispose()
        {
            _jalnoTix.Info("SmartWorksheetHandler.Dispose begin");
            lock (_worksheetsLock)
            {
                // Only the worksheet cache is cleared; the name maps keep their entries.
                _worksheets.Clear();
            }
            _jalnoTix.Info("SmartWorksheetHandler.Dispose end");
        }
    }
}
