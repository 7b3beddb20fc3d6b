/*
 * Data holders for a distribute-revision reply: a status and its description, wrapped in a
 * BaseResponse subclass.
 */
namespace AddInCoreAPI.Model
{
    public class DistributeRevisionContent
    {
        public string Status { get; set; }
        public string StatusDescription { get; set; }
    }

    public class DistributeRevisionContentResponse : BaseResponse
    {
        public DistributeRevisionContent DistributeRevisionContentModel { get; set; }
    }
}
