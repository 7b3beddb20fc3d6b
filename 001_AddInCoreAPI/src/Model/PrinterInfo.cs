/*
 * Holds a printer driver name in a fixed inline buffer of 256 chars, which needs unsafe code.
 */
namespace AddInCoreAPI.Model
{
    public unsafe struct PrinterInfo
    {
        public fixed char DriverName[256];
    }

}
