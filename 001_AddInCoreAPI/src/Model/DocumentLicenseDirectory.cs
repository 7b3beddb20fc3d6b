/*
 * Container for a list of document licenses; the list is null until assigned.
 */
using System.Collections.Generic;

namespace AddInCoreAPI.Model
{
    public class DocumentLicenseDirectory
    {
        public List<DocumentLicense> DocumentLicenseList { get; set; }
    }
}
