/*
 * Service reply carrying BlackList data besides the inherited status and error.
 */
namespace AddInCoreAPI.Model
{
    public class BlackListResponse : BaseResponse
    {
        public BlackList BlackListData { get; set; }
    }
}
