/*
 * Holds one stored database result together with the inputs and paging window that produced it. A
 * caller checks with Match whether a new call's arguments equal the stored ones. If they do,
 * Update copies the stored data set, result set name, scalar value and output parameters onto a
 * DbResult instead of running the operation again.
 */
namespace ObnoLia
{
    using System;
    using System.Data;

    internal class CachedResult
    {
        public DateTime Date;
        public DataSet DataSet;
        public string ResultSet;
        public object Value;
        public object[] Input;
        public MetaParameter[] Output;
        public string FileName;
        public DbOperation Operation;
        public int StartRecord;
        public int MaxRecords;

        public CachedResult(DateTime date, DbOperation operation, int startRecord, int maxRecords, string fileName, object[] input, MetaParameter[] output, DataSet dataset, string resultSet, object value)
        {
            Date = date;
            FileName = fileName;
            Input = input;
            Output = output;
            DataSet = dataset;
            ResultSet = resultSet;
            Value = value;
            Operation = operation;
            StartRecord = startRecord;
            MaxRecords = maxRecords;
        }

        public bool Update(DbResult result)
        {
            result.ResultSet = ResultSet;
            result.DataSet = DataSet;
            result.Value = Value;
            result.Parameters = Output;
            return true;
        }

        /// <summary>
        /// Two null or empty arrays match; otherwise the lengths must agree and each pair must pass
        /// object.Equals, so a boxed int 1 does not match a boxed long 1.
        /// </summary>
        public bool Match(object[] values)
        {
            var count = values == null ? 0 : values.Length;
            if ((Input == null ? 0 : Input.Length) != count)
            {
                return false;
            }
            for (var i = count - 1; i >= 0; i--)
            {
                if (!object.Equals(Input[i], values[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
