/*
 * Turns an object into the bytes of an XML workbook in the office spreadsheet namespace, and reads
 * such a file back into a new object of the same type. The type given to the constructor drives
 * both directions: each of its public properties marked with MMSpreadsheetAttribute maps to one
 * worksheet. That worksheet's rows come from the public read-write properties of the property's
 * row type, with a header row of property names first. Serialize streams XML through
 * WriteWorksheet and WriteCell, while Deserialize finds each worksheet by name and hands its Table
 * to ReadWorksheet, which uses ReadCells and the header row to fill new row objects. All values
 * are written and parsed with the invariant culture.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Reflection;
using System.Collections;
using System.Globalization;
using System.Collections.Generic;

namespace MichelMax.Library.Spread.Serialization
{
    /// <summary>
    /// Holds no state besides the target type, so one instance can serialize and deserialize
    /// repeatedly; Deserialize needs the type to have a public parameterless constructor.
    /// </summary>
    public class MMSpreadSerializer
    {
        #region Fields

        /// <summary>
        /// Namespace of the Workbook, Worksheet, Table, Row, Cell and Data elements and of every
        /// ss: attribute, used both when writing and when looking elements up on read.
        /// </summary>
        private const string SpreadsheetNamespace = "urn:schemas-microsoft-com:office:spreadsheet";

        private const string OfficeNamespace = "urn:schemas-microsoft-com:office:office";

        /// <summary>
        /// ID of the single style Serialize declares; WriteCell puts it on every DateTime cell so
        /// the value is shown with a date format.
        /// </summary>
        private const string DateTimeStyle = "DateTime";

        private Type _serializableType = null;

        #endregion

        #region Constructor

        public MMSpreadSerializer(Type SerializableType)
        {
            _serializableType = SerializableType;
        }

        #endregion

        #region Methods

        public byte[] Serialize(object Value)
        {
            byte[] _result = null;
            // Without a MMWorkbookAttribute on the type, an empty one is used, so the document
            // properties carry no values and Created is left out.
            MMWorkbookAttribute _workbook = _serializableType.GetCustomAttribute<MMWorkbookAttribute>() ?? new MMWorkbookAttribute();

            using (MemoryStream _stream = new MemoryStream())
            {
                // UTF8Encoding(false) keeps a byte order mark out of the returned bytes.
                using (XmlWriter _writer = XmlWriter.Create(_stream, new XmlWriterSettings() { Encoding = new UTF8Encoding(false) }))
                {
                    _writer.WriteStartDocument();
                    _writer.WriteProcessingInstruction("mso-application", "progid=\"Excel.Sheet\"");
                    _writer.WriteStartElement("Workbook", SpreadsheetNamespace);
                    // Declaring the ss prefix on the root lets every later ss: attribute reuse it
                    // instead of declaring the namespace again on each element.
                    _writer.WriteAttributeString("xmlns", "ss", null, SpreadsheetNamespace);

                    _writer.WriteStartElement("DocumentProperties", OfficeNamespace);
                    _writer.WriteElementString("Author", OfficeNamespace, _workbook.Author);
                    _writer.WriteElementString("LastAuthor", OfficeNamespace, _workbook.LastAuthor);
                    if (_workbook.Created != null)
                    {
                        // Created is parsed with the invariant culture and rewritten as a sortable
                        // timestamp; the 'Z' is literal text in the format string, so no time zone
                        // conversion takes place.
                        _writer.WriteElementString("Created", OfficeNamespace, DateTime.Parse(_workbook.Created, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
                    }
                    _writer.WriteEndElement();

                    // Styles and the elements WriteWorksheet writes get no namespace argument, so
                    // they take the default namespace declared by Workbook, the same one
                    // Deserialize searches.
                    _writer.WriteStartElement("Styles");
                    _writer.WriteStartElement("Style");
                    _writer.WriteAttributeString("ss", "ID", SpreadsheetNamespace, DateTimeStyle);
                    _writer.WriteStartElement("NumberFormat");
                    _writer.WriteAttributeString("ss", "Format", SpreadsheetNamespace, "General Date");
                    _writer.WriteEndElement();
                    _writer.WriteEndElement();
                    _writer.WriteEndElement();

                    // Each marked property becomes one worksheet in the order GetProperties
                    // returns them, and unmarked properties are not written; Value must be an
                    // instance of the constructor's type or GetValue throws.
                    foreach (PropertyInfo _property in _serializableType.GetProperties())
                    {
                        MMSpreadsheetAttribute _spreadsheet = _property.GetCustomAttribute<MMSpreadsheetAttribute>();
                        if (_spreadsheet != null)
                        {
                            WriteWorksheet(_writer, _spreadsheet, _property.PropertyType, _property.GetValue(Value));
                        }
                    }

                    _writer.WriteEndElement();
                    _writer.WriteEndDocument();
                }

                // The stream is read only after the writer's using block has ended, because
                // disposing the writer flushes whatever it still buffers.
                _result = _stream.ToArray();
            }

            return _result;
        }

        public object Deserialize(string FileName)
        {
            XDocument _document = XDocument.Load(FileName);
            // Properties without MMSpreadsheetAttribute keep whatever value the parameterless
            // constructor gives them.
            object _result = Activator.CreateInstance(_serializableType);

            foreach (PropertyInfo _property in _serializableType.GetProperties())
            {
                MMSpreadsheetAttribute _spreadsheet = _property.GetCustomAttribute<MMSpreadsheetAttribute>();
                if (_spreadsheet != null)
                {
                    // Only direct Worksheet children of the root are searched, and the first whose
                    // ss:Name equals the attribute's Name wins; the string comparison is ordinal
                    // and case-sensitive.
                    XElement _worksheet = _document.Root.Elements(XName.Get("Worksheet", SpreadsheetNamespace))
                        .FirstOrDefault(_element => (string)_element.Attribute(XName.Get("Name", SpreadsheetNamespace)) == _spreadsheet.Name);

                    if (_worksheet == null)
                    {
                        // A missing worksheet stops the whole read, so a file must hold a sheet
                        // for every marked property, even one with no rows.
                        throw new InvalidDataException(string.Format("The worksheet \"{0}\" was not found in \"{1}\".", _spreadsheet.Name, FileName));
                    }

                    _property.SetValue(_result, ReadWorksheet(_worksheet.Element(XName.Get("Table", SpreadsheetNamespace)), _property.PropertyType));
                }
            }

            return _result;
        }

        /// <summary>
        /// Writes one Worksheet whose Table starts with a header row of column names, then one row
        /// per item. A property whose type is its own row type counts as a single item, and a null
        /// value yields the header row alone; a list of 70000 items gives 70001 rows.
        /// </summary>
        private static void WriteWorksheet(XmlWriter Writer, MMSpreadsheetAttribute Spreadsheet, Type PropertyType, object Value)
        {
            Type _rowType = GetRowType(PropertyType);
            PropertyInfo[] _columns = GetColumns(_rowType);
            IEnumerable _items = new object[0];

            if (Value != null)
            {
                _items = _rowType == PropertyType ? new object[] { Value } : (IEnumerable)Value;
            }

            Writer.WriteStartElement("Worksheet");
            Writer.WriteAttributeString("ss", "Name", SpreadsheetNamespace, Spreadsheet.Name);
            Writer.WriteStartElement("Table");
            // The invariant culture keeps a dot in the height, so 15.5 is written as 15.5 under
            // any current culture.
            Writer.WriteAttributeString("ss", "DefaultRowHeight", SpreadsheetNamespace, Spreadsheet.DefaultRowHeight.ToString(CultureInfo.InvariantCulture));

            Writer.WriteStartElement("Row");
            foreach (PropertyInfo _column in _columns)
            {
                WriteCell(Writer, _column.Name);
            }
            Writer.WriteEndElement();

            foreach (object _item in _items)
            {
                Writer.WriteStartElement("Row");
                foreach (PropertyInfo _column in _columns)
                {
                    WriteCell(Writer, _column.GetValue(_item));
                }
                Writer.WriteEndElement();
            }

            Writer.WriteEndElement();
            Writer.WriteEndElement();
        }

        /// <summary>
        /// A null value gives an empty Cell without Data, which ReadCells later reads as null, so
        /// the property is left untouched on read.
        /// </summary>
        private static void WriteCell(XmlWriter Writer, object Value)
        {
            Writer.WriteStartElement("Cell");

            if (Value != null)
            {
                string _type = "String";
                // The invariant culture keeps a decimal point regardless of the current culture,
                // so 151.17M is written as 151.17 even under pt-BR.
                string _text = Convert.ToString(Value, CultureInfo.InvariantCulture);
                TypeCode _typeCode = Type.GetTypeCode(Value.GetType());

                // DateTime values get ISO text with milliseconds and the date style. TypeCodes
                // from SByte to Decimal cover every integer type plus Single, Double and Decimal,
                // which are marked Number; Boolean, Char, String and anything else stay String.
                if (_typeCode == TypeCode.DateTime)
                {
                    _type = "DateTime";
                    _text = ((DateTime)Value).ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    // StyleID has to be written here, before the Data child starts, because
                    // attributes cannot follow child content on the Cell element.
                    Writer.WriteAttributeString("ss", "StyleID", SpreadsheetNamespace, DateTimeStyle);
                }
                else if (_typeCode >= TypeCode.SByte && _typeCode <= TypeCode.Decimal)
                {
                    _type = "Number";
                }

                Writer.WriteStartElement("Data");
                Writer.WriteAttributeString("ss", "Type", SpreadsheetNamespace, _type);
                Writer.WriteString(_text);
                Writer.WriteEndElement();
            }

            Writer.WriteEndElement();
        }

        /// <summary>
        /// The first Row is taken as the header and decides which property each cell position
        /// fills; every later Row becomes one new row object. The items are then shaped to the
        /// property type: an array, a new instance of the list type, or, for a single-row property,
        /// the first item, or null when the sheet has no data rows.
        /// </summary>
        private static object ReadWorksheet(XElement Table, Type PropertyType)
        {
            object _result = null;
            Type _rowType = GetRowType(PropertyType);
            List<object> _items = new List<object>();
            List<PropertyInfo> _columns = null;

            foreach (XElement _row in Table.Elements(XName.Get("Row", SpreadsheetNamespace)))
            {
                List<string> _cells = ReadCells(_row);

                if (_columns == null)
                {
                    // A header cell with no matching public read-write property, or an empty
                    // header cell, maps to null, and its column is passed over in every data row.
                    _columns = _cells.Select(_name => GetColumns(_rowType).FirstOrDefault(_column => _column.Name == _name)).ToList();
                }
                else
                {
                    object _item = Activator.CreateInstance(_rowType);
                    // Cells beyond the header's width are dropped, and a short row leaves the
                    // remaining properties at their defaults; a header with one name and a data
                    // row holding an empty cell and "x" sets nothing.
                    for (int _i = 0; _i < _cells.Count && _i < _columns.Count; _i++)
                    {
                        if (_cells[_i] != null && _columns[_i] != null)
                        {
                            // Nullable property types are unwrapped so ChangeType converts to the
                            // underlying type, e.g. "1.5" into decimal for a decimal? column;
                            // parsing uses the invariant culture to match what WriteCell wrote.
                            Type _type = Nullable.GetUnderlyingType(_columns[_i].PropertyType) ?? _columns[_i].PropertyType;
                            _columns[_i].SetValue(_item, Convert.ChangeType(_cells[_i], _type, CultureInfo.InvariantCulture));
                        }
                    }
                    _items.Add(_item);
                }
            }

            if (PropertyType.IsArray)
            {
                Array _array = Array.CreateInstance(_rowType, _items.Count);
                ((ICollection)_items).CopyTo(_array, 0);
                _result = _array;
            }
            else if (_rowType != PropertyType)
            {
                // The list type must have a public parameterless constructor and implement the
                // non-generic IList, the condition GetRowType checked to pick its element type.
                IList _list = (IList)Activator.CreateInstance(PropertyType);
                foreach (object _item in _items)
                {
                    _list.Add(_item);
                }
                _result = _list;
            }
            else
            {
                _result = _items.FirstOrDefault();
            }

            return _result;
        }

        /// <summary>
        /// Returns one entry per cell position, with null for a cell without Data. ss:Index is
        /// 1-based and the gap before it is filled with nulls, so a lone cell with Index 3 yields
        /// null, null, value; an Index not beyond the current position adds no padding and the cell
        /// is simply appended.
        /// </summary>
        private static List<string> ReadCells(XElement Row)
        {
            List<string> _result = new List<string>();

            foreach (XElement _cell in Row.Elements(XName.Get("Cell", SpreadsheetNamespace)))
            {
                XAttribute _index = _cell.Attribute(XName.Get("Index", SpreadsheetNamespace));
                XElement _data = _cell.Element(XName.Get("Data", SpreadsheetNamespace));

                while (_index != null && _result.Count < int.Parse(_index.Value, CultureInfo.InvariantCulture) - 1)
                {
                    _result.Add(null);
                }

                _result.Add(_data == null ? null : _data.Value);
            }

            return _result;
        }

        /// <summary>
        /// Arrays give their element type, and generic types implementing the non-generic IList,
        /// such as List&lt;T&gt;, give their first type argument; any other type is its own row
        /// type and is treated as a single row.
        /// </summary>
        private static Type GetRowType(Type PropertyType)
        {
            Type _result = PropertyType;

            if (PropertyType.IsArray)
            {
                _result = PropertyType.GetElementType();
            }
            else if (PropertyType.IsGenericType && typeof(IList).IsAssignableFrom(PropertyType))
            {
                _result = PropertyType.GetGenericArguments()[0];
            }

            return _result;
        }

        /// <summary>
        /// Columns are the public properties with both a public getter and a public setter, so
        /// read-only or write-only properties are neither written nor read; the header row lists
        /// columns in this order.
        /// </summary>
        private static PropertyInfo[] GetColumns(Type RowType)
        {
            PropertyInfo[] _result = RowType.GetProperties()
                .Where(_property => _property.GetGetMethod() != null && _property.GetSetMethod() != null)
                .ToArray();

            return _result;
        }
        #endregion
    }
}
