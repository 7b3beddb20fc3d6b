// Office stand-in (Microsoft.Office.Core): a plain replacement for the Office shared library, written
// from the add-ins' calls. The project's own Core declarations (003_Microsoft/src/Microsoft/Office/Core)
// are compiled into this library beside these; documents are the real files, read and written with
// DocumentFormat.OpenXml.
namespace Microsoft.Office.Core
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// The project's Core declarations carry [TypeIdentifier], which makes the compiler treat them
    /// as embedded copies of a primary interop assembly and hide them from the add-ins. This library
    /// is that assembly, so inside this namespace the attribute is a plain marker.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Enum | AttributeTargets.Struct | AttributeTargets.Delegate)]
    public sealed class TypeIdentifierAttribute : Attribute
    {
        public TypeIdentifierAttribute()
        {
        }

        public TypeIdentifierAttribute(string scope, string identifier)
        {
        }
    }

    /// <summary>
    /// Base of the Office dispatch objects (LanguageSettings derives from it).
    /// </summary>
    public interface _IMsoDispObj
    {
    }

    /// <summary>
    /// Office's UI language: the locale of the user's UI culture, en-US where that is the invariant
    /// culture. Answers both forms callers use: the indexer (Word) and get_LanguageID (Excel,
    /// PowerPoint; the type library's indexed property as C# sees it).
    /// </summary>
    public class OfficeLanguageSettings : LanguageSettings
    {
        private readonly int _uiLanguage;

        public OfficeLanguageSettings(CultureInfo uiCulture)
        {
            _uiLanguage = uiCulture.LCID == CultureInfo.InvariantCulture.LCID ? 1033 : uiCulture.LCID;
        }

        public int this[MsoAppLanguageID Id]
        {
            get { return get_LanguageID(Id); }
        }

        public int get_LanguageID(MsoAppLanguageID Id)
        {
            return _uiLanguage;
        }
    }

    /// <summary>
    /// One custom document property. Public members, so callers that reach it through dynamic bind
    /// to them.
    /// </summary>
    public class OfficeDocumentProperty : DocumentProperty
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public MsoDocProperties Type { get; set; }
    }

    /// <summary>
    /// A document's custom properties (Office hands them out as a late-bound object).
    /// </summary>
    public class DocumentProperties : IEnumerable
    {
        internal readonly List<OfficeDocumentProperty> Items = new List<OfficeDocumentProperty>();

        public int Count
        {
            get { return Items.Count; }
        }

        /// <summary>
        /// By name (case-insensitive, as Office) or by 1-based index; throws when absent, as Office.
        /// </summary>
        public OfficeDocumentProperty this[object Index]
        {
            get
            {
                OfficeDocumentProperty property = Index is int
                    ? Items.ElementAtOrDefault((int)Index - 1)
                    : Items.Find(p => string.Equals(p.Name, Convert.ToString(Index), StringComparison.OrdinalIgnoreCase));
                if (property == null)
                {
                    throw new ArgumentException("No such document property: " + Index);
                }
                return property;
            }
        }

        public OfficeDocumentProperty Add(string Name, bool LinkToContent, object Type, object Value, object LinkSource = null)
        {
            if (Items.Exists(p => string.Equals(p.Name, Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("The document property already exists: " + Name);
            }
            OfficeDocumentProperty property = new OfficeDocumentProperty { Name = Name, Type = (MsoDocProperties)Convert.ToInt32(Type), Value = Value };
            Items.Add(property);
            return property;
        }

        public IEnumerator GetEnumerator()
        {
            return Items.ToList().GetEnumerator();
        }
    }

    /// <summary>
    /// A custom XML part of a document, with the item id Office gives it ("{GUID}").
    /// </summary>
    public class CustomXMLPart
    {
        private readonly CustomXMLParts _owner;

        internal CustomXMLPart(CustomXMLParts owner, string id, string xml)
        {
            _owner = owner;
            Id = id;
            XML = xml;
        }

        public string Id { get; private set; }

        public string XML { get; private set; }

        public void Delete()
        {
            _owner.Items.Remove(this);
        }
    }

    public class CustomXMLParts : IEnumerable
    {
        internal readonly List<CustomXMLPart> Items = new List<CustomXMLPart>();

        public int Count
        {
            get { return Items.Count; }
        }

        /// <summary>
        /// Null when no part has that id, as Office.
        /// </summary>
        public CustomXMLPart SelectByID(string Id)
        {
            return Items.Find(p => string.Equals(p.Id, Id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The text must be well-formed XML; Office refuses anything else.
        /// </summary>
        public CustomXMLPart Add(string XML, object SchemaCollection = null)
        {
            XDocument.Parse(XML);
            return Add("{" + Guid.NewGuid().ToString().ToUpper() + "}", XML);
        }

        internal CustomXMLPart Add(string id, string xml)
        {
            CustomXMLPart part = new CustomXMLPart(this, id, xml);
            Items.Add(part);
            return part;
        }

        public IEnumerator GetEnumerator()
        {
            return Items.ToList().GetEnumerator();
        }
    }
}
