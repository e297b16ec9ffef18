using System;
using System.Data;
using System.Data.Common;

namespace ObnoLia
{
	/// <summary>
	/// A parameter of a assembly command: a value passed to the called method by position (or by
	/// name), and for output directions the value the method gave back.
	/// </summary>
	public class AssemblyParameter : System.Data.Common.DbParameter
	{
		public AssemblyParameter()
		{
			ResetDbType();
			Direction = ParameterDirection.Input;
		}

		public override System.Data.DbType DbType { get; set; }

		public override ParameterDirection Direction { get; set; }

		public override bool IsNullable { get; set; }

		public override string ParameterName { get; set; }

		public override int Size { get; set; }

		public override string SourceColumn { get; set; }

		public override bool SourceColumnNullMapping { get; set; }

		public override DataRowVersion SourceVersion { get; set; }

		public override object Value { get; set; }

		public override void ResetDbType()
		{
			DbType = System.Data.DbType.String;
		}
	}
}
