/*
 * A user's email address and user ID.
 */
namespace AddInCoreAPI.Model
{
    public class UserInfo
    {
        public string EmailAddress { get; set; }
        public string UserId { get; set; }
    }
}
