/*
 * Value type holding a cell, the time its blink started, and its color before blinking.
 */
using System;
using System.Drawing;
using VelreVia.Excel;
namespace VelreVia.ExcelStyling
{
    public struct BlinkedArea
    {
        public CellPointer CellPointer { get; set; }
        public DateTime BlinkStarted { get; set; }
        public Color OriginalColor { get; set; }
    }
}
