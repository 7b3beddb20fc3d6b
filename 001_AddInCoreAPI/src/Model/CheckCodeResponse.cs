/*
 * Reply to a code check: the checked code, email and status strings, wrapped in the common
 * status-and-error envelope.
 */
using AddInCoreAPI.Model;

namespace AddInCoreAPI.Model
{
    public class BookendMailPPDF
    {
        public string CheckCode { get; set; }
        public string Email { get; set; }
        public string Status { get; set; }
        public string StatusDescription { get; set; }
    }

    public class CheckCodeResponse : BaseResponse
    {
        public BookendMailPPDF CheckCodeModel { get; set; }
    }
}
