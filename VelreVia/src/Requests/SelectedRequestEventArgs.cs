/*
 * Event data carrying a formula cell pointer; abstract, so created only through subclasses.
 */
using System;
using VelreVia.Excel;

namespace VelreVia.Requests
{
	public abstract class SelectedRequestEventArgs : EventArgs
	{
		public CellPointer FormulaCellPointer { get; set; }
	}
}
