namespace ObnoLia
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// One entry of a command's column mapping ("Target[:type] = source"), the service's side of the
    /// Explorer's ColumnMap: Name is the source column, by name or by ordinal. Type stays null when
    /// no known type tag is given, so the source column keeps its own type.
    /// </summary>
    internal class ColumnMap
    {
        private static readonly Dictionary<string, Type> TypeMap = new Dictionary<string, Type>
        {
            { "string", typeof(string) }, { "DateTime", typeof(DateTime?) }, { "bool", typeof(bool?) },
            { "char", typeof(char?) }, { "sbyte", typeof(sbyte?) }, { "byte", typeof(byte?) },
            { "short", typeof(short?) }, { "ushort", typeof(ushort?) }, { "int", typeof(int?) },
            { "uint", typeof(uint?) }, { "long", typeof(long?) }, { "ulong", typeof(ulong?) },
            { "decimal", typeof(decimal?) }, { "float", typeof(float?) }, { "double", typeof(double?) },
            { "byte[]", typeof(byte[]) }, { "object", typeof(object) }
        };

        public object Name;
        public Type Type;

        public ColumnMap()
        { }

        public ColumnMap(object name, string typeName)
        {
            Name = name;
            if (!String.IsNullOrEmpty(typeName))
                TypeMap.TryGetValue(typeName, out Type);
        }

        /// <summary>
        /// Parses "Id:int = 0; Name = title" into target names with their sources. A bare value
        /// starting with a digit is a column ordinal; a quoted one is always a column name.
        /// </summary>
        public static Dictionary<string, ColumnMap> GetMappedColumns(string mapping)
        {
            Dictionary<string, ColumnMap> result = new Dictionary<string, ColumnMap>();
            StringBuilder buffer = new StringBuilder();
            int index = 0;
            while (index >= 0 && index < mapping.Length)
            {
                string key, value;
                bool quoted;
                index = DbParse.GetKeyValuePair(mapping, index, buffer, false, out key, out value, out quoted);
                if (index < 0 || String.IsNullOrEmpty(key) || String.IsNullOrEmpty(value))
                    continue;
                string[] keyType = key.Split(new char[] { ':' }, 3, StringSplitOptions.None);
                string tag = keyType.Length > 1 ? keyType[1] : null;
                int column = !quoted && Char.IsDigit(value[0]) ? DbParse.ToInt32(value, -1) : -1;
                result[keyType[0]] = new ColumnMap(column >= 0 ? (object)column : value, tag);
            }
            return result;
        }
    }
}
