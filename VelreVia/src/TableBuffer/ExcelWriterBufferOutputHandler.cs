/*
 * Writes a table buffer into the worksheet for the subscription that owns a request. NewData looks
 * up the subscription and dispatches on element type to the quote or forecast handler. Both
 * handlers write the array at the subscription's insert position, color changed cells if blinking
 * is on, post a "Last update" text, autofit if enabled, and reset the buffer's change tracking.
 * Settings are fetched on each write, so changes apply from the next update.
 */
using JalnoTix.Interfaces;
using VelreVia.Excel;
using VelreVia.ExcelStyling;
using VelreVia.Forecast;
using VelreVia.Quote;
using VelreVia.Requests;
using VelreVia.Ribbon;
using System;
using System.Collections.Generic;

namespace VelreVia.TableBuffer
{
    public class ExcelWriterBufferOutputHandler : ITableBufferOutputHandler
	{
		private readonly IWriteToExcel          _excelWriter;
        private readonly IRequestMap            _requestMap;
		private readonly IColorBrush            _colorBrush;
		private readonly ISettingsHandler       _settingsHandler;
        private readonly IObservableTextHandler _observableHandler;
        private readonly IJalnoTix _jalnoTix;

		public ExcelWriterBufferOutputHandler(IWriteToExcel excelWriter,
			IRequestMap requestMap,
			IColorBrush colorBrush,
			ISettingsHandler settingsHandler,
            IObservableTextHandler observableHandler,
            IJalnoTix jalnoTix)
		{
			_excelWriter = excelWriter;
            _requestMap = requestMap;
			_colorBrush = colorBrush;
			_settingsHandler = settingsHandler;
            _observableHandler = observableHandler;
            _jalnoTix = jalnoTix;
		}

        /// <summary>
        /// Requests with no subscription in the map are dropped without logging.
        /// </summary>
        public void NewData(int requestId, TableBufferElement bufferElement)
        {
            var subscription = _requestMap.GetSubscriptionForRequest(requestId);
            if (subscription == null)
            {
                return;
            }
            // The cast follows the element type, so a subscription of the other kind throws
            // InvalidCastException.
            switch (bufferElement.ElementType)
            {
                case BufferElementType.Quote:
                    HandleQuoteRequest(bufferElement, (QuoteSubscription)subscription);
                    break;
                case BufferElementType.Forecast:
                    HandleForecastRequest(bufferElement, (ForecastSubscription)subscription);
                    break;
                default:
                    _jalnoTix.Warning("XLL: Unkonwn Buffer element type");
                    break;
            }
        }

	    private void HandleQuoteRequest(TableBufferElement feedBufferElement, QuoteSubscription quoteSubscription)
		{
			_jalnoTix.Info("XLL: Adding data from buffer for request " + quoteSubscription.RequestId);
			var startCell = quoteSubscription.CurrentInsertPosition;
			// GetUpperBound returns last indices, so a 3-row by 4-column buffer offsets the start
			// by (2, 3) and the range covers exactly the array.
			var endCell = startCell.Offset(feedBufferElement.Data.GetUpperBound(0),
				feedBufferElement.Data.GetUpperBound(1));
            var range = new RangePointer(startCell, endCell);
            _excelWriter.FillExcelReferenceWithData(quoteSubscription.SubscriptionGuid, range, feedBufferElement.Data);
            
			var solrimexSettings = _settingsHandler.GetSettings();
			var colorChange = new List<CellPointer>();
            
			if (solrimexSettings.BlinkOnUpdate)
			{
				// Modified positions are relative to the buffer, so each is offset from the start
				// cell; row 1, column 2 of a block starting at B5 becomes D6.
				foreach (var modifiedCell in feedBufferElement.ModifiedCells)
				{
					var cell = startCell.Offset(modifiedCell.RowNumber, modifiedCell.ColNumber);
					colorChange.Add(cell);
				}

				// Skips the brush call when no cell was recorded as changed.
				if (colorChange.Count > 0)
				{
					_colorBrush.SetColorBackground(colorChange, solrimexSettings.BlinkColor);
				}
			}

            // DateTime.Now gives local time, formatted by the current culture.
            _observableHandler.Set(quoteSubscription.RequestId, "Last update: " + DateTime.Now);

            if (solrimexSettings.Autofit)
            {
                _excelWriter.Autofit(range);
                // Both the data range and the subscription's formula cell are autofitted.
                _excelWriter.Autofit(quoteSubscription.FormulaCellPointer);
            }
            
            // Tracking is reset after every write, even when blinking is off, so changes made
            // while blinking is off are never colored later.
            feedBufferElement.Modified = false;
            feedBufferElement.ModifiedCells.Clear();
		}

        /// <summary>
        /// Runs the same steps as HandleQuoteRequest, using the forecast subscription's insert
        /// position, formula cell and request id.
        /// </summary>
        private void HandleForecastRequest(TableBufferElement feedBufferElement, ForecastSubscription subscription)
        {
            _jalnoTix.Info("XLL: Adding data from buffer for request " + subscription.RequestId);
            var startCell = subscription.CurrentInsertPosition;
            var endCell = startCell.Offset(feedBufferElement.Data.GetUpperBound(0),
                feedBufferElement.Data.GetUpperBound(1));

            var range = new RangePointer(startCell, endCell);
            _excelWriter.FillExcelReferenceWithData(subscription.SubscriptionGuid, range, feedBufferElement.Data);

            var solrimexSettings = _settingsHandler.GetSettings();
            var colorChange = new List<CellPointer>();

            if (solrimexSettings.BlinkOnUpdate)
            {
                foreach (var modifiedCell in feedBufferElement.ModifiedCells)
                {
                    var cell = startCell.Offset(modifiedCell.RowNumber, modifiedCell.ColNumber);
                    colorChange.Add(cell);
                }

                if (colorChange.Count > 0)
                {
                    _colorBrush.SetColorBackground(colorChange, solrimexSettings.BlinkColor);
                }
            }

            _observableHandler.Set(subscription.RequestId, "Last update: " + DateTime.Now);

            if (solrimexSettings.Autofit)
            {
                _excelWriter.Autofit(range);
                _excelWriter.Autofit(subscription.FormulaCellPointer);
            }

            feedBufferElement.Modified = false;
            feedBufferElement.ModifiedCells.Clear();
        }
    }
}
