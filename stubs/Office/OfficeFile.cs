// Office stand-in: the document file behind a workbook, document or presentation. Opening reads the
// custom document properties and custom XML parts of the real .xlsx/.docx/.pptx with
// DocumentFormat.OpenXml; saving writes them back (and, for workbooks, the cells the user edited).
namespace Microsoft.Office.StandIn
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using DocumentFormat.OpenXml;
    using DocumentFormat.OpenXml.CustomProperties;
    using DocumentFormat.OpenXml.CustomXmlDataProperties;
    using DocumentFormat.OpenXml.Packaging;
    using DocumentFormat.OpenXml.Spreadsheet;
    using DocumentFormat.OpenXml.VariantTypes;
    using Microsoft.Office.Core;

    internal static class OfficeFile
    {
        private const string CustomPropertiesFormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}";

        public static void Load(string path, DocumentProperties properties, CustomXMLParts parts)
        {
            using (OpenXmlPackage package = Open(path, false))
            {
                CustomFilePropertiesPart propertiesPart = package.GetPartsOfType<CustomFilePropertiesPart>().FirstOrDefault();
                if (propertiesPart != null && propertiesPart.Properties != null)
                {
                    foreach (CustomDocumentProperty item in propertiesPart.Properties.Elements<CustomDocumentProperty>())
                    {
                        MsoDocProperties type;
                        object value = ReadValue(item, out type);
                        properties.Items.Add(new OfficeDocumentProperty { Name = item.Name, Value = value, Type = type });
                    }
                }
                foreach (CustomXmlPart item in GetHost(package).CustomXmlParts)
                {
                    string id = item.CustomXmlPropertiesPart != null && item.CustomXmlPropertiesPart.DataStoreItem != null
                        ? (string)item.CustomXmlPropertiesPart.DataStoreItem.ItemId
                        : "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                    using (StreamReader reader = new StreamReader(item.GetStream()))
                    {
                        parts.Add(id, reader.ReadToEnd());
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites the custom properties and custom XML parts as they now stand, and puts the
        /// edited cells (sheet name -> cell -> text) into a workbook.
        /// </summary>
        public static void Save(string path, DocumentProperties properties, CustomXMLParts parts, IDictionary<string, Dictionary<string, string>> cells)
        {
            using (OpenXmlPackage package = Open(path, true))
            {
                package.DeleteParts(package.GetPartsOfType<CustomFilePropertiesPart>().ToList());
                if (properties.Count > 0)
                {
                    CustomFilePropertiesPart propertiesPart = AddCustomFilePropertiesPart(package);
                    Properties root = new Properties();
                    int propertyId = 2;
                    foreach (OfficeDocumentProperty property in properties.Items)
                    {
                        CustomDocumentProperty item = new CustomDocumentProperty { FormatId = CustomPropertiesFormatId, PropertyId = propertyId++, Name = property.Name };
                        item.AppendChild(WriteValue(property));
                        root.AppendChild(item);
                    }
                    propertiesPart.Properties = root;
                }

                dynamic host = GetHost(package);
                foreach (CustomXmlPart item in ((IEnumerable<CustomXmlPart>)host.CustomXmlParts).ToList())
                {
                    ((OpenXmlPartContainer)host).DeletePart(item);
                }
                foreach (CustomXMLPart part in parts.Items)
                {
                    CustomXmlPart item = host.AddCustomXmlPart(CustomXmlPartType.CustomXml);
                    using (StreamWriter writer = new StreamWriter(item.GetStream(FileMode.Create, FileAccess.Write)))
                    {
                        writer.Write(part.XML);
                    }
                    item.AddNewPart<CustomXmlPropertiesPart>().DataStoreItem = new DataStoreItem(new SchemaReferences()) { ItemId = part.Id };
                }

                SpreadsheetDocument workbook = package as SpreadsheetDocument;
                if (workbook != null && cells != null)
                {
                    foreach (KeyValuePair<string, Dictionary<string, string>> sheetCells in cells)
                    {
                        WriteCells(workbook.WorkbookPart, sheetCells.Key, sheetCells.Value);
                    }
                }
            }
        }

        /// <summary>
        /// The names of a workbook's sheets, in order.
        /// </summary>
        public static List<string> GetSheetNames(string path)
        {
            using (SpreadsheetDocument workbook = SpreadsheetDocument.Open(path, false))
            {
                return workbook.WorkbookPart.Workbook.Sheets.Elements<Sheet>().Select(s => (string)s.Name).ToList();
            }
        }

        private static OpenXmlPackage Open(string path, bool isEditable)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".docx":
                case ".docm":
                    return WordprocessingDocument.Open(path, isEditable);
                case ".pptx":
                case ".pptm":
                    return PresentationDocument.Open(path, isEditable);
                default:
                    return SpreadsheetDocument.Open(path, isEditable);
            }
        }

        /// <summary>
        /// The part custom XML parts hang from: the workbook, main document or presentation part.
        /// </summary>
        private static dynamic GetHost(OpenXmlPackage package)
        {
            if (package is WordprocessingDocument)
            {
                return ((WordprocessingDocument)package).MainDocumentPart;
            }
            if (package is PresentationDocument)
            {
                return ((PresentationDocument)package).PresentationPart;
            }
            return ((SpreadsheetDocument)package).WorkbookPart;
        }

        private static CustomFilePropertiesPart AddCustomFilePropertiesPart(OpenXmlPackage package)
        {
            if (package is WordprocessingDocument)
            {
                return ((WordprocessingDocument)package).AddCustomFilePropertiesPart();
            }
            if (package is PresentationDocument)
            {
                return ((PresentationDocument)package).AddCustomFilePropertiesPart();
            }
            return ((SpreadsheetDocument)package).AddCustomFilePropertiesPart();
        }

        private static object ReadValue(CustomDocumentProperty item, out MsoDocProperties type)
        {
            if (item.VTBool != null)
            {
                type = MsoDocProperties.msoPropertyTypeBoolean;
                string text = item.VTBool.Text.Trim();
                return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            if (item.VTInt32 != null)
            {
                type = MsoDocProperties.msoPropertyTypeNumber;
                return int.Parse(item.VTInt32.Text, CultureInfo.InvariantCulture);
            }
            if (item.VTDouble != null)
            {
                type = MsoDocProperties.msoPropertyTypeFloat;
                return double.Parse(item.VTDouble.Text, CultureInfo.InvariantCulture);
            }
            if (item.VTFileTime != null)
            {
                type = MsoDocProperties.msoPropertyTypeDate;
                return DateTime.Parse(item.VTFileTime.Text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            }
            type = MsoDocProperties.msoPropertyTypeString;
            return item.VTLPWSTR != null ? item.VTLPWSTR.Text : item.VTLPSTR != null ? item.VTLPSTR.Text : item.InnerText;
        }

        private static OpenXmlElement WriteValue(OfficeDocumentProperty property)
        {
            switch (property.Type)
            {
                case MsoDocProperties.msoPropertyTypeBoolean:
                    return new VTBool(Convert.ToBoolean(property.Value) ? "true" : "false");
                case MsoDocProperties.msoPropertyTypeNumber:
                    return new VTInt32(Convert.ToInt32(property.Value).ToString(CultureInfo.InvariantCulture));
                case MsoDocProperties.msoPropertyTypeFloat:
                    return new VTDouble(Convert.ToDouble(property.Value).ToString(CultureInfo.InvariantCulture));
                case MsoDocProperties.msoPropertyTypeDate:
                    return new VTFileTime(Convert.ToDateTime(property.Value).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
                default:
                    return new VTLPWSTR(Convert.ToString(property.Value, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Puts each text into its cell as an inline string, keeping rows and cells in order.
        /// </summary>
        private static void WriteCells(WorkbookPart workbookPart, string sheetName, Dictionary<string, string> cells)
        {
            Sheet sheet = workbookPart.Workbook.Sheets.Elements<Sheet>().First(s => s.Name == sheetName);
            SheetData data = ((WorksheetPart)workbookPart.GetPartById(sheet.Id)).Worksheet.GetFirstChild<SheetData>();
            foreach (KeyValuePair<string, string> cellText in cells)
            {
                uint rowIndex = uint.Parse(new string(cellText.Key.Where(char.IsDigit).ToArray()), CultureInfo.InvariantCulture);
                Row row = data.Elements<Row>().FirstOrDefault(r => r.RowIndex.Value >= rowIndex);
                if (row == null || row.RowIndex.Value != rowIndex)
                {
                    row = row == null ? data.AppendChild(new Row { RowIndex = rowIndex }) : data.InsertBefore(new Row { RowIndex = rowIndex }, row);
                }
                Cell cell = row.Elements<Cell>().FirstOrDefault(c => ColumnIndex(c.CellReference) >= ColumnIndex(cellText.Key));
                if (cell == null || ColumnIndex(cell.CellReference) != ColumnIndex(cellText.Key))
                {
                    Cell added = new Cell { CellReference = cellText.Key };
                    cell = cell == null ? row.AppendChild(added) : row.InsertBefore(added, cell);
                }
                cell.RemoveAllChildren();
                // This stub stores the text as an inline string inside the cell, whereas Excel
                // itself saves cell text through the workbook's shared string table.
                cell.DataType = CellValues.InlineString;
                cell.AppendChild(new InlineString(new Text(cellText.Value)));
            }
        }

        private static int ColumnIndex(string cellReference)
        {
            return cellReference.TakeWhile(char.IsLetter).Aggregate(0, (index, letter) => index * 26 + char.ToUpperInvariant(letter) - 'A' + 1);
        }
    }
}
