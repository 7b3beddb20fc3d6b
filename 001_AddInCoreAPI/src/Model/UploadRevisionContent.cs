/*
 * Status and status description returned for a revision content upload.
 */
namespace AddInCoreAPI.Model
{
    public class UploadRevisionContent
    {
        public string Status { get; set; }
        public string StatusDescription { get; set; }
    }
}
