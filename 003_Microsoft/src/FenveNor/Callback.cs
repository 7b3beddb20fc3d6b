/*
 * Declares delegate types that each take a control id string: two return a bool, five return a
 * string and two return nothing, so a handler can be supplied per control.
 */
namespace FenveNor
{
    public delegate bool EnableControlDelegate(string controlId);

    public delegate bool EnableControlDelegateScreenshot(string controlId);

    public delegate string GetLabelHelpControlDelegate(string controlId);

    public delegate string GetLabelNetworkControlDelegate(string controlId);

    public delegate string GetLabelPrinterControlDelegate(string controlId);

    public delegate string GetLabelTabControlDelegate(string controlId);

    public delegate string GetLabelUnlockControlDelegate(string controlId);

    public delegate void PrinterControlDelegate(string controlId);

    public delegate void UnlockControlDelegate(string controlId);
}
