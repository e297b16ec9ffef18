/*
 * Writes rows of column values as compact XML text and provides static helpers for reading typed
 * XML back. A Serializer is built from parallel lists of column types and column names and writes
 * into its own StringBuilder. It must be driven in order: StartSerialize opens an ArrayOfEntity
 * root, each SerializeElement call writes one Entity element for one row, and EndSerialize closes
 * the root and the writer and returns the text. Within a row, each value that is neither null nor
 * DBNull becomes a child element named after its column, formatted according to the column's
 * declared type. The static members map prefixed XML Schema type names to CLR types, read an
 * element's content as a given CLR type, and copy single nodes from an XmlReader to an XmlWriter.
 */
using System;
using System.IO;
using System.Data.Common;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Text;

namespace ObnoLia
{
  /// <summary>
  /// Derives from XmlSerializationWriter to reuse its protected helpers (WriteElementString,
  /// WriteElementStringRaw, WriteTypedPrimitive, FromDateTime, FromChar, FromByteArrayBase64)
  /// without generated serializer code.
  /// </summary>
  public class Serializer : XmlSerializationWriter
  {
    // XmlSerializationWriter - see http://msdn2.microsoft.com/en-us/library/system.xml.serialization.xmlserializationwriter.aspx
    
    public static readonly string EntityName = @"Entity";
    /// <summary>
    /// Opening tag text "&lt;Entity&gt;".
    /// </summary>
    public static readonly string EntityTag = @"<" + EntityName + @">";
    public static readonly string ArrayOfEntity = @"ArrayOf" + EntityName;
    /// <summary>
    /// Holds the closing tag text "&lt;/ArrayOfEntity&gt;", while ArrayOfEntity above is the bare
    /// element name.
    /// </summary>
    public static readonly string ArrayOfEntityTag = @"</ArrayOf" + EntityName + @">";
    public static readonly string DefaultPropertyName = @"Value";
    
    /// <summary>
    /// CloseInput means closing a reader made with these settings also closes its underlying stream
    /// or text reader; comments, processing instructions and insignificant whitespace are skipped,
    /// so node-by-node readers see only content.
    /// </summary>
    public static readonly XmlReaderSettings XmlReaderSettings = new XmlReaderSettings()
    {
      CheckCharacters = false, // don't need to "check" because we are assuming correctness...
      CloseInput = true,
      ConformanceLevel = ConformanceLevel.Document,
      IgnoreComments = true,
      IgnoreProcessingInstructions = true,
      IgnoreWhitespace = true
    };
    
    /// <summary>
    /// Indent is false, so the output carries no added line breaks; CloseOutput makes closing the
    /// writer close its target as well.
    /// </summary>
    public static readonly XmlWriterSettings XmlWriterSettings = new XmlWriterSettings()
    {
      CheckCharacters = false,
      CloseOutput = true,
      ConformanceLevel = ConformanceLevel.Document,
      Encoding = Encoding.UTF8,
      Indent = false
    };
    
    /// <summary>
    /// Assigned to Namespaces in the constructor so the xsi and xsd prefixes are available for the
    /// xsi:type attributes that WriteTypedPrimitive writes.
    /// </summary>
    private static readonly ArrayList m_DefaultNamespaces = new ArrayList(new XmlQualifiedName[] { 
        new XmlQualifiedName(@"xsi", @"http://www.w3.org/2001/XMLSchema-instance")
      , new XmlQualifiedName(@"xsd", @"http://www.w3.org/2001/XMLSchema")
    });
    
    /// <summary>
    /// Holds the caller's list itself, not a copy, so changes the caller makes later are seen by
    /// SerializeElement.
    /// </summary>
    private List< string > m_Columns;                       //     a shallow copy of a user's private member, but this is read-only internally...
    private List< Type > m_ColumnTypes;                     // ... ditto ...
    private StringBuilder m_StringBuilder;

    /// <summary>
    /// Static lookup from prefixed names such as "xsd:int" to CLR types; it is filled once in the
    /// static constructor and only read afterwards.
    /// </summary>
    private static Dictionary< string, Type > m_MapXsiTypes;  //   cache of types...
    
    /// <summary>
    /// Unbounded integer types (integer, positiveInteger and similar) map to decimal, every date
    /// part (gDay, gYear, time, and so on) maps to DateTime, and list types (ENTITIES, IDREFS,
    /// NMTOKENS) map to string[].
    /// </summary>
    static Serializer()
    {
      // Standard W3C (i.e. not W3C Extended) Types - see http://www.w3.org/TR/xmlschema-0/
      m_MapXsiTypes = new Dictionary< string, Type >();
      m_MapXsiTypes[@"xsd:anyURI"] = typeof(Uri);
      m_MapXsiTypes[@"xsd:base64Binary"] = typeof(byte[]);
      m_MapXsiTypes[@"xsd:boolean"] = typeof(bool);
      m_MapXsiTypes[@"xsd:byte"] = typeof(sbyte);
      m_MapXsiTypes[@"xsd:date"] = typeof(DateTime);
      m_MapXsiTypes[@"xsd:dateTime"] = typeof(DateTime);
      m_MapXsiTypes[@"xsd:decimal"] = typeof(decimal);
      m_MapXsiTypes[@"xsd:double"] = typeof(double);
      m_MapXsiTypes[@"xsd:duration"] = typeof(TimeSpan);
      m_MapXsiTypes[@"xsd:ENTITIES"] = typeof(string[]);
      m_MapXsiTypes[@"xsd:ENTITY"] = typeof(string);
      m_MapXsiTypes[@"xsd:float"] = typeof(float);
      m_MapXsiTypes[@"xsd:gDay"] = typeof(DateTime);
      m_MapXsiTypes[@"xsd:gMonthDay"] = typeof(DateTime);
      m_MapXsiTypes[@"xsd:gYear"] = typeof(DateTime);
      m_MapXsiTypes[@"xsd:gYearMonth"] = typeof(DateTime);
      m_MapXsiTypes[@"xsd:hexBinary"] = typeof(byte[]);
      m_MapXsiTypes[@"xsd:ID"] = typeof(string);
      m_MapXsiTypes[@"xsd:IDREF"] = typeof(string);
      m_MapXsiTypes[@"xsd:IDREFS"] = typeof(string[]);
      m_MapXsiTypes[@"xsd:int"] = typeof(int);
      m_MapXsiTypes[@"xsd:integer"] = typeof(decimal);
      m_MapXsiTypes[@"xsd:language"] = typeof(string);
      m_MapXsiTypes[@"xsd:long"] = typeof(long);
      m_MapXsiTypes[@"xsd:gMonth"] = typeof(DateTime);
      m_MapXsiTypes[@"xsd:Name"] = typeof(string);
      m_MapXsiTypes[@"xsd:NCName"] = typeof(string);
      m_MapXsiTypes[@"xsd:negativeInteger"] = typeof(decimal);
      m_MapXsiTypes[@"xsd:NMTOKEN"] = typeof(string);
      m_MapXsiTypes[@"xsd:NMTOKENS"] = typeof(string[]);
      m_MapXsiTypes[@"xsd:nonNegativeInteger"] = typeof(decimal);
      m_MapXsiTypes[@"xsd:nonPositiveInteger"] = typeof(decimal);
      m_MapXsiTypes[@"xsd:normalizedString"] = typeof(string);
      m_MapXsiTypes[@"xsd:NOTATION"] = typeof(XmlQualifiedName);
      m_MapXsiTypes[@"xsd:positiveInteger"] = typeof(decimal);
      m_MapXsiTypes[@"xsd:QName"] = typeof(XmlQualifiedName);
      m_MapXsiTypes[@"xsd:short"] = typeof(short);
      m_MapXsiTypes[@"xsd:string"] = typeof(string);
      m_MapXsiTypes[@"xsd:time"] = typeof(DateTime);
      m_MapXsiTypes[@"xsd:token"] = typeof(string);
      m_MapXsiTypes[@"xsd:unsignedByte"] = typeof(byte);
      m_MapXsiTypes[@"xsd:unsignedInt"] = typeof(uint);
      m_MapXsiTypes[@"xsd:unsignedLong"] = typeof(ulong);
      m_MapXsiTypes[@"xsd:unsignedShort"] = typeof(ushort);
      // XPath 2.0 DataModel schema types
      m_MapXsiTypes[@"xdt:dayTimeDuration"] = typeof(TimeSpan);
      m_MapXsiTypes[@"xdt:yearMonthDuration"] = typeof(TimeSpan);
      m_MapXsiTypes[@"xdt:untypedAtomic"] = typeof(string);
      m_MapXsiTypes[@"xdt:anyAtomicType"] = typeof(object);
      m_MapXsiTypes[@"xsd:anySimpleType"] = typeof(string);
    }
      
    /// <summary>
    /// Reads the content of the element the reader is positioned on and moves past its end tag,
    /// choosing the ReadElementContentAs method from the TypeCode of type. Smaller integers come
    /// back boxed as int, not as the requested type: for typeof(byte) the result is an Int32, so
    /// unboxing it straight to byte throws. UInt32 is read as long and UInt64 as decimal so their
    /// full ranges fit. Char comes back as a string, and an enum type yields its underlying
    /// integer's TypeCode.
    /// </summary>
    public static object GetValue(XmlReader reader, Type type)
    {
      switch(Type.GetTypeCode(type))
      {
        case TypeCode.Char:
        case TypeCode.String:
          return reader.ReadElementContentAsString();
        case TypeCode.DateTime:
          return reader.ReadElementContentAsDateTime();
        case TypeCode.Boolean:
          return reader.ReadElementContentAsBoolean();
        case TypeCode.SByte:
        case TypeCode.Byte:
        case TypeCode.Int16:
        case TypeCode.UInt16:
        case TypeCode.Int32:
          return reader.ReadElementContentAsInt();
        case TypeCode.UInt32:
        case TypeCode.Int64:
          return reader.ReadElementContentAsLong();
        case TypeCode.UInt64:
        case TypeCode.Decimal:
          return reader.ReadElementContentAsDecimal();
        case TypeCode.Single:
          return reader.ReadElementContentAsFloat();
        case TypeCode.Double:
          return reader.ReadElementContentAsDouble();
        default:
          // Handle the case of byte arrays - which are additionally encoded with base64...
          if(type == typeof(byte[]))
            return Convert.FromBase64String(reader.ReadElementContentAsString());
          // All other types - return as a string-based element value...
          return reader.ReadElementContentAsString();
      }
    }
    
    /// <summary>
    /// Matching is exact and case-sensitive on the prefixed name: "xsd:int" gives int, but "int" or
    /// "xs:int" falls back to object. A null name makes Dictionary.TryGetValue throw
    /// ArgumentNullException.
    /// </summary>
    public static Type Xsi2ClrType(string xsiType)
    {
      Type type;
      if(!m_MapXsiTypes.TryGetValue(xsiType, out type))
        type = typeof(object);
      return type;
    }

    /// <summary>
    /// Copies only the reader's current node and does not descend. An element's start tag is closed
    /// here only when it is empty, so the caller must keep reading and pass every following node,
    /// including EndElement nodes, to keep the output balanced. Node types not listed, such as
    /// Attribute or None, write nothing.
    /// </summary>
    public static void WriteShallowNode(XmlReader reader, XmlWriter writer)
    {
      switch(reader.NodeType)
      {
        case XmlNodeType.Element:
          writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
          writer.WriteAttributes(reader, true);
          if(reader.IsEmptyElement)
            writer.WriteEndElement();
          break;
        case XmlNodeType.Text:
          writer.WriteString(reader.Value);
          break;
        case XmlNodeType.Whitespace:
        case XmlNodeType.SignificantWhitespace:
          writer.WriteWhitespace(reader.Value);
          break;
        case XmlNodeType.CDATA:
          writer.WriteCData(reader.Value);
          break;
        case XmlNodeType.EntityReference:
          writer.WriteEntityRef(reader.Name);
          break;
        case XmlNodeType.ProcessingInstruction:
        case XmlNodeType.XmlDeclaration:
          writer.WriteProcessingInstruction(reader.Name, reader.Value);
          break;
        case XmlNodeType.DocumentType:
          writer.WriteDocType(reader.Name, reader.GetAttribute("PUBLIC"), reader.GetAttribute("SYSTEM"), reader.Value);
          break;
        case XmlNodeType.Comment:
          writer.WriteComment(reader.Value);
          break;
        case XmlNodeType.EndElement:
          writer.WriteFullEndElement();
          break;
      }
    }    

    /// <summary>
    /// Both lists are stored by reference, and Namespaces is set before any element is written so
    /// the prefixes are in place for the first WriteStartElement.
    /// </summary>
    public Serializer(List< Type > columnTypes, List< string > columns)
    {
      m_StringBuilder = new StringBuilder();
      m_ColumnTypes = columnTypes;
      m_Columns = columns;
      Namespaces = m_DefaultNamespaces;
      Writer = XmlWriter.Create(m_StringBuilder, XmlWriterSettings);
    }
    
    /// <summary>
    /// Left empty because no per-type read or write callbacks are registered.
    /// </summary>
    protected override void InitCallbacks()
    { }
    
    /// <summary>
    /// Must be called once before any SerializeElement; the root gets an empty namespace.
    /// </summary>
    public void StartSerialize()
    { 
      WriteStartElement(ArrayOfEntity, string.Empty); 
    }

    /// <summary>
    /// Closing the writer flushes all pending output into the StringBuilder, so the text is
    /// complete only after this call, and the instance cannot write again afterwards. With no rows
    /// written the result is just an empty root element.
    /// </summary>
    public string EndSerialize()
    {
      WriteEndElement();
      Writer.Close();
      return m_StringBuilder.ToString();
    }
    
    /// <summary>
    /// A null or DBNull value produces no child element at all, so a row {5, null} for columns [Id,
    /// Name] writes &lt;Entity&gt;&lt;Id&gt;5&lt;/Id&gt;&lt;/Entity&gt;.
    /// </summary>
    public void SerializeElement(object[] values)
    {
      WriteStartElement(EntityName, string.Empty);

      // The loop bound comes from m_Columns, and values and m_ColumnTypes are indexed at the same
      // position, so both need at least m_Columns.Count entries or indexing throws; extra entries
      // in values are ignored.
      for(int i = m_Columns.Count, pos = 0; pos < i; pos++)
      {
        object value = values[pos];
        
        // It's only worth creating an element if the value is not null nor DBNull
        if(value != null && value != System.DBNull.Value)
        {
          // This is the column's declared type, not the runtime type of value, and the two may
          // differ.
          Type type = m_ColumnTypes[pos];
          // An enum's type code is its underlying integer's, so enums are sent to the default branch.
          switch(type.IsEnum ? TypeCode.Object : Type.GetTypeCode(type))
          {
            // Any value in a string column is written through ToString and escaped by
            // WriteElementString.
            case TypeCode.String:
              WriteElementString(m_Columns[pos], "", value.ToString());
              break;
            case TypeCode.DateTime:
              // A boxed DateTime also passes "is DateTime?", so this raw path is taken whenever
              // the runtime value matches the column type. Raw writing skips escaping, which
              // XmlConvert-formatted numbers, dates and booleans never need. A mismatched value
              // goes to WriteTypedPrimitive, which adds an xsi:type: for example, a long 42 in an
              // int column is written with xsi:type "xsd:long".
              if(value is DateTime?)
                WriteElementStringRaw(m_Columns[pos], "", FromDateTime(((DateTime?)value).Value));
              else
                WriteTypedPrimitive(m_Columns[pos], "", value, true);
              break;
            case TypeCode.Boolean:
              if(value is bool?)
                WriteElementStringRaw(m_Columns[pos], "", XmlConvert.ToString(((bool?)value).Value));
              else
                WriteTypedPrimitive(m_Columns[pos], "", value, true);
              break;
            case TypeCode.Char:
              // FromChar writes the character's numeric code, not the character itself, so 'A'
              // becomes "65".
              if(value is char?)
                WriteElementString(m_Columns[pos], "", FromChar(((char?)value).Value));
              else
                WriteTypedPrimitive(m_Columns[pos], "", value, true);
              break;
            case TypeCode.SByte:
              if(value is sbyte?)
                WriteElementStringRaw(m_Columns[pos], "", XmlConvert.ToString(((sbyte?)value).Value));
              else
                WriteTypedPrimitive(m_Columns[pos], "", value, true);
              break;
            case TypeCode.Byte:
              if(value is byte?)
                WriteElementStringRaw(m_Columns[pos], "", XmlConvert.ToString(((byte?)value).Value));
              else
                WriteTypedPrimitive(m_Columns[pos], "", value, true);
              break;
            case TypeCode.Int16:
              if(value is short?)
                WriteElementStringRaw(m_Columns[pos], "", XmlConvert.ToString(((short?)value).Value));
              else
                WriteTypedPrimitive(m_Columns[pos], "", value, true);
              break;
            case TypeCode.UInt16:
              if(value is ushort?)
                WriteElementStringRaw(m_Columns[pos], "", XmlConvert.ToString(((ushort?)value).Value));
              else
                WriteTypedPrimitive(m_Columns[pos], "", value, true);
              break;
            case TypeCode.Int32:
              if(value is int?)
                WriteElementStringRaw(m_Columns[pos], "", XmlConvert.ToString(((int?)value).Value));
              else
                WriteTypedPrimitive(m_Columns[pos], "", value, true);
              break;
            case TypeCode.UInt32:
              if(value is uint?)
                WriteElementStringRaw(m_Columns[pos], "", XmlConvert.ToString(((uint?)value).Value));
              else
                WriteTypedPrimitive(m_Columns[pos], "", value, true);
              break;
            case TypeCode.Int64:
              if(value is long?)
                WriteElementStringRaw(m_Columns[pos], "", XmlConvert.ToString(((long?)value).Value));
              else
                WriteTypedPrimitive(m_Columns[pos], "", value, true);
              break;
            case TypeCode.UInt64:
              if(value is ulong?)
                WriteElementStringRaw(m_Columns[pos], "", XmlConvert.ToString(((ulong?)value).Value));
              else
                WriteTypedPrimitive(m_Columns[pos], "", value, true);
              break;
            case TypeCode.Decimal:
              if(value is decimal?)
                WriteElementStringRaw(m_Columns[pos], "", XmlConvert.ToString(((decimal?)value).Value));
              else
                WriteTypedPrimitive(m_Columns[pos], "", value, true);
              break;
            case TypeCode.Single:
              if(value is float?)
                WriteElementStringRaw(m_Columns[pos], "", XmlConvert.ToString(((float?)value).Value));
              else
                WriteTypedPrimitive(m_Columns[pos], "", value, true);
              break;
            case TypeCode.Double:
              if(value is double?)
                WriteElementStringRaw(m_Columns[pos], "", XmlConvert.ToString(((double?)value).Value));
              else
                WriteTypedPrimitive(m_Columns[pos], "", value, true);
              break;
            default:
              // Byte arrays are written as raw base64 text, which GetValue reverses with
              // Convert.FromBase64String.
              if(type == typeof(byte[]))
              {
                byte[] bytes = value as byte[];
                if(bytes != null)
                  WriteElementStringRaw(m_Columns[pos], "", FromByteArrayBase64(bytes));
                else
                  WriteTypedPrimitive(m_Columns[pos], "", value, true);
              }
              else if(type.IsEnum)
              { 
                // Enums are written by name via ToString; a flags combination gives a
                // comma-separated list, and a value with no defined name gives its number.
                WriteElementString(m_Columns[pos], "", value.ToString());
              }
              else // exhausted the well-known .NET supported types
              {
                // Any other type is left to the base class, which picks the text form and xsi:type
                // from the runtime value.
                WriteTypedPrimitive(m_Columns[pos], "", value, true);
              }
              break;
          }
        }    
      }

      // Every call closes exactly one Entity, so a row whose values are all null still writes an
      // empty Entity element.
      WriteEndElement();
    }
  }
}
