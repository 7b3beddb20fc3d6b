namespace AddInCoreAPI.Common
{
    public static class Constants
    {
        /// <summary>
        /// Label written to the log by Util.SetFullAccessControlToPath.
        /// </summary>
        public const string CTX1_STORAGE_FOLDER = "CTX1_STORAGE_FOLDER";
    }
}
