/*
 * Turns loosely typed input into typed values with fallbacks, and reads and writes
 * semicolon-separated key=value strings. The XML readers look up a named attribute on an element
 * and hand its text to the string-based parsers. Those parsers use the current culture and return
 * the caller's default when the node or attribute is missing or the text does not parse. The
 * converters accept boxed values, treat null and DBNull as absent, and turn any conversion
 * exception they catch into the default. GetKeyValuePair is a character-by-character state machine
 * that reads one pair per call and returns where the next call should start.
 * AppendKeyValuePairBuilder writes a pair, choosing its quoting from the value's contents, and
 * both take a useOdbcRules flag that switches between brace quoting and single- or double-quote
 * quoting.
 */
using System;
using System.Data;
using System.Globalization;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace ObnoLia
{
    /// <summary>
    /// Helper methods to simplify parsing data from a DataRow
    /// </summary>
    static class DbParse
    {
        #region Limits
        /// <summary>
        /// Maps the two sentinel inputs to the ends of the range and clamps everything else: with
        /// min 1 and max 100, -1 gives 1, 0 gives 100, 250 gives 100 and -5 gives 1. The sentinels
        /// are checked before clamping, so 0 yields max even when 0 lies inside the range.
        /// </summary>
        public static int GetLimits(int min, int max, int value)
        {
            switch(value)
            {
                case -1:
                    value = min;
                    break;
                case 0:
                    value = max;
                    break;
                default:
                    if (value < min)
                    {
                        value = min;
                    }
                    else if (value > max)
                    {
                        value = max;
                    }
                    break;
            }
            return value;
        }
        #endregion

        #region Parsing
        public static string ParseString(XmlElement node, string name) 
        {
            return ParseString(node, name, String.Empty); 
        }

        /// <summary>
        /// An attribute that exists but holds an empty value returns that empty string rather than
        /// defaultValue; only a null node or an absent attribute gives the default.
        /// </summary>
        public static string ParseString(XmlElement node, string name, string defaultValue)
        {
            XmlAttribute attribute = (null != node) ? node.Attributes[name] : null;
            if (null != attribute)
            {
                return attribute.Value;
            }
            return defaultValue;
        }

        public static byte ParseByte(XmlElement node, string name) 
        {
            return ParseByte(node, name, 0); 
        }

        /// <summary>
        /// A missing node or attribute and text that does not parse both end in defaultValue, the
        /// latter through the string overload.
        /// </summary>
        public static byte ParseByte(XmlElement node, string name, byte defaultValue)
        {
            XmlAttribute attribute = (null != node) ? node.Attributes[name] : null;
            if (null != attribute)
            {
                return ParseByte(attribute.Value, defaultValue);
            }
            return defaultValue;
        }

        /// <summary>
        /// NumberStyles.Integer allows surrounding whitespace and a leading sign, but the result
        /// must fit 0 to 255, so " 42 " gives 42 while "-1", "256" or null give defaultValue.
        /// </summary>
        public static byte ParseByte(string value, byte defaultValue)
        {
            if (!Byte.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out var parseValue))
            {
                parseValue = defaultValue;
            }
            return parseValue;
        }

        public static int ParseInt32(XmlElement node, string name)
        {
            return ParseInt32(node, name, 0);
        }

        public static int ParseInt32(XmlElement node, string name, int defaultValue)
        {
            XmlAttribute attribute = (null != node) ? node.Attributes[name] : null;
            if (null != attribute)
            {
                return ParseInt32(attribute.Value, defaultValue);
            }
            return defaultValue;
        }

        /// <summary>
        /// Same rules as the byte parser over the Int32 range; "3000000000" overflows and yields
        /// defaultValue, as does "1.5" since NumberStyles.Integer allows no decimal point.
        /// </summary>
        public static int ParseInt32(string value, int defaultValue)
        {
            if (!Int32.TryParse(value, NumberStyles.Integer,
                                CultureInfo.CurrentCulture, out int parseValue))
            {
                parseValue = defaultValue;
            }
            return parseValue;
        }

        public static long ParseInt64(XmlElement node, string name)
        {
            return ParseInt64(node, name, 0);
        }

        /// <summary>
        /// defaultValue is an int here and is widened to long, so a fallback outside the Int32
        /// range cannot be passed.
        /// </summary>
        public static long ParseInt64(XmlElement node, string name, int defaultValue)
        {
            XmlAttribute attribute = (null != node) ? node.Attributes[name] : null;
            return (null != attribute) ? ParseInt64(attribute.Value, defaultValue) : defaultValue;
        }

        /// <summary>
        /// Parses across the full Int64 range even though the fallback is an int: "5000000000"
        /// parses, while "abc" returns defaultValue widened to long.
        /// </summary>
        public static long ParseInt64(string value, int defaultValue)
        {
            if (!Int64.TryParse(value, NumberStyles.Integer, 
                                CultureInfo.CurrentCulture, out long parseValue))
            {
                parseValue = defaultValue;
            }
            return parseValue;
            
        }

        /// <summary>
        /// Passes the attribute text to the object overload, so the same name matching and fallback
        /// rules apply.
        /// </summary>
        public static T ParseEnum<T>(XmlElement node, string name, T defaultValue)
        {
            XmlAttribute attribute = (null != node) ? node.Attributes[name] : null;
            if (null != attribute)
            {
                return ParseEnum<T>(attribute.Value, defaultValue);
            }
            return defaultValue;
        }

        /// <summary>
        /// Enum.Parse matches member names case-sensitively and also accepts comma-separated names
        /// and numeric text, so "2" parses even if no member has that value. Null and DBNull skip
        /// parsing, while an unknown name, empty text or a T that is not an enum raise
        /// ArgumentException, which is caught and becomes defaultValue.
        /// </summary>
        public static T ParseEnum<T>(object value, T defaultValue)
        {
            try
            {
                if ((null != value) && !Convert.IsDBNull(value))
                {
                    return (T)Enum.Parse(typeof(T), value.ToString());
                }
            }
            catch (ArgumentException) { ; }

            return defaultValue;
        }
        #endregion

        #region Converters
        /// <summary>
        /// Missing or unconvertible values become 0.
        /// </summary>
        public static byte ToByte(object value)
        {
            return ToByte(value, 0);
        }

        /// <summary>
        /// Convert.ToByte works through IConvertible. Strings are parsed with the current culture,
        /// and fractional numbers round to the nearest integer with ties to even, so 2.5 gives 2
        /// and 3.7 gives 4. Anything outside 0 to 255 throws OverflowException, and each of the
        /// four caught exceptions, like null or DBNull, ends in defaultValue.
        /// </summary>
        public static byte ToByte(object value, byte defaultValue)
        {
            if ((null != value) && !Convert.IsDBNull(value))
            {
                try
                {
                    return Convert.ToByte(value, CultureInfo.CurrentCulture);
                }
                catch (ArgumentException) { ; }
                catch (FormatException) { ; }
                catch (OverflowException) { ; }
                catch (InvalidCastException) { ; }
            }
            return defaultValue;
        }

        public static int ToInt32(object value)
        {
            return ToInt32(value, 0);
        }

        /// <summary>
        /// Same pattern as ToByte over the Int32 range; a boxed long of 5000000000 overflows and
        /// returns defaultValue, while the string "12" converts through the current culture.
        /// </summary>
        public static int ToInt32(object value, int defaultValue)
        {
            if ((null != value) && !Convert.IsDBNull(value))
            {
                try
                {
                    return Convert.ToInt32(value, CultureInfo.CurrentCulture);
                }
                catch (ArgumentException) { ; }
                catch (FormatException) { ; }
                catch (OverflowException) { ; }
                catch (InvalidCastException) { ; }
            }
            return defaultValue;
        }

        public static ulong ToUInt64(object value)
        {
            return ToUInt64(value, 0);
        }

        /// <summary>
        /// Negative inputs throw OverflowException here, so -1 returns defaultValue instead of
        /// wrapping around.
        /// </summary>
        public static ulong ToUInt64(object value, ulong defaultValue)
        {
            if ((null != value) && !Convert.IsDBNull(value))
            {
                try
                {
                    return Convert.ToUInt64(value, CultureInfo.CurrentCulture);
                }
                catch (ArgumentException) { ; }
                catch (FormatException) { ; }
                catch (OverflowException) { ; }
                catch (InvalidCastException) { ; }
            }
            return defaultValue;
        }

        public static decimal ToDecimal(object value)
        {
            return ToDecimal(value, 0);
        }

        /// <summary>
        /// Number text is read with the current culture's separators, so "1,5" gives 1.5 under a
        /// culture using a decimal comma but a different value under one that treats the comma as a
        /// group separator.
        /// </summary>
        public static decimal ToDecimal(object value, decimal defaultValue)
        {
            if ((null != value) && !Convert.IsDBNull(value))
            {
                try
                {
                    return Convert.ToDecimal(value, CultureInfo.CurrentCulture);
                }
                catch (ArgumentException) { ; }
                catch (FormatException) { ; }
                catch (OverflowException) { ; }
                catch (InvalidCastException) { ; }
            }
            return defaultValue;
        }

        /// <summary>
        /// The fallback is read from DateTime.Today on each call, so it is midnight of the current
        /// local date rather than a fixed value.
        /// </summary>
        public static DateTime ToDateTime(object value)
        {
            return ToDateTime(value, DateTime.Today);
        }

        /// <summary>
        /// Strings are parsed with the current culture's date formats; a boxed int cannot convert
        /// to DateTime and lands in the InvalidCastException catch, returning defaultValue.
        /// </summary>
        public static DateTime ToDateTime(object value, DateTime defaultValue)
        {
            if ((null != value) && !Convert.IsDBNull(value))
            {
                try
                {
                    return Convert.ToDateTime(value, CultureInfo.CurrentCulture);
                }
                catch (ArgumentException) { ; }
                catch (FormatException) { ; }
                catch (OverflowException) { ; }
                catch (InvalidCastException) { ; }
            }
            return defaultValue;
        }

        public static string ToString(object value)
        {
            return ToString(value, String.Empty);
        }

        /// <summary>
        /// Only null uses defaultValue. DBNull is not null and its ToString yields an empty string,
        /// so a database null gives "" even when a different default is passed.
        /// </summary>
        public static string ToString(object value, string defaultValue)
        {
            return (null != value) ? value.ToString() : defaultValue;
        }
        #endregion

        #region Utility
        /// <summary>
        /// States of the GetKeyValuePair scanner. The states ending in Quote mean a closing quote
        /// or brace was just seen, and the next character decides whether it was a doubled escape
        /// or the real end.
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

        // remove trailing whitespace
        private static string GetKeyName(StringBuilder buffer)
        {
            // Only trailing whitespace needs trimming because leading whitespace before a key is
            // skipped in NothingYet and never reaches the buffer; an all-whitespace buffer yields
            // an empty name, which the callers reject.
            int count = buffer.Length;
            while ((0 < count) && char.IsWhiteSpace(buffer[count - 1]))
            {
                count--;
            }
            return buffer.ToString(0, count);
        }

        /// <summary>
        /// Quoted values pass false so spaces inside the quotes survive; unquoted values pass true
        /// so "abc  " becomes "abc". Leading whitespace is counted off with index and trailing with
        /// count, and the text between them is returned.
        /// </summary>
        private static string GetKeyValue(StringBuilder buffer, bool trimWhitespace)
        {
            int count = buffer.Length;
            int index = 0;
            if (trimWhitespace)
            {
                while ((index < count) && char.IsWhiteSpace(buffer[index]))
                {
                    index++;
                }
                while ((0 < count) && char.IsWhiteSpace(buffer[count - 1]))
                {
                    count--;
                }
            }
            return buffer.ToString(index, (count - index));
        }

        /// <summary>
        /// Writes keyName=value into builder, and a null keyValue writes only "keyName=". Under
        /// ODBC rules, a non-empty value is wrapped in braces with every } doubled when it starts
        /// with {, contains ; or belongs to a Driver key. A value that is already one complete
        /// brace-quoted value is left alone: a;b becomes {a;b}, while {x}}y} is kept as it is.
        /// </summary>
        internal static void AppendKeyValuePairBuilder(StringBuilder builder, string keyName, string keyValue, bool useOdbcRules)
        {
            builder.Append(keyName);
            builder.Append("=");
            if (null != keyValue)
            {
                if (useOdbcRules)
                {
                    // The key comparison is ordinal and case-insensitive, so DRIVER and driver
                    // also force brace handling, even for values without ; or {.
                    if ((0 < keyValue.Length) && (('{' == keyValue[0]) || (0 <= keyValue.IndexOf(';')) || (0 == string.Compare("Driver", keyName, StringComparison.OrdinalIgnoreCase))))
                    {
                        // The pattern accepts text that opens with {, closes with }, and holds in
                        // between only characters other than } and the null character, or doubled
                        // }} pairs. A lone } inside, as in {a}b}, fails it, so the whole value is
                        // wrapped again.
                        if (!new Regex("^\\{([^\\}" + "\0" + "]|\\}\\})*\\}$", RegexOptions.ExplicitCapture).IsMatch(keyValue))
                        {
                            builder.Append('{').Append(keyValue.Replace("}", "}}")).Append('}');
                            return;
                        }
                    }
                    builder.Append(keyValue);
                }
                else if (new Regex("^[^\"'=;\\s\\p{Cc}]*$").IsMatch(keyValue))
                {
                    // Values with no quote, =, ;, whitespace or control character are written
                    // bare; non-empty ones read back unchanged through the unquoted path of
                    // GetKeyValuePair.
                    builder.Append(keyValue);
                }
                else if ((-1 != keyValue.IndexOf('"')) && (-1 == keyValue.IndexOf('\'')))
                {
                    // A value holding double quotes but no single quote goes inside single quotes
                    // untouched, since nothing inside needs escaping: say "hi" becomes 'say "hi"'.
                    builder.Append('\'');
                    builder.Append(keyValue);
                    builder.Append('\'');
                }
                else
                {
                    // Otherwise the value is double-quoted with each " doubled, which the parser's
                    // DoubleQuoteValueQuote state undoes: a'b"c becomes "a'b""c".
                    builder.Append('"');
                    builder.Append(keyValue.Replace("\"", "\"\""));
                    builder.Append('"');
                }
            }
        }

        /// <summary>
        /// Reads one key=value pair starting at currentPosition and returns the index to resume
        /// from, or -1 when the text breaks the grammar. buffer is scratch space that is cleared on
        /// entry and reused first for the key and then for the value. keyname and keyvalue stay
        /// null when no pair or no value is found, and quoted reports a value read from quotes or
        /// braces. For "a=1; b=2" starting at 0 it yields a and 1 and returns 4, the index of the
        /// space after the semicolon.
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
            bool pairEnded = false;
            // Each character is handled once, except that a state may set reprocess to hand the
            // same character to the next state, as when the first value character also closes the
            // key.
            for (; currentPosition < length; ++currentPosition)
            {
                currentChar = connectionString[currentPosition];
                // appendChar defaults to true, so any character a state does not drop ends up in
                // buffer, including the first key character, an opening brace and the second of a
                // doubled quote.
                bool appendChar = true;
                bool reprocess;
                do
                {
                    reprocess = false;
                    switch (parserState)
                    {
                        case ParserState.NothingYet:
                            // Semicolons and whitespace between pairs are skipped, so empty
                            // segments such as ;; produce no pair.
                            if ((';' == currentChar) || Char.IsWhiteSpace(currentChar))
                            {
                                appendChar = false;
                                break;
                            }
                            // A null character outside a value starts the terminator state, after
                            // which only more null characters or whitespace may follow.
                            if (currentChar == '\0')
                            {
                                parserState = ParserState.NullTermination;
                                appendChar = false;
                                break;
                            }
                            if (Char.IsControl(currentChar))
                            {
                                return -1;
                            }
                            // A leading = moves straight to KeyEqual with an empty buffer. The
                            // next step rejects that, unless, outside ODBC rules, another =
                            // follows and becomes part of the key.
                            if ('=' == currentChar)
                            {
                                parserState = ParserState.KeyEqual;
                                appendChar = false;
                                break;
                            }
                            parserState = ParserState.Key;
                            break;
                        case ParserState.Key:
                            if ('=' == currentChar)
                            {
                                parserState = ParserState.KeyEqual;
                                appendChar = false;
                                break;
                            }
                            if (!Char.IsWhiteSpace(currentChar) && Char.IsControl(currentChar))
                            {
                                return -1;
                            }
                            break;
                        case ParserState.KeyEqual:
                            // Outside ODBC rules a doubled == is an escaped equals sign: the first
                            // = was dropped on entering KeyEqual and this one is appended, so
                            // a==b=c reads key a=b and value c.
                            if (!useOdbcRules && (currentChar == '='))
                            {
                                parserState = ParserState.Key;
                                break;
                            }
                            // Any other character ends the key. The key is trimmed and checked,
                            // the buffer is cleared for the value, and reprocess passes this same
                            // character to KeyEnd.
                            keyname = GetKeyName(buffer);
                            if (string.IsNullOrEmpty(keyname))
                            {
                                return -1;
                            }
                            buffer.Length = 0;
                            parserState = ParserState.KeyEnd;
                            reprocess = true;
                            break;
                        case ParserState.KeyEnd:
                            // Whitespace after = is skipped, so a value never keeps leading
                            // spaces.
                            if (Char.IsWhiteSpace(currentChar))
                            {
                                appendChar = false;
                                break;
                            }
                            // Under ODBC rules only { opens a quoted value, the brace itself is
                            // kept in buffer, and quote characters are ordinary value text.
                            // Outside ODBC rules ' and " open quoted values and are not stored.
                            if (useOdbcRules)
                            {
                                if ('{' == currentChar)
                                {
                                    parserState = ParserState.BraceQuoteValue;
                                    break;
                                }
                            }
                            else if ('\'' == currentChar)
                            {
                                parserState = ParserState.SingleQuoteValue;
                                appendChar = false;
                                break;
                            }
                            else if ('"' == currentChar)
                            {
                                parserState = ParserState.DoubleQuoteValue;
                                appendChar = false;
                                break;
                            }

                            // A ; or a null character right after = ends the pair with keyvalue
                            // left null, as in a=;b=1.
                            if ((';' == currentChar) || (currentChar == '\0'))
                            {
                                pairEnded = true;
                                break;
                            }
                            if (Char.IsControl(currentChar))
                            {
                                return -1;
                            }

                            parserState = ParserState.UnquotedValue;
                            break;
                        case ParserState.UnquotedValue:
                            // An unquoted value runs until ; or a control character that is not
                            // whitespace; spaces and tabs stay in buffer and are trimmed at the
                            // end.
                            if (!Char.IsWhiteSpace(currentChar) && (Char.IsControl(currentChar) || (';' == currentChar)))
                            {
                                pairEnded = true;
                            }
                            break;
                        // Inside double quotes every character except " and the null character is
                        // kept, including ; and =, while the null character is an error.
                        case ParserState.DoubleQuoteValue:
                            if ('"' == currentChar)
                            {
                                parserState = ParserState.DoubleQuoteValueQuote;
                                appendChar = false;
                                break;
                            }
                            if (currentChar == '\0')
                            {
                                return -1;
                            }
                            break;
                        case ParserState.SingleQuoteValue:
                            if ('\'' == currentChar)
                            {
                                parserState = ParserState.SingleQuoteValueQuote;
                                appendChar = false;
                                break;
                            }
                            if (currentChar == '\0')
                            {
                                return -1;
                            }
                            break;
                        case ParserState.BraceQuoteValue:
                            // The closing } is kept in buffer, unlike a closing quote, so brace
                            // values keep their braces: {ab} yields {ab}.
                            if ('}' == currentChar)
                            {
                                parserState = ParserState.BraceQuoteValueQuote;
                                break;
                            }
                            if (currentChar == '\0')
                            {
                                return -1;
                            }
                            break;
                        case ParserState.DoubleQuoteValueQuote:
                            // A second " right after a closing one is an escape: the state returns
                            // to DoubleQuoteValue and one quote is appended, so "a""b" yields a"b.
                            // Any other character means the value really closed, so keyvalue is
                            // taken untrimmed and the character is reprocessed in QuotedValueEnd.
                            if ('"' == currentChar)
                            {
                                parserState = ParserState.DoubleQuoteValue;
                                break;
                            }
                            keyvalue = GetKeyValue(buffer, false);
                            parserState = ParserState.QuotedValueEnd;
                            reprocess = true;
                            break;
                        case ParserState.SingleQuoteValueQuote:
                            if ('\'' == currentChar)
                            {
                                parserState = ParserState.SingleQuoteValue;
                                break;
                            }
                            keyvalue = GetKeyValue(buffer, false);
                            parserState = ParserState.QuotedValueEnd;
                            reprocess = true;
                            break;
                        case ParserState.BraceQuoteValueQuote:
                            // A doubled }} returns to BraceQuoteValue with both braces kept, so
                            // {a}}b} yields {a}}b} unchanged rather than unescaped.
                            if ('}' == currentChar)
                            {
                                parserState = ParserState.BraceQuoteValue;
                                break;
                            }
                            keyvalue = GetKeyValue(buffer, false);
                            parserState = ParserState.QuotedValueEnd;
                            reprocess = true;
                            break;
                        case ParserState.QuotedValueEnd:
                            // After a quoted value only whitespace, ; or a null character may
                            // follow, so text such as "a"b is rejected.
                            if (Char.IsWhiteSpace(currentChar))
                            {
                                appendChar = false;
                                break;
                            }
                            if (';' == currentChar)
                            {
                                pairEnded = true;
                                break;
                            }
                            if (currentChar == '\0')
                            {
                                parserState = ParserState.NullTermination;
                                appendChar = false;
                                break;
                            }
                            return -1; // unbalanced quote error
                        case ParserState.NullTermination:
                            // Once a null terminator has been seen, the rest of the string must be
                            // null characters or whitespace.
                            if ((currentChar != '\0') && !Char.IsWhiteSpace(currentChar))
                            {
                                return -1;
                            }
                            appendChar = false;
                            break;
                        default:
                            return -1;
                    }
                }
                while (reprocess);

                // The terminating character is neither appended nor passed over, so
                // currentPosition still points at it when the loop exits.
                if (pairEnded)
                {
                    break;
                }
                if (appendChar)
                {
                    buffer.Append(currentChar);
                }
            }

            // The state the scan stopped in decides the outcome: an unclosed quote or brace, or a
            // key with no =, fails, while a trailing = gives a key with a null value.
            switch (parserState)
            {
                case ParserState.BraceQuoteValue:
                case ParserState.DoubleQuoteValue:
                case ParserState.Key:
                case ParserState.SingleQuoteValue:
                    return -1;
                case ParserState.KeyEqual:
                    keyname = GetKeyName(buffer);
                    if (string.IsNullOrEmpty(keyname))
                    {
                        return -1;
                    }
                    break;
                case ParserState.UnquotedValue:
                    // The unquoted value always holds at least the non-whitespace character that
                    // entered UnquotedValue, so after trimming it is non-empty and its last
                    // character exists.
                    keyvalue = GetKeyValue(buffer, true);

                    // unquoted values can't end with a single or double quote; only
                    // braces are permitted
                    char lastChar = keyvalue[keyvalue.Length - 1];
                    if (!useOdbcRules && (('\'' == lastChar) || ('"' == lastChar)))
                    {
                        return -1;
                    }
                    break;
                case ParserState.BraceQuoteValueQuote:
                case ParserState.DoubleQuoteValueQuote:
                case ParserState.QuotedValueEnd:
                case ParserState.SingleQuoteValueQuote:
                    // Reached when the string ends right after a closing quote or brace, or when a
                    // quoted value ended at ;. The buffer holds the unescaped quoted text or the
                    // raw brace text. A quoted value followed by a null character ends in
                    // NullTermination instead, where keyvalue is already set but quoted stays
                    // false.
                    quoted = true;
                    keyvalue = GetKeyValue(buffer, false);
                    break;
                // KeyEnd here means a= with nothing or only whitespace after it; NothingYet means
                // only separators remained, so keyname is null and no pair was found.
                case ParserState.KeyEnd:
                case ParserState.NothingYet:
                case ParserState.NullTermination:
                    break;
                default:
                    return -1;
            }
            // Stepping past the ; lets the next call start after it. The length check matters when
            // the loop ran off the end with ; as its last character: for the input ; the position
            // is already 1 and must not become 2.
            if (';' == currentChar)
            {
                if (currentPosition < connectionString.Length)
                {
                    currentPosition++;
                }
            }
            return currentPosition;
        }
        #endregion
    }
}
