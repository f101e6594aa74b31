using System;
using System.Collections.Generic;
using VelreVia.Excel;

namespace VelreVia.Requests
{
    /// <summary>
    /// One worksheet function call. RequestId is the key in the request map and the monitor;
    /// RequestLock serializes all handler work on this request.
    /// </summary>
    public abstract class ExcelRequest
    {
        public int RequestId { get; private set; }

        /// <summary>
        /// The text is used for logging.
        /// </summary>
        public string FunctionText { get; set; }
        public CellPointer InsertPosition { get; set; }
        public CellPointer FunctionCell { get; private set; }


        public ArgumentValueStrings ArguemntValues { get; set; }

        public object RequestLock { get; set; }

        protected ExcelRequest(int requestId, CellPointer insertPosition, CellPointer functionCell, string functionText)
        {
            RequestId = requestId;
            InsertPosition = insertPosition;
            FunctionCell = functionCell;
            FunctionText = functionText;
            // Each request gets its own lock object, so separate requests never block one another.
            RequestLock = new object();
        }

        public void SetArgumentValueStrings(ArgumentValueStrings argumentValueStrings)
        {
            ArguemntValues = argumentValueStrings;
        }

        /// <summary>
        /// Get cells used by the given request. 
        /// </summary>
        /// <returns></returns>
        public abstract List<MonitorElement> GetAdditionalFormulaCells();

        /// <summary>
        /// Reads argument values from excel. Returns them as strings for serializeablity
        /// </summary>
        /// <returns></returns>
        public abstract ArgumentValueStrings ReadArgumentsAsStrings();

        /// <summary>
        /// Validates the request's arguemt values
        /// </summary>
        public abstract bool Validate(ArgumentValueStrings argumentValueStrings, out string message);


        /// <summary>
        /// Validate formula only checks if the formula is valid
        /// </summary>
        /// <returns></returns>
        public abstract bool ValidateFormula();

        /// <summary>
        /// Creates a subscription as defined by the request and its argument values
        /// </summary>
        public abstract Subscription ToSubscription(ArgumentValueStrings argumentValueStrings, DateTime? latestUpdateInWorksheet, RangePointer fullValueRange, bool newRequest);

        /// <summary>
        /// Get used cells
        /// </summary>
        public abstract List<MonitorElement> GetUsedCells();

        /// <summary>
        /// Get the full range of cells that contain values or can hold values
        /// </summary>
        /// <returns></returns>
        public abstract ComposedRange GetFullRange();

        /// <summary>
        /// Estimate full value range of this request. Non parsable values will be amended later in the process. 
        /// </summary>
        public abstract RangePointer EstimateFullValueRange();

        /// <summary>
        /// Validates mandatory fields defined by each request
        /// </summary>
        public abstract bool ValidateMandatoryFields(out string missingFields);


        /// <summary>
        /// Returns null when the sheet holds no dated values; the handler then skips the
        /// completeness check.
        /// </summary>
        public abstract DateTime? GetLatestUpdateFromWorksheet();


        /// <summary>
        /// True when the existing data already covers the requested range, so no server
        /// subscription is needed.
        /// </summary>
        public abstract bool IsComplete(ArgumentValueStrings argumentValueStrings, DateTime latestUpdateInWorksheet);

        /// <summary>
        /// Returns the range that currently holds values for this request; it can throw
        /// UnableToGetValueException.
        /// </summary>
        public abstract RangePointer ScanExcelSheetForValues();

    }
}
