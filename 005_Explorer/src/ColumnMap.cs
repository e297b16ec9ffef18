/*
 * Turns a mapping string of key=value pairs into column descriptors keyed by name, each holding a
 * column index or text value, a CLR type and a comment. GetMappedColumns walks the string with
 * DbParse.GetKeyValuePair and builds one ColumnMap per usable pair. The constructor resolves the
 * type name against a table filled once by the static constructor.
 */
using System;
using System.Collections.Generic;
using ObnoLia;

namespace Explorer
{
	internal class ColumnMap
	{
		private static Dictionary<string, Type> TypeMap;
		public object Name;
		public string Comment;
		public Type Type;

		static ColumnMap()
		{
			TypeMap = new Dictionary<string, Type>();
			TypeMap["string"] = typeof(string);
			// Value-type names map to nullable forms, so "int" yields int?.
			TypeMap["DateTime"] = typeof(DateTime?);
			TypeMap["bool"] = typeof(bool?);
			TypeMap["char"] = typeof(char?);
			TypeMap["sbyte"] = typeof(sbyte?);
			TypeMap["byte"] = typeof(byte?);
			TypeMap["short"] = typeof(short?);
			TypeMap["ushort"] = typeof(ushort?);
			TypeMap["int"] = typeof(int?);
			TypeMap["uint"] = typeof(uint?);
			TypeMap["long"] = typeof(long?);
			TypeMap["ulong"] = typeof(ulong?);
			TypeMap["decimal"] = typeof(decimal?);
			TypeMap["float"] = typeof(float?);
			TypeMap["double"] = typeof(double?);
			TypeMap["byte[]"] = typeof(byte[]);
			TypeMap["object"] = typeof(object);
		}

		public ColumnMap(object name, string typeName, string comment)
		{
			this.Comment = comment;
			this.Name = name;
			if (!string.IsNullOrEmpty(typeName))
			{
				// Lookup is case-sensitive; an unknown name leaves Type null, and the check below
				// turns it into object.
				TypeMap.TryGetValue(typeName, out this.Type);
			}
			if (this.Type == null)
			{
				this.Type = typeof(object);
			}
		}

		public static Dictionary<string, ColumnMap> GetMappedColumns(string mapping)
		{
			Dictionary<string, ColumnMap> Result = new Dictionary<string, ColumnMap>();
			bool quoted;
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			if (!string.IsNullOrEmpty(mapping))
			{
				int len = mapping.Length;
				int index = 0;
				while (index < len)
				{
					string Key, Value;
					index = DbParse.GetKeyValuePair(mapping, index, sb, false, out Key, out Value, out quoted);
					// A negative index from the parser ends the scan.
					if (index < 0) { break; }
					if (!string.IsNullOrEmpty(Key) && !string.IsNullOrEmpty(Value))
					{
						// The key splits into at most three parts, so the comment may contain
						// colons: "Age:int:in years" gives name Age, type int, comment "in years".
						string[] KeyType = Key.Split(new char[] {':'}, 3, StringSplitOptions.None);
						string Tag = KeyType.Length > 1 ? KeyType[1] : null;
						string Comment = KeyType.Length > 2 ? KeyType[2] : string.Empty;

						// An unquoted value starting with a digit becomes an int column index, so
						// 3 is stored as 3. If ToInt32 falls back to -1, the value is kept as
						// text, as is a quoted "3".
						if (!quoted && char.IsDigit(Value[0]))
						{
							int Column = DbParse.ToInt32(Value, -1);
							if (Column >= 0)
							{
								Result[KeyType[0]] = new ColumnMap(Column, Tag, Comment);
								continue;
							}
						}
						// A repeated name replaces the earlier entry.
						Result[KeyType[0]] = new ColumnMap(Value, Tag, Comment);
					}
				}
			}
			return Result;
		}
	}
}
