/*
 * Highlights updated cells for a short time and later sets their background back to white. Each
 * highlight is stored under a key made of the cells' coordinates joined by the culture's list
 * separator, with a time stamp. A timer that fires every second removes entries older than
 * BlinkDuration seconds and resets their color. One lock keeps the timer callback, the highlight
 * call and the save reset from running together, and the _saving and _isDisposing flags make later
 * calls return early.
 */
using System;
using System.Collections.Concurrent;
using VelreVia.Excel;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using JalnoTix.Interfaces;

namespace VelreVia.ExcelStyling
{
    /// <summary>
    /// One highlight entry: the first cell of the colored group and the time it was colored or
    /// refreshed.
    /// </summary>
    public class ColoredCellPointer
    {
        public DateTime TimeStamp { get; set; }
        public CellPointer CellPointer { get; set; }
    }

    public class ImprovedColorBrush : IColorBrush, IDisposable
    {
        /// <summary>
        /// Seconds an entry stays colored before the timer resets it; the constructor sets it to 5.
        /// </summary>
        public int BlinkDuration { get; set; }
        private readonly IExcelProxy _excelProxy;
        private readonly object _colorLock;
        private readonly IJalnoTix _jalnoTix;
        /// <summary>
        /// Set only by Dispose; the timer, the highlight call and the save reset check it and stop
        /// early.
        /// </summary>
        private bool _isDisposing;
        private readonly System.Timers.Timer _resetColorTimer;
        /// <summary>
        /// True while ResetAllBeforeSaveOrClose runs, so SetColorBackground adds no new colors
        /// during that time.
        /// </summary>
        private bool _saving;

        /// <summary>
        /// Maps the joined cell coordinates to the entry, so the same group of cells is only
        /// colored once while it stays in the map.
        /// </summary>
        private ConcurrentDictionary<string, ColoredCellPointer> _coloredCellListStructure;

        public ImprovedColorBrush(IExcelProxy excelProxy, IJalnoTix jalnoTix)
        {
            _excelProxy = excelProxy;
            _jalnoTix = jalnoTix;
            BlinkDuration = 5;
            // Timer ticks every 1000 ms, so a color is reset between BlinkDuration and about
            // BlinkDuration + 1 seconds after its time stamp.
            _resetColorTimer = new System.Timers.Timer();
            _resetColorTimer.Elapsed += ResetColorTimerElapsed;
            _resetColorTimer.Interval = 1000;
            _resetColorTimer.Start();
            _coloredCellListStructure = new ConcurrentDictionary<string, ColoredCellPointer>();
            _colorLock = new object();
        }

        private void ResetColorTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // An empty map and a disposing brush both skip the tick without stopping the timer.
            if (_coloredCellListStructure.Count == 0)
                return;

            if (_isDisposing)
                return;
            // The timer is stopped during the sweep so that a slow proxy call cannot start a
            // second tick on top of this one.
            _resetColorTimer.Stop();
            try
            {
                lock (_colorLock)
                {
                    // Entries are copied with ToList before removal, so TryRemove inside the loop
                    // does not change the sequence being walked.
                    foreach (var cell in _coloredCellListStructure.Where(c => c.Value.TimeStamp < DateTime.Now.AddSeconds(-BlinkDuration)).ToList()
                        )
                    {
                        if (_isDisposing)
                            return;
                        // Color is reset to white through the proxy using the stored key, then the
                        // entry is dropped from the map.
                        _excelProxy.RemoveMultipleColor(cell.Value.CellPointer, Color.White, cell.Key);
                        _coloredCellListStructure.TryRemove(cell.Key, out ColoredCellPointer _);
                    }
                }
            }
            catch (Exception ex)
            {
                _jalnoTix.Exception(ex);
            }

            // The timer is restarted after the sweep, even if an exception was logged, unless the
            // brush is being disposed.
            if (_isDisposing == false)
                _resetColorTimer.Start();
        }

        public void ResetAllBeforeSaveOrClose()
        {
            try
            {
                // Set first, so that SetColorBackground calls made from here on return at once.
                _saving = true;
                if (_isDisposing)
                    return;

                lock (_colorLock)
                {
                    // Timer is stopped inside the lock so no sweep runs while all colors are
                    // removed.
                    _resetColorTimer.Stop();

                    _coloredCellListStructure.Clear();


                    _excelProxy.RemoveAllColors();
                    // Join on the current thread with a timeout blocks that thread for about 2000
                    // ms, and the lock is held for that time.
                    Thread.CurrentThread.Join(2000);

                    // On success the timer is started here and again below; on failure the catch
                    // block restarts it.
                    _resetColorTimer.Start();
                }
            }
            catch (Exception ex)
            {
                _saving = false;
                _resetColorTimer.Start();
                _jalnoTix.Exception(ex);
            }

            if (_isDisposing == false)
                _resetColorTimer.Start();

            _saving = false;
        }


        //This one is used to change the color of a cell that is updated.
        public void SetColorBackground(List<CellPointer> cellPointers, Color color)
        {
            _jalnoTix.Debug("XLL: about to start SetColorBackground ");
            // During a save reset and during dispose the call returns without coloring anything.
            if (_saving)
            {
                return;
            }

            if (_isDisposing)
            {
                return;
            }

            try
            {
                lock (_colorLock)
                {
                    _jalnoTix.Debug("XLL: start SetColorBackground ");

                    var multiCellPath = new StringBuilder();
                    // The separator comes from the current thread's culture, so the key format
                    // depends on the locale.
                    var seperator = System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo.ListSeparator;
                    foreach (var cellPointer in cellPointers)
                    {
                        multiCellPath.Append(cellPointer.GetCoordinates() + seperator);
                    }
                    ColoredCellPointer coloredCellPointer = new ColoredCellPointer();
                    coloredCellPointer.CellPointer = cellPointers[0];
                    coloredCellPointer.TimeStamp = DateTime.Now;

                    // The trailing separator is trimmed, so coordinates c1 and c2 with a comma
                    // separator give the key c1,c2.
                    string cellsToColor = multiCellPath.ToString().TrimEnd(seperator.ToCharArray());
                    if (_coloredCellListStructure != null && _coloredCellListStructure.ContainsKey(cellsToColor))
                    {
                        // For a group already colored, the time stamp is set 5 seconds ahead, so
                        // the timer keeps the color for longer.
                        _coloredCellListStructure.FirstOrDefault(c => object.Equals(c.Key, cellsToColor)).Value.TimeStamp = DateTime.Now.AddSeconds(5);
                    }
                    else if (_excelProxy.SetMultipleColors(coloredCellPointer.CellPointer, color, cellsToColor))
                    {
                        // An entry is added only when the proxy reports that the color was set, so
                        // a failed call leaves nothing for the timer to reset.
                        _coloredCellListStructure?.TryAdd(cellsToColor, coloredCellPointer);
                    }


                    _jalnoTix.Debug("XLL: end SetColorBackground ");
                }
            }
            catch (Exception ex)
            {
                _jalnoTix.Warning("XLL: Unable to get original color of cell because of exception. Using white instad");
                _jalnoTix.Exception(ex);
            }
        }


        public void Dispose()
        {
            _jalnoTix.Info("ColorBrush.Dispose start");
            // Set before the timer is stopped, so a tick that is already running sees it and
            // leaves without restarting the timer.
            _isDisposing = true;
            _resetColorTimer.Stop();
            _resetColorTimer.Dispose();
            _jalnoTix.Info("ColorBrush.Dispose end");
        }
    }

}
