/*
 * Holds a table as a fixed-size 2D array and records which cells change between writes to the
 * sheet. Updates compare cells by ToString text, store only differing values, record their
 * positions in ModifiedCells and set Modified. The output handler later reads Data and
 * ModifiedCells and resets both. Each method here holds a private lock while it touches the array.
 */
using System.Collections.Generic;

namespace VelreVia.TableBuffer
{
	public class TableBufferElement
	{
		private object _bufferLock;

        public BufferElementType ElementType { get; set; }
		public object[,] Data { get; private set; }
		public List<RowAndcolumnNumber> ModifiedCells { get; private set; }
		public bool Modified { get; set; }
		public bool Append { get; set; }

		/// <summary>
		/// The size is fixed; updates reaching past it throw IndexOutOfRangeException.
		/// </summary>
		public TableBufferElement(int numberOfRows, int numberOfColumns)
		{
			_bufferLock = new object();
			Data = new object[numberOfRows, numberOfColumns];
			ModifiedCells = new List<RowAndcolumnNumber>();
		}

		public void UpdateRow(object[] updatedRowData, int rowNumber)
		{
			lock (_bufferLock)
			{
				for (int i = 0; i < updatedRowData.Length; i++)
				{
					// Cells compare by text: a stored 1.0 double and a new "1" string both read
					// "1", so the cell is neither recorded nor replaced. A null on either side
					// always counts as a change.
					if (Data[rowNumber, i] == null || updatedRowData[i] == null
					    || Data[rowNumber, i].ToString() != updatedRowData[i].ToString())
					{
						ModifiedCells.Add(new RowAndcolumnNumber{ColNumber = i, RowNumber = rowNumber});
						Data[rowNumber, i] = updatedRowData[i];
					}
				}

				// Set even when no cell differed.
				Modified = true;
			}
		}

	    public void UpdateRows(object[,] updatedBulk, int startRowNumber)
	    {
            lock (_bufferLock)
            {
                // x walks source rows while i walks target rows: start 5 with a 2-row bulk gives
                // end 6, copying bulk rows 0 and 1 into rows 5 and 6.
                var endRowNumber = startRowNumber + updatedBulk.GetUpperBound(0);

                var x = 0;

                for (int i = startRowNumber; i <= endRowNumber; i++)
                {
                    for (var j = 0; j <= updatedBulk.GetUpperBound(1); j++)
                    {
                        if (Data[i, j] == null || updatedBulk[x, j] == null ||
                            Data[i, j].ToString() != updatedBulk[x, j].ToString())
                        {
                            // Cells that were null are filled but not recorded, so a first load
                            // produces no changed positions.
                            if (Data[i, j] != null)
                            {
                                ModifiedCells.Add(new RowAndcolumnNumber{ColNumber = j, RowNumber = i});
                            }

                            Data[i, j] = updatedBulk[x, j];
                        }
                    }
                    x++;
                }

                Modified = true;
            }
        }

		public void RemoveDataRearrange(int rowNumber)
		{
			lock (_bufferLock)
			{
				// The new array keeps the old size: rows after the removed one shift up and the
				// last row stays null. For example, removing row 1 of 4 moves rows 2 and 3 to 1
				// and 2. An out-of-range rowNumber copies every row unchanged, and ModifiedCells
				// is not adjusted.
				object[,] newData = new object[Data.GetUpperBound(0) + 1, Data.GetUpperBound(1) + 1];
				var currentRow = 0;
				for (int y = 0; y <= Data.GetUpperBound(0); y++)
				{
					if (y != rowNumber)
					{
						for (int x = 0; x <= Data.GetUpperBound(1); x++)
						{
							newData[currentRow, x] = Data[y, x];
						}
						currentRow++;
					}
				}
				Data = newData;
				Modified = true;
			}
		}

		/// <summary>
		/// Returns the first row whose cell text in the column equals searchFor, or -1 if none
		/// does; a null cell matches only a null searchFor.
		/// </summary>
		public int GetRowNumberWhereColumMatchValue (int column, string searchFor)
		{
			lock (_bufferLock)
			{
				for (int y = 0; y <= Data.GetUpperBound(0); y++)
				{
					if (Data[y,column]?.ToString() == searchFor)
					{
						return y;
					}
				}
			}
			return -1;
		}
	}
}
