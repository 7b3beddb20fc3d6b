/*
 * Data holders for an owner's resources: a help URL, plus the logo's raw bytes in the response.
 */
namespace AddInCoreAPI.Model
{
    public class GetOwnerResource
    {
        public string HelpURL { get; set; }
    }

    public class GetOwnerResourceResponse : BaseResponse
    {
        public GetOwnerResource GetOwnerResourceModel { get; set; }
        public byte[] ArrayLogoBinary { get; set; }
    }
}
