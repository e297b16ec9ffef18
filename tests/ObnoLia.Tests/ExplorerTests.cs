using System;
using Explorer;
using Xunit;

namespace ObnoLia.Tests
{
	/// <summary>
	/// Explorer's logic that runs without WPF (its source files are compiled into this project).
	/// </summary>
	public class ExplorerTests
	{
		[Fact]
		public void GeneratedNamesAvoidMembersAndRepeats()
		{
			var names = NameGenerator.GetNames(typeof(MetaRequest));
			Assert.Equal("Table1", NameGenerator.GenerateName(names, "Table"));
			Assert.Equal("Orders", NameGenerator.GenerateName(names, "Orders"));
			Assert.Equal("Orders1", NameGenerator.GenerateName(names, "Orders"));
			Assert.Equal("Orders2", NameGenerator.GenerateName(names, "Orders"));
		}

		[Fact]
		public void MappingGivesColumnsByPositionOrName()
		{
			var columns = ColumnMap.GetMappedColumns("Id:int:Row key = 0; Title = \"2nd\"; Note:string = 7x");
			Assert.Equal(3, columns.Count);
			Assert.Equal(0, columns["Id"].Name);
			Assert.Equal(typeof(int?), columns["Id"].Type);
			Assert.Equal("Row key", columns["Id"].Comment);
			// A quoted value is a column name even when it starts with a digit.
			Assert.Equal("2nd", columns["Title"].Name);
			Assert.Equal(typeof(object), columns["Title"].Type);
			Assert.Equal("7x", columns["Note"].Name);
			Assert.Equal(typeof(string), columns["Note"].Type);
		}
	}
}
