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
			// Parameters "Id", "Id", "Id1" and a member "Name1": no name is handed out twice.
			names = new System.Collections.Generic.Dictionary<string, int> { { "Name1", 1 } };
			Assert.Equal("Id", NameGenerator.GenerateName(names, "Id"));
			Assert.Equal("Id1", NameGenerator.GenerateName(names, "Id"));
			Assert.Equal("Id11", NameGenerator.GenerateName(names, "Id1"));
			Assert.Equal("Name", NameGenerator.GenerateName(names, "Name"));
			Assert.Equal("Name2", NameGenerator.GenerateName(names, "Name"));
		}

		[Fact]
		public void LibraryOffersStaticClassMethods()
		{
			var classes = new AssemblyLoader(AppDomain.CurrentDomain, typeof(StaticCommands).Assembly.Location).GetCommands();
			var entry = Array.Find(classes, c => c.Class == typeof(StaticCommands).FullName);
			Assert.NotNull(entry);
			Assert.Equal("Twice", entry.Commands[0].Method);
		}

		[Fact]
		public void MappingGivesColumnsByPositionOrName()
		{
			var columns = ColumnMap.GetMappedColumns("Id:int:Row key = 0; Title = \"2nd\"; Note:string = 7x; Tag::int = 1");
			Assert.Equal(4, columns.Count);
			Assert.Equal(0, columns["Id"].Name);
			Assert.Equal(typeof(int?), columns["Id"].Type);
			Assert.Equal("Row key", columns["Id"].Comment);
			// A quoted value is a column name even when it starts with a digit.
			Assert.Equal("2nd", columns["Title"].Name);
			Assert.Equal(typeof(object), columns["Title"].Type);
			Assert.Equal("7x", columns["Note"].Name);
			Assert.Equal(typeof(string), columns["Note"].Type);
			// A comment with no type stays a comment.
			Assert.Equal(typeof(object), columns["Tag"].Type);
			Assert.Equal("int", columns["Tag"].Comment);
		}
	}

	public static class StaticCommands
	{
		public static int Twice(int value) { return value * 2; }
	}
}

namespace Explorer
{
	/// <summary>
	/// AssemblyLoader's WSDL constructor names Meta's callback, whose source needs WPF; the tests
	/// load libraries only, so it is never called.
	/// </summary>
	static class Meta
	{
		public static bool RemoteCertificateValidationCallback(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors) { throw new NotSupportedException(); }
	}
}
