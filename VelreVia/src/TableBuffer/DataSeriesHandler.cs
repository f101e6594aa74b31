/*
 * Copies a result array for a funda, trade, spot or ohlc subscription into the sheet and keeps the
 * subscription's FullValueRange in step with what was written. Each Add call places the block at
 * CurrentInsertPosition on the formula cell's sheet. It clears the previous block when fewer rows
 * arrive, records the new range on the subscription, writes the data under the subscription's
 * guid, posts a "Last update" text, autofits if the setting is on, and then hands the cells to the
 * monitor. FullValueRange is the only state carried from one call to the next, and it drives both
 * the clearing decision and how many cells are registered again. The forecast row lookup goes
 * straight to the reader and takes no lock.
 */
using System;
using JalnoTix.Interfaces;
using VelreVia.Authentication;
using VelreVia.Excel;
using VelreVia.Forecast;
using VelreVia.Funda;
using VelreVia.Ohlc;
using VelreVia.Quote;
using VelreVia.Requests;
using VelreVia.Ribbon;
using VelreVia.Spot;
using VelreVia.Trade;
using SOLRIMEX.ServiceLayer.Quote;

namespace VelreVia.TableBuffer
{
    /// <summary>
    /// Writes whole data series into the sheet below a subscription's insert position and registers
    /// every filled cell with the monitor under the request id. All four Add methods follow the
    /// same steps under one lock.
    /// </summary>
    public class DataSeriesHandler : IDataSeriesHandler
    {
        /// <summary>
        /// Receives the clear, fill and autofit calls. Every write this class makes to the sheet
        /// goes through it.
        /// </summary>
        private readonly IWriteToExcel _excelWriter;
        /// <summary>
        /// Used only by the forecast row lookup at the end of the class.
        /// </summary>
        private readonly IReadFromExcel _excelReader;
        /// <summary>
        /// Told, one cell at a time, which request id owns each value cell.
        /// </summary>
        private readonly IExcelMonitor _excelMonitor;
        /// <summary>
        /// Read on every Add call, so a change to the Autofit setting takes effect on the next
        /// write without rebuilding this handler.
        /// </summary>
        private readonly ISettingsHandler _settingsHandler;
        /// <summary>
        /// Holds a status text per request id. Each Add call overwrites it with the time of the
        /// write.
        /// </summary>
        private readonly IObservableTextHandler _observableHandler;
        private readonly IJalnoTix _jalnoTix;
        /// <summary>
        /// Shared by all four Add methods. The forecast row lookup does not take it.
        /// </summary>
        private readonly Object _dataSeriesLock;

        public DataSeriesHandler(IWriteToExcel excelWriter, IReadFromExcel excelReader, IExcelMonitor excelMonitor, ISettingsHandler settingsHandler, IObservableTextHandler observableHandler, IJalnoTix jalnoTix)
        {
            _excelWriter = excelWriter;
            _excelReader = excelReader;
            _excelMonitor = excelMonitor;
            _settingsHandler = settingsHandler;
            _observableHandler = observableHandler;
            _jalnoTix = jalnoTix;
            _dataSeriesLock = new object();
        }


        public void AddFundaBuffer(FundaSubscription fundaSubscription, object[,] data)
        {
            // One lock for all series types, so two writes never run at the same time. This
            // matters when their ranges lie next to each other or overlap.
            lock (_dataSeriesLock)
            {
                _jalnoTix.Debug("XLL: DataSeriesHandler AddFundaBuffer for subscription id " + fundaSubscription.RequestId);
                // The sheet and workbook come from the formula cell, while the row and column come
                // from CurrentInsertPosition. The block therefore always lands on the formula's
                // sheet, but it can start at a cell other than the formula itself.
                var worksheetId =
                    fundaSubscription.FormulaCellPointer.WorksheetId;
                var worksheetName =
                    fundaSubscription.FormulaCellPointer.WorksheetName;
                var workbookName =
                    fundaSubscription.FormulaCellPointer.WorkbookName;
                var row = fundaSubscription.CurrentInsertPosition.Row;
                var column = fundaSubscription.CurrentInsertPosition.Column;

                //Clear the range if you get less rows
                if (fundaSubscription.FullValueRange != null)
                {
                    // This is the row span of the previous range, which is one less than its row
                    // count. For example, rows 5 to 9 give 4, so 4 rows or less are fewer rows. The
                    // range is only cleared when fewer rows arrive, so a result that is the same
                    // size or larger overwrites in place.
                    var fullrows = fundaSubscription.FullValueRange.BottomRightCell.Row - fundaSubscription.FullValueRange.UpperLeftCell.Row;
                    // Worked cases with an unchanged insert position: an old range on rows 10 to
                    // 20 gives 10. If 10 rows arrive, the range is cleared. If 11 rows arrive,
                    // they refill rows 10 to 20 exactly and are written over the old values. An
                    // empty result always clears, because the span of an old range whose bottom is
                    // not above its top is at least 0.
                    if (data.GetLength(0) <= fullrows)
                    {
                        // The whole old range is cleared, not just the rows left over. This
                        // happens before the new data is written into the top part of it.
                        _excelWriter.ClearRange(fundaSubscription.FullValueRange);
                    }
                }

                var upperLeftCell = new CellPointer(worksheetId, worksheetName, workbookName, row, column);
                CellPointer bottomrightCell;
                // When no rows arrive, the range is still one row tall and as wide as the entity's
                // field count. For example, 3 fields give an offset of (0, 2), so the range stays
                // valid and the header width is kept.
                if (data.GetLength(0) == 0)
                {
                    // The column count comes from the entity's fields rather than from data, and
                    // Entity is cast to FundaEntity. If Entity held any other runtime type, the
                    // cast would throw InvalidCastException inside the lock.
                    bottomrightCell = upperLeftCell.Offset(0,
                        ((SOLRIMEX.ServiceLayer.Funda.FundaEntity) fundaSubscription.Entity).Fields.Count - 1);
                }
                else
                {
                    // The offset is the size minus one. For example, 10 by 4 data starting at (5,
                    // 2) ends at (14, 5).
                    bottomrightCell = upperLeftCell.Offset(data.GetLength(0) - 1, data.GetLength(1) - 1);    
                }
                

                var valueRangePointer =
                    new RangePointer(upperLeftCell, bottomrightCell);
                // Kept before FullValueRange is replaced. The registration step below uses it to
                // tell a first write from a later one and to find the old bottom row.
                var oldValueRangePointer = fundaSubscription.FullValueRange;
                // The new range is stored before the write, so the subscription already points at
                // the cells that are about to be filled.
                fundaSubscription.FullValueRange = valueRangePointer;

                // The write is keyed by SubscriptionGuid, while the status text and the monitor
                // entries use RequestId.
                _excelWriter.FillExcelReferenceWithData(fundaSubscription.SubscriptionGuid, valueRangePointer, data);

                // DateTime.Now is local time, and ToString formats it with the current culture.
                _observableHandler.Set(fundaSubscription.RequestId, "Last update: " + DateTime.Now.ToString());
               
                // Both the value block and the formula cell are autofitted, so the formula cell's
                // column is sized as well.
                if (_settingsHandler.GetSettings().Autofit)
                {
                    _excelWriter.Autofit(valueRangePointer);
                    _excelWriter.Autofit(fundaSubscription.FormulaCellPointer);
                }

                // On the first write, FullValueRange was null, so the else branch registers the
                // whole block. Later writes go through this branch instead.
                if (oldValueRangePointer != null)
                {
                    // The re-registration starts at the old bottom row and the old first column.
                    // Cells above it were registered by an earlier call, so only the old last row
                    // and any rows below it are added again.
                    var oldUpperLeftCell = new CellPointer(oldValueRangePointer.UpperLeftCell.WorksheetId, oldValueRangePointer.UpperLeftCell.WorksheetName, oldValueRangePointer.UpperLeftCell.WorkbookName, oldValueRangePointer.BottomRightCell.Row, oldValueRangePointer.UpperLeftCell.Column);

                    // Example: an old range from (5,2) to (9,4) and a new range from (5,2) to
                    // (14,5) give (9,2) to (14,5). That is 6 rows by 4 columns, or 24
                    // registrations.
                    var newRange = new RangePointer(oldUpperLeftCell, fundaSubscription.FullValueRange.BottomRightCell);
                    foreach (var cell in newRange)
                    {
                        _excelMonitor.AddValueElement(cell, fundaSubscription.RequestId);
                    }
                }
                else
                {
                    // Example: 10 by 4 data gives 40 calls to AddValueElement, one per cell, each
                    // with the same request id.
                    foreach (var cell in fundaSubscription.FullValueRange)
                    {
                        _excelMonitor.AddValueElement(cell, fundaSubscription.RequestId);
                    }
                }
                _jalnoTix.Debug("XLL: AddFundaBuffer done for request id " + fundaSubscription.RequestId);
            }
        }

        /// <summary>
        /// Follows the same steps under the same lock as AddFundaBuffer. Here TradeEntity supplies
        /// the width of an empty result.
        /// </summary>
        public void AddTradeBuffer(TradeSubscription tradeSubscription, object[,] data)
        {
            lock (_dataSeriesLock)
            {
                _jalnoTix.Debug("XLL: DataSeriesHandler AddTradeDataAsQueueAscending  for subscription id " + tradeSubscription.RequestId);
                var worksheetId =
                    tradeSubscription.FormulaCellPointer.WorksheetId;
                var worksheetName =
                    tradeSubscription.FormulaCellPointer.WorksheetName;
                var workbookName =
                    tradeSubscription.FormulaCellPointer.WorkbookName;
                var row = tradeSubscription.CurrentInsertPosition.Row;
                var column = tradeSubscription.CurrentInsertPosition.Column;

                //Clear the range if you get less rows
                if (tradeSubscription.FullValueRange != null)
                {
                    // This is the span of the old range, not its row count. A range on rows 3 to 3
                    // gives 0, so only an empty result clears a one-row range.
                    var fullrows = tradeSubscription.FullValueRange.BottomRightCell.Row - tradeSubscription.FullValueRange.UpperLeftCell.Row;
                    if (data.GetLength(0) <= fullrows)
                    {
                        _excelWriter.ClearRange(tradeSubscription.FullValueRange);
                    }
                }

                var upperLeftCell = new CellPointer(worksheetId, worksheetName, workbookName, row, column);
                CellPointer bottomrightCell;
                // With no rows, the width falls back to the trade entity's field count. For
                // example, 5 fields end the one-row range four columns to the right of the insert
                // position.
                if (data.GetLength(0) == 0)
                {
                    bottomrightCell = upperLeftCell.Offset(0,
                        ((SOLRIMEX.ServiceLayer.Trade.TradeEntity)tradeSubscription.Entity).Fields.Count - 1);
                }
                else
                {
                    bottomrightCell = upperLeftCell.Offset(data.GetLength(0) - 1, data.GetLength(1) - 1);
                }
           
                var valueRangePointer =
                    new RangePointer(upperLeftCell, bottomrightCell);
                var oldValueRangePointer = tradeSubscription.FullValueRange;
                // From this point the subscription reports the new range, even if the fill below
                // throws, because nothing restores the old value.
                tradeSubscription.FullValueRange = valueRangePointer;

                _excelWriter.FillExcelReferenceWithData(tradeSubscription.SubscriptionGuid, valueRangePointer, data);

                _observableHandler.Set(tradeSubscription.RequestId, "Last update: " + DateTime.Now.ToString());

                if (_settingsHandler.GetSettings().Autofit)
                {
                    _excelWriter.Autofit(valueRangePointer);
                    _excelWriter.Autofit(tradeSubscription.FormulaCellPointer);
                }

                if (oldValueRangePointer != null)
                {
                    var oldUpperLeftCell = new CellPointer(oldValueRangePointer.UpperLeftCell.WorksheetId, oldValueRangePointer.UpperLeftCell.WorksheetName, oldValueRangePointer.UpperLeftCell.WorkbookName, oldValueRangePointer.BottomRightCell.Row, oldValueRangePointer.UpperLeftCell.Column);

                    // The right edge comes from the new range. A block that grew wider therefore
                    // has its new columns registered only from the old last row downward.
                    var newRange = new RangePointer(oldUpperLeftCell , tradeSubscription.FullValueRange.BottomRightCell);
                    foreach (var cell in newRange)
                    {
                        _excelMonitor.AddValueElement(cell, tradeSubscription.RequestId);
                    }
                }
                else
                {
                    // A first write registers every cell of the block, for example 3 rows by 2
                    // columns gives 6 calls.
                    foreach (var cell in tradeSubscription.FullValueRange)
                    {
                        _excelMonitor.AddValueElement(cell, tradeSubscription.RequestId);
                    }
                }
                _jalnoTix.Debug("XLL: AddNumberOfTradeDataAscending done for request id " + tradeSubscription.RequestId);
            }
        }

        /// <summary>
        /// Follows the same steps under the same lock as AddFundaBuffer. Here SpotEntity supplies
        /// the width of an empty result.
        /// </summary>
        public void AddSpotBuffer(SpotSubscription spotSubscription, object[,] data)
        {
            lock (_dataSeriesLock)
            {
                _jalnoTix.Debug("XLL: DataSeriesHandler AddSpotBuffer for subscription id " + spotSubscription.RequestId);
                var worksheetId =
                    spotSubscription.FormulaCellPointer.WorksheetId;
                var worksheetName =
                    spotSubscription.FormulaCellPointer.WorksheetName;
                var workbookName =
                    spotSubscription.FormulaCellPointer.WorkbookName;
                var row = spotSubscription.CurrentInsertPosition.Row;
                var column = spotSubscription.CurrentInsertPosition.Column;

                //Clear the range if you get less rows
                if (spotSubscription.FullValueRange != null)
                {
                    // For example, an old range on rows 2 to 6 gives 4. Four rows or fewer clear
                    // it, and five or more are written over it.
                    var fullrows = spotSubscription.FullValueRange.BottomRightCell.Row - spotSubscription.FullValueRange.UpperLeftCell.Row;
                    if (data.GetLength(0) <= fullrows)
                    {
                        _excelWriter.ClearRange(spotSubscription.FullValueRange);
                    }
                }

                var upperLeftCell = new CellPointer(worksheetId, worksheetName, workbookName, row, column);
                CellPointer bottomrightCell;
                // An empty result still yields a one-row range, so FullValueRange is never left
                // null once a spot write has run.
                if (data.GetLength(0) == 0)
                {
                    bottomrightCell = upperLeftCell.Offset(0,
                        ((SOLRIMEX.ServiceLayer.Spot.SpotEntity)spotSubscription.Entity).Fields.Count - 1);
                }
                else
                {
                    bottomrightCell = upperLeftCell.Offset(data.GetLength(0) - 1, data.GetLength(1) - 1);
                }

                var valueRangePointer =
                    new RangePointer(upperLeftCell, bottomrightCell);
                var oldValueRangePointer = spotSubscription.FullValueRange;
                spotSubscription.FullValueRange = valueRangePointer;

                // valueRangePointer is the same object now stored in FullValueRange, so the fill,
                // the autofit and the later registration all use one range.
                _excelWriter.FillExcelReferenceWithData(spotSubscription.SubscriptionGuid, valueRangePointer, data);

                _observableHandler.Set(spotSubscription.RequestId, "Last update: " + DateTime.Now.ToString());

                if (_settingsHandler.GetSettings().Autofit)
                {
                    _excelWriter.Autofit(valueRangePointer);
                    _excelWriter.Autofit(spotSubscription.FormulaCellPointer);
                }

                if (oldValueRangePointer != null)
                {
                    // Starts at the old bottom row and the old first column, on the old range's
                    // sheet and workbook, as in the funda method.
                    var oldUpperLeftCell = new CellPointer(oldValueRangePointer.UpperLeftCell.WorksheetId,
                        oldValueRangePointer.UpperLeftCell.WorksheetName,
                        oldValueRangePointer.UpperLeftCell.WorkbookName, oldValueRangePointer.BottomRightCell.Row,
                        oldValueRangePointer.UpperLeftCell.Column);

                    var newRange = new RangePointer(oldUpperLeftCell, spotSubscription.FullValueRange.BottomRightCell);
                    foreach (var cell in newRange)
                    {
                        _excelMonitor.AddValueElement(cell, spotSubscription.RequestId);
                    }
                }
                else
                {
                    foreach (var cell in spotSubscription.FullValueRange)
                    {
                        // Each cell is registered under RequestId, not under the SubscriptionGuid
                        // used for the fill.
                        _excelMonitor.AddValueElement(cell, spotSubscription.RequestId);
                    }
                }
                _jalnoTix.Debug("XLL: DataSeriesHandler AddSpotBuffer done for subscription id " + spotSubscription.RequestId);
            }
        }

        /// <summary>
        /// Follows the same steps under the same lock as AddFundaBuffer. Here OhlcEntity supplies
        /// the width of an empty result.
        /// </summary>
        public void AddOhlcBuffer(OhlcSubscription ohlcSubscription, object[,] data)
        {
            lock (_dataSeriesLock)
            {
                _jalnoTix.Debug("XLL: DataSeriesHandler AddOhlcBuffer for subscription id " + ohlcSubscription.RequestId);
                var worksheetId =
                    ohlcSubscription.FormulaCellPointer.WorksheetId;
                var worksheetName =
                    ohlcSubscription.FormulaCellPointer.WorksheetName;
                var workbookName =
                    ohlcSubscription.FormulaCellPointer.WorkbookName;
                var row = ohlcSubscription.CurrentInsertPosition.Row;
                var column = ohlcSubscription.CurrentInsertPosition.Column;

                //Clear the range if you get less rows
                if (ohlcSubscription.FullValueRange != null)
                {
                    // For example, an old range on rows 1 to 1 gives 0. A new one-row result is
                    // written over it without clearing, and an empty result clears it.
                    var fullrows = ohlcSubscription.FullValueRange.BottomRightCell.Row - ohlcSubscription.FullValueRange.UpperLeftCell.Row;
                    if (data.GetLength(0) <= fullrows)
                    {
                        _excelWriter.ClearRange(ohlcSubscription.FullValueRange);
                    }
                }

                var upperLeftCell = new CellPointer(worksheetId, worksheetName, workbookName, row, column);
                CellPointer bottomrightCell;
                if (data.GetLength(0) == 0)
                {
                    // For example, an ohlc entity with 6 fields gives an offset of (0, 5), so an
                    // empty result keeps a six-column header-width range.
                    bottomrightCell = upperLeftCell.Offset(0,
                        ((SOLRIMEX.ServiceLayer.Ohlc.OhlcEntity) ohlcSubscription.Entity).Fields.Count - 1);
                }
                else
                {
                    bottomrightCell = upperLeftCell.Offset(data.GetLength(0) - 1, data.GetLength(1) - 1);    
                }
                
                var valueRangePointer =
                    new RangePointer(upperLeftCell, bottomrightCell);
                var oldValueRangePointer = ohlcSubscription.FullValueRange;
                ohlcSubscription.FullValueRange = valueRangePointer;

                // The old cells are cleared above only when fewer rows arrive. With as many rows
                // or more, this fill replaces the old values cell by cell.
                _excelWriter.FillExcelReferenceWithData(ohlcSubscription.SubscriptionGuid, valueRangePointer, data);

                _observableHandler.Set(ohlcSubscription.RequestId, "Last update: " + DateTime.Now.ToString());

                // The setting is read again here, inside the lock, so each write follows the
                // setting as it stands at that moment.
                if (_settingsHandler.GetSettings().Autofit)
                {
                    _excelWriter.Autofit(valueRangePointer);
                    _excelWriter.Autofit(ohlcSubscription.FormulaCellPointer);
                }

                if (oldValueRangePointer != null)
                {
                    var oldUpperLeftCell = new CellPointer(oldValueRangePointer.UpperLeftCell.WorksheetId, oldValueRangePointer.UpperLeftCell.WorksheetName, oldValueRangePointer.UpperLeftCell.WorkbookName, oldValueRangePointer.BottomRightCell.Row, oldValueRangePointer.UpperLeftCell.Column);

                    // Cells from the old last row down to the new bottom row are registered,
                    // including the old last row a second time.
                    var newRange = new RangePointer(oldUpperLeftCell , ohlcSubscription.FullValueRange.BottomRightCell);
                    foreach (var cell in newRange)
                    {
                        _excelMonitor.AddValueElement(cell, ohlcSubscription.RequestId);
                    }
                }
                else
                {
                    // Registers the block as written, even when it is the one-row range made for
                    // an empty result.
                    foreach (var cell in ohlcSubscription.FullValueRange)
                    {
                        _excelMonitor.AddValueElement(cell, ohlcSubscription.RequestId);
                    }
                }
                _jalnoTix.Debug("XLL: DataSeriesHandler AddOhlcuffer done for subscription id " + ohlcSubscription.RequestId);
            }
        }

        /// <summary>
        /// Looks up which row of the value range holds the given date, starting from the request's
        /// first date cell.
        /// </summary>
        public int GetRowPositionForForecastElement(ExcelForecastRequest forecastRequest, DateTime date)
        {
            // Passes the request's first date cell and the date to the reader and returns its row
            // number as it stands. This call does not take _dataSeriesLock, so it can run while an
            // Add call is writing.
            return _excelReader.GetRowNumberInValueRangeForDate(forecastRequest.GetFirstDateCellPointer(), date);
        }
    }
}
