/*
 * Declares a disposable brush that colors cell backgrounds and removes all coloring before save or
 * close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using VelreVia.Excel;

namespace VelreVia.ExcelStyling
{
    public interface IColorBrush : IDisposable
    {
        void SetColorBackground(List<CellPointer> cellPointers, Color color);
        void ResetAllBeforeSaveOrClose();
    }
}
