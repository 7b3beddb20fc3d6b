/*
 * Holds a base64 logo, an owner ID and a help URL; the parameterless constructor leaves all three
 * null.
 */
using System;
using System.Xml.Serialization;

namespace AddInCoreAPI.Model
{
	public class LogoHoGoInfor
	{
        public String _logoBase64 { get; set; }
        public String _ownerId { get; set; }

        public String _helpURL { get; set; }

        public LogoHoGoInfor(String logo, String owner, String helpURL)
        {
            _logoBase64 = logo;
            _ownerId = owner;
            _helpURL = helpURL;
        }

        public LogoHoGoInfor(){
        }
    }
}
