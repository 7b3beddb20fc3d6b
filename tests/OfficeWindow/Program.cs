namespace OfficeWindow
{
    using System.Windows.Forms;

    /// <summary>
    /// Stand-in for a window of an Office program, for the tests: OfficeWindow TITLE shows one
    /// top-level window with that title until it is closed. The tests bundle it with mkbundle under
    /// Office's process names (EXCEL, WINWORD), which the MSOPService helper checks.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Application.Run(new Form { Text = args[0] });
        }
    }
}
