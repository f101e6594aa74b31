namespace VelreVia.Excel
{
    /// <summary>
    /// A worksheet function argument: a cell it points at or a literal typed in the formula.
    /// </summary>
    public interface IExcelFunctionParameter
    {
        string GetParameterValue();
        void Clear();
    }
}
