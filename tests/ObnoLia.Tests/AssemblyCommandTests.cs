using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Xunit;

namespace ObnoLia.Tests
{
	public class ObjectLoaderTests
	{
		/// <summary>
		/// Compiled once, on first use, and shared by every test here. Each sample method takes the
		/// service object first, so overloads are told apart by the parameters after it.
		/// </summary>
		private static readonly Lazy<ObjectLoader> m_Loader = new Lazy<ObjectLoader>(() => new ObjectLoader(AppDomain.CurrentDomain, AppDomain.CurrentDomain, "cs",
			"namespace Sample { public static class Methods {\n" +
			"public static string Echo(global::ObnoLia.ObnoLiaService obnolia, int x) { return \"int\"; }\n" +
			"public static string Echo(global::ObnoLia.ObnoLiaService obnolia, string x) { return \"string \" + x; }\n" +
			"public static int Half(global::ObnoLia.ObnoLiaService obnolia, out int rest, int value) { rest = value % 2; return value / 2; }\n" +
			"public static string Show(global::ObnoLia.ObnoLiaService obnolia, Box box) { return box.Value.ToString(); } }\n" +
			"[System.Serializable] public class Box { public object Value; } }"));

		/// <summary>
		/// Directions, types and values are matched by index, and each name is left null. The
		/// returned array follows the same order, so a ReturnValue entry at index 1 is read back as
		/// result[1].
		/// </summary>
		private static object[] Invoke(string text, ParameterDirection[] directions, System.Data.DbType[] types, object[] values)
		{
			return m_Loader.Value.Invoke(new RemoteCommand { Text = text, Names = new string[values.Length], Directions = directions, Types = types, Values = values });
		}

		[Fact]
		public void DynamicFactoryCallsAndWritesBackRefAndOut()
		{
			object[] args = { "42", null };
			// The out argument goes in as null and is written back into args[1] after the call.
			Assert.Equal(true, DynamicFactory.Create(typeof(int).GetMethod("TryParse", new[] { typeof(string), typeof(int).MakeByRefType() }))(null, args));
			Assert.Equal(42, args[1]);
			object[] counter = { 1 };
			// The ref argument is read from counter[0] (1), and the incremented value 2 is both
			// returned and written back.
			Assert.Equal(2, DynamicFactory.Create(typeof(Interlocked).GetMethod("Increment", new[] { typeof(int).MakeByRefType() }))(null, counter));
			Assert.Equal(2, counter[0]);
			Assert.Equal(new Version(1, 2), DynamicFactory.Create(typeof(Version).GetConstructor(new[] { typeof(int), typeof(int) }))(null, new object[] { 1, 2 }));
			// The cast picks the overload for a member. The getter runs on the single target
			// "abc".
			Assert.Equal(3, DynamicFactory.Create((System.Reflection.MemberInfo)typeof(string).GetProperty("Length"))("abc"));
		}

		[Fact]
		public void OverloadIsChosenByTheInputTypesAfterTheServiceObject()
		{
			// The String type of the input entry picks Echo(string) over Echo(int). The
			// ReturnValue entry takes no part in the match.
			object[] result = Invoke("Sample.Methods.Echo", new[] { ParameterDirection.Input, ParameterDirection.ReturnValue },
				new[] { System.Data.DbType.String, System.Data.DbType.String }, new object[] { "a", null });
			Assert.Equal("string a", result[1]);
		}

		[Fact]
		public void BinaryArgumentIsReadOnlyAsTheParameterType()
		{
			Func<object, object[]> show = value =>
			{
				// Box exists only in the loader's compiled assembly, so it is found by name across
				// the loaded assemblies.
				Type box = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("Sample.Box")).First(t => t != null);
				object instance = Activator.CreateInstance(box);
				box.GetField("Value").SetValue(instance, value);
				MemoryStream ms = new MemoryStream();
				new BinaryFormatter().Serialize(ms, instance);
				return Invoke("Sample.Methods.Show", new[] { ParameterDirection.Input, ParameterDirection.ReturnValue },
					new[] { System.Data.DbType.Binary, System.Data.DbType.String }, new object[] { ms.ToArray(), null });
			};
			Assert.Equal("boxed", show("boxed")[1]);
			// Box.Value is declared as object, but a Version inside it is refused. The bytes are
			// read only as the graph of the parameter type, and the error names the unexpected
			// type.
			Assert.Contains("System.Version is not expected", Assert.ThrowsAny<Exception>(() => show(new Version(1, 2))).Message);
		}

		[Fact]
		public void InlineCodeIsCompiledForEachParameterSignature()
		{
			AssemblyConnection connection = new AssemblyConnection { ConnectionString = "Assembly=mscorlib" };
			connection.Open();
			Func<System.Data.DbType, object, object> run = (type, value) =>
			{
				IDbCommand command = connection.CreateCommand();
				command.CommandType = CommandType.Text;
				command.CommandText = "return value;";
				// ReturnValue is added first so that Parameters[0] holds the result read after the
				// call.
				foreach (ParameterDirection direction in new[] { ParameterDirection.ReturnValue, ParameterDirection.Input })
				{
					IDbDataParameter parameter = command.CreateParameter();
					parameter.ParameterName = direction == ParameterDirection.Input ? "value" : "result";
					parameter.DbType = type;
					parameter.Direction = direction;
					parameter.Value = value;
					command.Parameters.Add(parameter);
				}
				command.ExecuteNonQuery();
				return ((IDataParameter)command.Parameters[0]).Value;
			};
			// The same text runs with an Int32 and then with a String parameter, so each signature
			// gets its own compiled body.
			Assert.Equal(7, run(System.Data.DbType.Int32, 7));
			Assert.Equal("seven", run(System.Data.DbType.String, "seven"));
		}

		[Fact]
		public void OutValueBeforeTheReturnValueIsReturned()
		{
			// Half's parameters are (service, out rest, value). The entries follow that order,
			// with the ReturnValue entry placed between them: 7 gives 7 / 2 = 3 as the return at
			// index 1 and 7 % 2 = 1 as the out value at index 0.
			object[] result = Invoke("Sample.Methods.Half", new[] { ParameterDirection.Output, ParameterDirection.ReturnValue, ParameterDirection.Input },
				new[] { System.Data.DbType.Int32, System.Data.DbType.Int32, System.Data.DbType.Int32 }, new object[] { null, null, 7 });
			Assert.Equal(1, result[0]);
			Assert.Equal(3, result[1]);
		}
	}
}

namespace ObnoLia.Tests
{
	/// <summary>
	/// Named commands whose data sources use the assembly and script providers (stubs/mariadb/assembly.sql).
	/// </summary>
	[Collection(ServiceCollection.Name)]
	public class AssemblyServiceTests
	{
		private const string ScriptFile = "/tmp/obnolia-sample-script.cs";

		/// <summary>
		/// The fixture is taken only so that the collection starts the service before these tests
		/// run.
		/// </summary>
		public AssemblyServiceTests(ServiceFixture service)
		{
		}

		private static MetaRequest Run(string connection, string text, string name, object value)
		{
			MetaRequest request = new MetaRequest(new MetaConnection(connection), text);
			request[name] = value;
			Assert.True(request.ExecuteNonQuery(), request.Error == null ? null : request.Error.Message);
			return request;
		}

		[Fact]
		public void AssemblyMethodReturnsResultAndOutParameter()
		{
			MetaRequest request = Run("*.*.sample.assembly.methods", "parse", "text", "123");
			Assert.True(Convert.ToBoolean(request["parsed"]));
			Assert.Equal(123, Convert.ToInt32(request["value"]));
		}

		[Fact]
		public void InlineCodeRuns()
		{
			Assert.Equal(42, Convert.ToInt32(Run("*.*.sample.assembly.methods", "twice", "value", 21)["result"]));
		}

		[Fact]
		public void ScriptFileRunsAndIsCompiledAgainAfterAnEdit()
		{
			System.IO.File.WriteAllText(ScriptFile, "return \"first \" + value;");
			Assert.Equal("first 1", Run("*.*.sample.script.files", "run", "value", 1)["result"]);
			System.IO.File.WriteAllText(ScriptFile, "return \"second \" + value;");
			object result = null;
			// The edit is not picked up at once. The command is retried every 200 ms, up to 50
			// times (10 s), and the loop stops as soon as the new text comes back.
			for (int i = 0; i < 50 && !"second 2".Equals(result); i++)
			{
				Thread.Sleep(200);
				result = Run("*.*.sample.script.files", "run", "value", 2)["result"];
			}
			Assert.Equal("second 2", result);
		}
	}
}
