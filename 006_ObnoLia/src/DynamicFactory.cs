using System;
using System.Reflection;
using System.Reflection.Emit;

namespace ObnoLia
{
	/// <summary>
	/// Creates delegates that call a method, a constructor or read a member through emitted code
	/// instead of reflection. Ref and out arguments are written back into the parameters array.
	/// </summary>
	public static class DynamicFactory
	{
		/// <summary>
		/// Creates a delegate that calls the method; the target is ignored for a static method and a
		/// void method returns null.
		/// </summary>
		public static DynamicMethodDelegate Create(MethodInfo method)
		{
			return Create(method, method.GetParameters(), method.ReturnType);
		}

		/// <summary>
		/// Creates a delegate that calls the constructor and returns the new object; the target is
		/// ignored.
		/// </summary>
		public static DynamicMethodDelegate Create(ConstructorInfo constructor)
		{
			return Create(constructor, constructor.GetParameters(), constructor.DeclaringType);
		}

		/// <summary>
		/// Creates a delegate that reads the property or the field; the target is ignored for a static
		/// member.
		/// </summary>
		public static DynamicMemberDelegate Create(MemberInfo member)
		{
			PropertyInfo property = member as PropertyInfo;
			FieldInfo field = member as FieldInfo;
			if (property == null && field == null)
			{
				throw new NotSupportedException("The member is neither a property nor a field.");
			}
			DynamicMethod dynamicMethod = new DynamicMethod(string.Empty, typeof(object), new Type[] { typeof(object) }, typeof(DynamicFactory).Module, true);
			ILGenerator il = dynamicMethod.GetILGenerator();
			Type type;
			if (property != null)
			{
				MethodInfo getter = property.GetGetMethod(true);
				if (!getter.IsStatic)
				{
					EmitTarget(il, getter.DeclaringType);
				}
				il.Emit(getter.IsStatic || getter.DeclaringType.IsValueType ? OpCodes.Call : OpCodes.Callvirt, getter);
				type = getter.ReturnType;
			}
			else
			{
				if (field.IsStatic)
				{
					il.Emit(OpCodes.Ldsfld, field);
				}
				else
				{
					EmitTarget(il, field.DeclaringType);
					il.Emit(OpCodes.Ldfld, field);
				}
				type = field.FieldType;
			}
			if (type.IsValueType)
			{
				il.Emit(OpCodes.Box, type);
			}
			il.Emit(OpCodes.Ret);
			return (DynamicMemberDelegate)dynamicMethod.CreateDelegate(typeof(DynamicMemberDelegate));
		}

		private static DynamicMethodDelegate Create(MethodBase method, ParameterInfo[] parameters, Type returnType)
		{
			DynamicMethod dynamicMethod = new DynamicMethod(string.Empty, typeof(object), new Type[] { typeof(object), typeof(object[]) }, typeof(DynamicFactory).Module, true);
			ILGenerator il = dynamicMethod.GetILGenerator();
			// Copy the arguments into locals of their own types, so that ref and out arguments can be
			// passed by address; a null argument leaves a value type local at its default.
			LocalBuilder[] locals = new LocalBuilder[parameters.Length];
			for (int i = 0; i < parameters.Length; i++)
			{
				Type type = parameters[i].ParameterType;
				if (type.IsByRef)
				{
					type = type.GetElementType();
				}
				locals[i] = il.DeclareLocal(type);
				Label skip = il.DefineLabel();
				il.Emit(OpCodes.Ldarg_1);
				il.Emit(OpCodes.Ldc_I4, i);
				il.Emit(OpCodes.Ldelem_Ref);
				if (type.IsValueType)
				{
					il.Emit(OpCodes.Dup);
					Label value = il.DefineLabel();
					il.Emit(OpCodes.Brtrue_S, value);
					il.Emit(OpCodes.Pop);
					il.Emit(OpCodes.Br_S, skip);
					il.MarkLabel(value);
				}
				il.Emit(OpCodes.Unbox_Any, type);
				il.Emit(OpCodes.Stloc, locals[i]);
				il.MarkLabel(skip);
			}
			ConstructorInfo constructor = method as ConstructorInfo;
			if (constructor == null && !method.IsStatic)
			{
				EmitTarget(il, method.DeclaringType);
			}
			for (int i = 0; i < parameters.Length; i++)
			{
				il.Emit(parameters[i].ParameterType.IsByRef ? OpCodes.Ldloca : OpCodes.Ldloc, locals[i]);
			}
			if (constructor != null)
			{
				il.Emit(OpCodes.Newobj, constructor);
			}
			else
			{
				il.Emit(method.IsStatic || method.DeclaringType.IsValueType ? OpCodes.Call : OpCodes.Callvirt, (MethodInfo)method);
			}
			if (returnType == typeof(void))
			{
				il.Emit(OpCodes.Ldnull);
			}
			else if (returnType.IsValueType)
			{
				il.Emit(OpCodes.Box, returnType);
			}
			// Write the ref and out arguments back; the result stays on the stack meanwhile.
			for (int i = 0; i < parameters.Length; i++)
			{
				if (parameters[i].ParameterType.IsByRef)
				{
					il.Emit(OpCodes.Ldarg_1);
					il.Emit(OpCodes.Ldc_I4, i);
					il.Emit(OpCodes.Ldloc, locals[i]);
					if (locals[i].LocalType.IsValueType)
					{
						il.Emit(OpCodes.Box, locals[i].LocalType);
					}
					il.Emit(OpCodes.Stelem_Ref);
				}
			}
			il.Emit(OpCodes.Ret);
			return (DynamicMethodDelegate)dynamicMethod.CreateDelegate(typeof(DynamicMethodDelegate));
		}

		/// <summary>
		/// Loads the target as the declaring type: a value type by the address of its unboxed copy.
		/// </summary>
		private static void EmitTarget(ILGenerator il, Type declaringType)
		{
			il.Emit(OpCodes.Ldarg_0);
			il.Emit(declaringType.IsValueType ? OpCodes.Unbox : OpCodes.Castclass, declaringType);
		}
	}
}
