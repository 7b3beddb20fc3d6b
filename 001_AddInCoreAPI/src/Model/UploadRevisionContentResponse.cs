/*
 * Upload revision reply wrapped in the common status-and-error envelope.
 */
namespace AddInCoreAPI.Model
{
    public class UploadRevisionContentResponse : BaseResponse
    {
        public UploadRevisionContent UploadRevisionModel { get; set; }
	}
}
