using System;
using System.Reflection;

namespace PELRILOR.Base
{
	/// <summary>
	/// Type tests read through the type's TypeInfo.
	/// </summary>
	public static class TypeInfoExtension {
		public static bool IsValueType(this Type type) {
			return type.GetTypeInfo().IsValueType;
		}
		public static bool IsClass(this Type type) {
			return type.GetTypeInfo().IsClass;
		}
	}
}
