using System;
using System.Collections.Generic;

namespace Explorer
{
	public static class NameGenerator
	{
		public static Dictionary<string, int> GetNames(Type type)
		{
			var Members = type.GetMembers();
			Dictionary<string, int> Result = new Dictionary<string, int>();
			foreach (var member in Members)
			{
				// Overloads share one entry.
				Result[member.Name] = 1;
			}
			return Result;
		}

		public static string GenerateName(Dictionary<string, int> names, string name)
		{
			int counter;
			names.TryGetValue(name, out counter);
			// A suffixed name already held by a member or an earlier result is passed over.
			while (counter != 0 && names.ContainsKey(name + counter)) { counter++; }
			names[name] = counter + 1;
			// The first request keeps the bare name; later ones get the next free count, so "Id"
			// then "Id1", "Id2"; a suffixed name is recorded as in use too.
			if (counter != 0) { name = name + counter; names[name] = 1; }
			return name;	
		}
	}
}
