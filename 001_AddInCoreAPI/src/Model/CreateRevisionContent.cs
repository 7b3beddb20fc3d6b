/*
 * Data holders for a create-revision reply: a status with its description, a key with its ID and
 * the owner ID, wrapped in a BaseResponse subclass.
 */
namespace AddInCoreAPI.Model
{
    public class CreateRevisionContent
    {
        public string Status { get; set; }
        public string StatusDescription { get; set; }
        public string KeyID { get; set; }
        public string Key { get; set; }
        public string OwnerID { get; set; }
    }

    public class CreateRevisionResponse : BaseResponse
    {
        public CreateRevisionContent RevisionContent { get; set; }
    }
}
