/*
 * Defines the exception types the Excel layer throws and catches. The event listener ignores
 * WorksheetNoIdException, treats WorksheetIsChartException as an active chart sheet, and logs
 * UnableToGetCellPointerException. An UnableToGetValueException raised during a formula read marks
 * the request with "Fatal error".
 */
using System;

namespace VelreVia.Excel
{
    /// <summary>
    /// Carries no message or inner exception; catching code depends only on its type.
    /// </summary>
    public class WorksheetNoIdException : Exception
    {
        public WorksheetNoIdException()
        {
        }
    }

    public class UnableToGetCellPointerException : Exception
    {
        public UnableToGetCellPointerException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Like WorksheetNoIdException, this type carries no message; its type alone signals a chart
    /// sheet.
    /// </summary>
    public class WorksheetIsChartException : Exception
    {
        public WorksheetIsChartException()
        {
        }
    }

    public class UnableToGetValueException : Exception
    {
        public UnableToGetValueException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class UnableToGetColorException : Exception
    {
        public UnableToGetColorException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class UnableToGetA1NotationException : Exception
    {
        public UnableToGetA1NotationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class TortatiaExcelBusyException : Exception
    {
        public TortatiaExcelBusyException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
