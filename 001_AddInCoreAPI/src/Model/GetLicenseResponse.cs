/*
 * Wraps a GetLicensePPDF model in a BaseResponse subclass; no logic.
 */
namespace AddInCoreAPI.Model
{
    public class GetLicenseResponse : BaseResponse
    {
        public GetLicensePPDF LicenseModel { get; set; }
    }
}
