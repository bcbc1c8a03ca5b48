namespace ConverterWin3.Models;

public static class StringConstants
{
    /// <summary>
    /// The Free plan's label, shown when an account names no plan of its own.
    /// </summary>
    public const string Free = "Free";
}
