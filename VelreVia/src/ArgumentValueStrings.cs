namespace VelreVia
{
    /// <summary>
    /// A request's arguments as read from the sheet, as text. Error carries a failure met while
    /// reading them on to the validator.
    /// </summary>
    public abstract class ArgumentValueStrings
    {
        public string Error { get; set; }
    }
}
