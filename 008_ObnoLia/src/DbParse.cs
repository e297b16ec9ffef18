/*
 * Converts loosely typed values and XML attributes into typed values, falling back to a default
 * instead of throwing. It also parses and writes connection strings. GetKeyValuePair is a
 * character state machine that reads one key=value pair per call, starting at a given position. It
 * returns the index where the next pair begins, or -1 on a syntax error, so a caller can feed the
 * result back in as currentPosition. Both the parser and AppendKeyValuePairBuilder switch between
 * ODBC brace quoting and ordinary single- or double-quote quoting.
 */
using System;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace ObnoLia
{
	internal static class DbParse
	{
		#region ParseValue
		/// <summary>
		/// Converts in place using the current culture. Types not listed, such as String or
		/// Boolean, are left as they are. When a conversion fails, the caught exception is
		/// swallowed and value keeps its old content, so a DBNull or a bad string passes through
		/// unchanged.
		/// </summary>
		public static void ConvertValue(DbType type, ref object value)
		{
			try
			{
				switch(type)
				{
					case DbType.Byte: value = Convert.ToByte(value, CultureInfo.CurrentCulture); break;
					case DbType.SByte: value = Convert.ToSByte(value, CultureInfo.CurrentCulture); break;
					case DbType.Int16: value = Convert.ToInt16(value, CultureInfo.CurrentCulture); break;
					case DbType.Int32: value = Convert.ToInt32(value, CultureInfo.CurrentCulture); break;
					case DbType.Int64: value = Convert.ToInt64(value, CultureInfo.CurrentCulture); break;
					case DbType.UInt16: value = Convert.ToUInt16(value, CultureInfo.CurrentCulture); break;
					case DbType.UInt32: value = Convert.ToUInt32(value, CultureInfo.CurrentCulture); break;
					case DbType.UInt64: value = Convert.ToUInt64(value, CultureInfo.CurrentCulture); break;

					case DbType.Decimal: value = Convert.ToDecimal(value, CultureInfo.CurrentCulture); break;
					case DbType.Number: value = Convert.ToDecimal(value, CultureInfo.CurrentCulture); break;
					case DbType.Currency: value = Convert.ToDecimal(value, CultureInfo.CurrentCulture); break;

					case DbType.Double: value = Convert.ToDouble(value, CultureInfo.CurrentCulture); break;
					case DbType.Single: value = Convert.ToSingle(value, CultureInfo.CurrentCulture); break;

					case DbType.Time: value = Convert.ToDateTime(value, CultureInfo.CurrentCulture); break;
					case DbType.Date: value = Convert.ToDateTime(value, CultureInfo.CurrentCulture); break;
					case DbType.DateTime: value = Convert.ToDateTime(value, CultureInfo.CurrentCulture); break;
					case DbType.Timestamp: value = Convert.ToDateTime(value, CultureInfo.CurrentCulture); break;
				}
			}
			catch (ArgumentException) {}
			catch (FormatException) {}
			catch (OverflowException) {}
			catch (InvalidCastException) {}
		}

		/// <summary>
		/// Clamps value into [min, max], with two sentinels: -1 means min and 0 means max. With min
		/// 1 and max 100: -1 gives 1, 0 gives 100, 250 gives 100, -5 gives 1, and 50 stays 50.
		/// </summary>
		public static int GetLimits(int min, int max, int value)
		{
			switch (value)
			{
				case -1: value = min; break;
				case 0: value = max; break;
				default:
					if (value < min)
						value = min;
					else if (value > max)
						value = max;
					break;
			}
			return value;
		}

		public static string ParseString(this XmlNode node, string name)
		{ return ParseString(node, name, string.Empty); }

		public static string ParseString(this XmlNode node, string name, string defaultValue)
		{
			// A null node and a missing attribute both give the default; an attribute that is
			// present but empty returns "" rather than the default.
			XmlAttribute attribute = (node == null) ? null : node.Attributes[name];
			if (attribute != null)
				return attribute.Value;
			return defaultValue;
		}

		public static byte ParseByte(this XmlNode node, string name)
		{ return ParseByte(node, name, 0); }

		public static byte ParseByte(this XmlNode node, string name, byte defaultValue)
		{
			XmlAttribute attribute = (node == null) ? null : node.Attributes[name];
			if (attribute != null)
				return ParseByte(attribute.Value, defaultValue);
			return defaultValue;
		}

		public static byte ParseByte(string value, byte defaultValue)
		{
			byte result;
			// Uses the invariant culture, and Integer style allows surrounding whitespace and a
			// sign. Out-of-range text such as "256" or "-1" fails and yields the default.
			if (!byte.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
				result = defaultValue;
			return result;
		}

		public static int ParseInt32(this XmlNode node, string name)
		{ return ParseInt32(node, name, 0); }

		public static int ParseInt32(this XmlNode node, string name, int defaultValue)
		{
			XmlAttribute attribute = (node == null) ? null : node.Attributes[name];
			if (attribute != null)
				return ParseInt32(attribute.Value, defaultValue);
			return defaultValue;
		}

		public static int ParseInt32(string value, int defaultValue)
		{
			int result;
			if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
				result = defaultValue;
			return result;
		}

		public static T ParseEnum<T>(this XmlNode node, string name, T defaultValue)
		{
			XmlAttribute attribute = (node == null) ? null : node.Attributes[name];
			if (attribute != null)
				return ParseEnum<T>(attribute.Value, defaultValue);
			return defaultValue;
		}

		/// <summary>
		/// Enum.Parse is case-sensitive and accepts names, numeric text and comma-separated flag
		/// names. "CloseOnSuccess, Unlock" gives DbBehavior 17. An unknown name, empty text or a
		/// non-enum T throws ArgumentException, which becomes the default.
		/// </summary>
		public static T ParseEnum<T>(object value, T defaultValue)
		{
			try
			{
				if ((value != null) && !(value is DBNull))
					return (T)Enum.Parse(typeof(T), value.ToString());
			}
			catch (ArgumentException) {}
			return defaultValue;
		}

		public static byte ToByte(object value)
		{ return ToByte(value, 0); }

		public static byte ToByte(object value, byte defaultValue)
		{
			// Null and DBNull give the default. These To* helpers use the invariant culture,
			// unlike ConvertValue, which uses the current culture.
			if ((value == null) || (value is DBNull))
				return defaultValue;
			try
			{ return Convert.ToByte(value, CultureInfo.InvariantCulture); }
			catch (ArgumentException) {}
			catch (FormatException) {}
			catch (OverflowException) {}
			catch (InvalidCastException) {}
			return defaultValue;
		}

		public static int ToInt32(object value)
		{ return ToInt32(value, 0); }

		public static int ToInt32(object value, int defaultValue)
		{
			if ((value == null) || (value is DBNull))
				return defaultValue;
			try
			{ return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
			catch (ArgumentException) {}
			catch (FormatException) {}
			catch (OverflowException) {}
			catch (InvalidCastException) {}
			return defaultValue;
		}

		public static ulong ToUInt64(object value)
		{ return ToUInt64(value, 0L); }

		public static ulong ToUInt64(object value, ulong defaultValue)
		{
			if ((value == null) || (value is DBNull))
				return defaultValue;
			try
			{ return Convert.ToUInt64(value, CultureInfo.InvariantCulture); }
			catch (ArgumentException) {}
			catch (FormatException) {}
			catch (OverflowException) {}
			catch (InvalidCastException) {}
			return defaultValue;
		}

		public static decimal ToDecimal(object value)
		{ return ToDecimal(value, 0); }

		public static decimal ToDecimal(object value, decimal defaultValue)
		{
			if ((value == null) || (value is DBNull))
				return defaultValue;
			try
			{ return Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
			catch (ArgumentException) {}
			catch (FormatException) {}
			catch (OverflowException) {}
			catch (InvalidCastException) {}
			return defaultValue;
		}

		/// <summary>
		/// The default is today's date at midnight.
		/// </summary>
		public static DateTime ToDateTime(object value)
		{ return ToDateTime(value, DateTime.Today); }

		public static DateTime ToDateTime(object value, DateTime defaultValue)
		{
			if ((value == null) || (value is DBNull))
				return defaultValue;
			try
			{ return Convert.ToDateTime(value, CultureInfo.InvariantCulture); }
			catch (ArgumentException) {}
			catch (FormatException) {}
			catch (OverflowException) {}
			catch (InvalidCastException) {}
			return defaultValue;
		}

		public static string ToString(object value)
		{ return ToString(value, string.Empty); }

		/// <summary>
		/// Unlike the other To* helpers, DBNull is not special-cased here; it is returned as its
		/// own ToString text.
		/// </summary>
		public static string ToString(object value, string defaultValue)
		{
			if (value != null)
				return value.ToString();
			return defaultValue;
		}
		#endregion

		#region ParseConnectionString
		/// <summary>
		/// Parser states for GetKeyValuePair; the *Quote states mean a closing quote character was
		/// just seen.
		/// </summary>
		private enum ParserState
		{
			BraceQuoteValue,
			BraceQuoteValueQuote,
			DoubleQuoteValue,
			DoubleQuoteValueQuote,
			Key,
			KeyEnd,
			KeyEqual,
			NothingYet,
			NullTermination,
			QuotedValueEnd,
			SingleQuoteValue,
			SingleQuoteValueQuote,
			UnquotedValue
		}

		/// <summary>
		/// Only trailing whitespace is trimmed, because the NothingYet state already skips leading
		/// whitespace. Whitespace inside the key is kept.
		/// </summary>
		private static string GetKeyName(StringBuilder buffer)
		{
			int i = buffer.Length;
			while ((0 < i) && char.IsWhiteSpace(buffer[i - 1]))
			{ --i; }
			return buffer.ToString(0, i);
		}

		/// <summary>
		/// Quoted values are returned exactly as they are; unquoted values are trimmed at both
		/// ends.
		/// </summary>
		private static string GetKeyValue(StringBuilder buffer, bool trimWhitespace)
		{
			int length = buffer.Length;
			int startIndex = 0;

			if (trimWhitespace)
			{
				while ((startIndex < length) && char.IsWhiteSpace(buffer[startIndex]))
				{ ++startIndex; }

				while ((0 < length) && char.IsWhiteSpace(buffer[length - 1]))
				{ --length; }
			}

			return buffer.ToString(startIndex, length - startIndex);
		}

		/// <summary>
		/// A null value writes just "key=". With ODBC rules, a value starting with '{' or
		/// containing ';', or any value for the Driver key, is wrapped in braces with each '}'
		/// doubled, unless it is already a valid brace-quoted value. For example, a;b becomes
		/// {a;b}. Otherwise: a plain value stays bare; ab"c becomes 'ab"c'; and it's becomes
		/// "it's". A value with both quote kinds is double-quoted with each " doubled.
		/// </summary>
		internal static void AppendKeyValuePairBuilder(StringBuilder builder, string keyName, string keyValue, bool useOdbcRules)
		{
			builder.Append(keyName);
			builder.Append("=");

			if (keyValue != null)
			{
				if (useOdbcRules)
				{
					if ((0 < keyValue.Length) && (('{' == keyValue[0]) || (0 <= keyValue.IndexOf(';')) || (0 == string.Compare("Driver", keyName, StringComparison.OrdinalIgnoreCase))))
					{
						// This matches a whole value that starts with '{', ends with '}', has
						// every inner '}' doubled and contains no NUL.
						Regex escape = new Regex("^\\{([^\\}\0]|\\}\\})*\\}$", RegexOptions.ExplicitCapture);
						if (!escape.IsMatch(keyValue))
						{ builder.Append('{').Append(keyValue.Replace("}", "}}")).Append('}'); }
						else
						{ builder.Append(keyValue); }
					}
					else
					{ builder.Append(keyValue); }
				}
				else
				{
					// This matches values with no quote, '=', ';', whitespace or control
					// character, which can be written bare.
					Regex escape = new Regex("^[^\"'=;\\s\\p{Cc}]*$");
					if (escape.IsMatch(keyValue))
					{ builder.Append(keyValue); }
					else if ((-1 != keyValue.IndexOf('\"')) && (-1 == keyValue.IndexOf('\'')))
					{ builder.Append('\'').Append(keyValue).Append('\''); }
					else
					{ builder.Append('"').Append(keyValue.Replace("\"", "\"\"")).Append('"'); }
				}
			}
		}

		/// <summary>
		/// The buffer is cleared on entry and reused for the key and then the value. keyvalue stays
		/// null when nothing follows the '='. On success the returned index is just past the pair's
		/// ';', or equals the length at the end of the string.
		/// </summary>
		internal static int GetKeyValuePair(string connectionString, int currentPosition, StringBuilder buffer, bool useOdbcRules, out string keyname, out string keyvalue, out bool quoted)
		{
			buffer.Length = 0;
			keyname = null;
			keyvalue = null;
			quoted = false;
			char currentChar = '\0';
			ParserState parserState = ParserState.NothingYet;
			int length = connectionString.Length;
			int index;

			for (index = currentPosition; index < length; ++index)
			{
				currentChar = connectionString[index];

				switch (parserState)
				{
					// Leading ';' and whitespace between pairs are skipped. A leading '=' goes
					// straight to KeyEqual with an empty buffer, which then fails as an empty key.
					case ParserState.NothingYet:
						if ((';' == currentChar) || char.IsWhiteSpace(currentChar))
						{ continue; }
						if (currentChar == '\0')
						{ parserState = ParserState.NullTermination; continue; }
						if (char.IsControl(currentChar))
						{ return -1; }
						if ('=' != currentChar)
						{ parserState = ParserState.Key; break; }
						parserState = ParserState.KeyEqual; continue;

					// Printable characters and whitespace become part of the key. The '=' itself
					// is never appended.
					case ParserState.Key:
						if ('=' != currentChar)
						{
							if (char.IsWhiteSpace(currentChar) || !char.IsControl(currentChar))
							{ break; }
							return -1;
						}
						parserState = ParserState.KeyEqual; continue;

					case ParserState.KeyEqual:
						// Outside ODBC rules, "==" escapes an equals sign in the key: the second
						// '=' is appended and parsing stays in the key, so a==b=1 gives key a=b
						// and value 1.
						if (!useOdbcRules && ('=' == currentChar))
						{ parserState = ParserState.Key; break; }
						keyname = GetKeyName(buffer);
						if (string.IsNullOrEmpty(keyname))
						{ return -1; }
						buffer.Length = 0;
						parserState = ParserState.KeyEnd;
						// Jumping to KeyEnd processes the current character again, as the first
						// character after '='.
						goto case ParserState.KeyEnd;

					case ParserState.KeyEnd:
						if (char.IsWhiteSpace(currentChar))
						{ continue; }
						if (useOdbcRules)
						{
							// With ODBC rules, the opening brace is appended (break), so the value
							// keeps its braces. The ' and " quotes below are not appended
							// (continue).
							if ('{' == currentChar)
							{ parserState = ParserState.BraceQuoteValue; break; }
						}
						else
						{
							if ('\'' == currentChar)
							{ parserState = ParserState.SingleQuoteValue; continue; }
							if ('"' == currentChar)
							{ parserState = ParserState.DoubleQuoteValue; continue; }
						}
						// A ';' or NUL right after '=' ends the pair with keyvalue still null.
						if ((';' == currentChar) || (currentChar == '\0'))
						{ goto MOVEON; }
						if (char.IsControl(currentChar))
						{ return -1; }
						parserState = ParserState.UnquotedValue;
						break;

					case ParserState.UnquotedValue:
						// Inner whitespace is kept; any control character, NUL included, or a ';'
						// ends the value.
						if (char.IsWhiteSpace(currentChar))
						{ break; }
						if (char.IsControl(currentChar) || (';' == currentChar))
						{ goto MOVEON; }
						break;

					case ParserState.DoubleQuoteValue:
						if ('"' == currentChar)
						{ parserState = ParserState.DoubleQuoteValueQuote; continue; }
						if (currentChar == '\0')
						{ return -1; }
						break;

					case ParserState.DoubleQuoteValueQuote:
						// A doubled quote appends its second character, so "a""b" yields a"b.
						if ('"' == currentChar)
						{ parserState = ParserState.DoubleQuoteValue; break; }
						keyvalue = GetKeyValue(buffer, false);
						parserState = ParserState.QuotedValueEnd;
						goto case ParserState.QuotedValueEnd;

					case ParserState.SingleQuoteValue:
						if ('\'' == currentChar)
						{ parserState = ParserState.SingleQuoteValueQuote; continue; }
						if (currentChar == '\0')
						{ return -1; }
						break;

					case ParserState.SingleQuoteValueQuote:
						if ('\'' == currentChar)
						{ parserState = ParserState.SingleQuoteValue; break; }
						keyvalue = GetKeyValue(buffer, false);
						parserState = ParserState.QuotedValueEnd;
						goto case ParserState.QuotedValueEnd;

					case ParserState.BraceQuoteValue:
						// Braces are appended too, so {a}}b} comes back unchanged, with the outer
						// braces and the doubled brace kept.
						if ('}' == currentChar)
						{ parserState = ParserState.BraceQuoteValueQuote; break; }
						if (currentChar == '\0')
						{ return -1; }
						break;

					case ParserState.BraceQuoteValueQuote:
						if ('}' == currentChar)
						{ parserState = ParserState.BraceQuoteValue; break; }
						keyvalue = GetKeyValue(buffer, false);
						parserState = ParserState.QuotedValueEnd;
						goto case ParserState.QuotedValueEnd;

					case ParserState.QuotedValueEnd:
						// After a closing quote only whitespace, ';' or NUL may follow. 'a'b fails
						// with -1.
						if (char.IsWhiteSpace(currentChar))
						{ continue; }
						if (';' == currentChar)
						{ goto MOVEON; }
						if (currentChar == '\0')
						{ parserState = ParserState.NullTermination; continue; }
						return -1;

					case ParserState.NullTermination:
						// After a NUL only more NULs or whitespace may follow.
						if ((currentChar == '\0') || char.IsWhiteSpace(currentChar))
						{ continue; }
						return -1;

					default:
						return -1;
				}
				buffer.Append(currentChar);
			}
			// Reached at the end of the input or by jumping here on a ';' or control character.
			// The state at that point decides the result.
			MOVEON: switch (parserState)
			{
				// An unterminated quote, or a key that never reached '=', is an error.
				case ParserState.BraceQuoteValue:
				case ParserState.DoubleQuoteValue:
				case ParserState.Key:
				case ParserState.SingleQuoteValue:
					return -1;

				// The input ended right after '=', so a= gives key a and a null value.
				case ParserState.KeyEqual:
					keyname = GetKeyName(buffer);
					if (string.IsNullOrEmpty(keyname))
					{ return -1; }
					goto case ParserState.KeyEnd;

				case ParserState.UnquotedValue:
					// Outside ODBC rules, a trimmed unquoted value that ends in ' or " is
					// rejected.
					keyvalue = GetKeyValue(buffer, true);
					char delimiter = keyvalue[keyvalue.Length - 1];
					if (useOdbcRules || ('\'' != delimiter && '"' != delimiter))
					{ goto case ParserState.KeyEnd; }
					return -1;

				case ParserState.DoubleQuoteValueQuote:
				case ParserState.SingleQuoteValueQuote:
				case ParserState.BraceQuoteValueQuote:
				case ParserState.QuotedValueEnd:
					// The value is read from the buffer again, which also covers input that ends
					// right on the closing quote.
					quoted = true;
					keyvalue = GetKeyValue(buffer, false);
					goto case ParserState.KeyEnd;

				case ParserState.KeyEnd:
				case ParserState.NothingYet:
				case ParserState.NullTermination:
					// Steps past the ';' so the result points at the next pair. The length check
					// keeps index at the end when the string's last character was a skipped ';'.
					if ((';' == currentChar) && (index < connectionString.Length))
					{ ++index; }
					return index;

				default:
					return -1;
			}
		}
		#endregion
	}
}
