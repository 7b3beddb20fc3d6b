using System.Collections.Generic;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomProperties;

namespace AddInCoreAPI.ExtensionMethods
{
    /// <summary>
    /// The custom properties of a document part, as read by WordProcessing.
    /// </summary>
    public class CustomDocumentProperties
    {
        private readonly Properties _properties;

        public CustomDocumentProperties(Properties properties)
        {
            _properties = properties;
        }

        public static implicit operator CustomDocumentProperties(Properties properties)
        {
            return new CustomDocumentProperties(properties);
        }

        public IEnumerable<T> Elements<T>() where T : OpenXmlElement
        {
            return _properties.Elements<T>();
        }
    }
}
