/*
 * Holds a fixed string as a function parameter and returns it lower-cased; Clear replaces it with
 * an empty string.
 */
namespace VelreVia.Excel
{
    public class StringParameter : IExcelFunctionParameter
    {
        private string _parameterValue;

        public StringParameter(string value)
        {
            _parameterValue = value;
        }

        public string GetParameterValue()
        {
            return _parameterValue.ToLower();
        }

        public void Clear()
        {
            _parameterValue = string.Empty;
        }
    }
}
