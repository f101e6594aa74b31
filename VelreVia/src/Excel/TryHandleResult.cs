/*
 * Records the outcome of handling attempts: a success flag, an attempt count and an exception.
 */
using System;

namespace VelreVia.Excel
{
    public class TryHandleResult
    {
        public Exception Exception { get; set; }
        public bool Success { get; set; }
        public int NumberOfTries { get; set; }
    }
}
