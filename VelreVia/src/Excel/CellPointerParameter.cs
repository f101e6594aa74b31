/*
 * Wraps a single cell as a function parameter, reading its value through the resolved reader and
 * clearing it through the resolved writer.
 */
using NinjectMapper = CompositionRoot.NinjectMapper;

namespace VelreVia.Excel
{
    public class CellPointerParameter : IExcelFunctionParameter
    {
        private IReadFromExcel _excelReader;
        private IWriteToExcel _excelWriter;

        private CellPointer _cellPointer;

        public CellPointerParameter(CellPointer cellPointer)
        {
            // Both services come from the container at construction, so the container must be
            // configured before any parameter is built.
            _excelReader = NinjectMapper.ResolveDependency<IReadFromExcel>();
            _excelWriter = NinjectMapper.ResolveDependency<IWriteToExcel>();

            _cellPointer = cellPointer;
        }

        public string GetParameterValue()
        {
            var parameterValue = _excelReader.ReadCellValue(_cellPointer);
            // Non-empty values are lower-cased; null or empty values come back unchanged.
            if(!string.IsNullOrEmpty(parameterValue))
                parameterValue = parameterValue.ToLower();
            return parameterValue;
        }

        public void Clear()
        {
            _excelWriter.ClearCell(_cellPointer);
        }

        public string GetCellPath()
        {
            return _cellPointer.GetCellPath();
        }

        public CellPointer GetCellPointer()
        {
            return _cellPointer;
        }

        public RangePointer GetRangePointer()
        {
            // Both corners of the range are this cell, so enumerating it yields exactly this cell.
            return new RangePointer(_cellPointer, _cellPointer);
        }
    }
}
