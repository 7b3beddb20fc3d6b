/*
 * Declares an empty interface with no members to implement.
 */
namespace AddInCoreAPI.NetworkService
{
    public interface IUploadManager
    {
    }
}
