using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace PELRILOR.Base
{
	/// <summary>
	/// Writes an object's public fields and properties as indented text for scene and crash
	/// reports. Members marked [DontDump] are skipped, and an object met a second time is named
	/// but not written again, so cycles end.
	/// </summary>
	public static class ObjectDumper {
		/// <summary>
		/// recursionLevel is how many levels of member objects are opened below element,
		/// indentLevel the spaces each level is indented by, and charLimit how many objects are
		/// dumped: once that many have been opened the rest are only named, and a longer collection
		/// is cut to that many items, followed by "...". Texts and numbers are written whole;
		/// other objects as {TypeName}.
		/// </summary>
		public static string Dump(object element, int recursionLevel, int indentLevel, int charLimit) {
			var sb = new StringBuilder();
			var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
			sb.AppendLine(ValueText(element));
			DumpMembers(sb, element, 1, recursionLevel, indentLevel, charLimit, seen);
			return sb.ToString();
		}

		static void DumpMembers(StringBuilder sb, object element, int level, int recursionLevel, int indentLevel, int charLimit, HashSet<object> seen) {
			if (element == null || IsSimple(element.GetType()) || level > recursionLevel || seen.Count >= charLimit)
				return;
			if (!seen.Add(element)) {
				sb.Append(' ', level * indentLevel).AppendLine("(already dumped)");
				return;
			}
			var indent = new string(' ', level * indentLevel);

			var enumerable = element as IEnumerable;
			if (enumerable != null) {
				int i = 0;
				foreach (var item in enumerable) {
					if (i >= charLimit) {
						sb.Append(indent).AppendLine("...");
						break;
					}
					sb.Append(indent).Append('[').Append(i).Append("]: ").AppendLine(ValueText(item));
					DumpMembers(sb, item, level + 1, recursionLevel, indentLevel, charLimit, seen);
					i++;
				}
				return;
			}

			foreach (var member in element.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance)) {
				var field = member as FieldInfo;
				var property = member as PropertyInfo;
				if (field == null && (property == null || !property.CanRead || property.GetIndexParameters().Length > 0))
					continue;
				if (member.IsDefined(typeof(DontDumpAttribute), true))
					continue;
				object value;
				try {
					value = field != null ? field.GetValue(element) : property.GetValue(element, null);
				} catch (Exception e) {
					sb.Append(indent).Append(member.Name).Append(": <").Append(e.GetType().Name).AppendLine(">");
					continue;
				}
				sb.Append(indent).Append(member.Name).Append(": ").AppendLine(ValueText(value));
				DumpMembers(sb, value, level + 1, recursionLevel, indentLevel, charLimit, seen);
			}
		}

		static bool IsSimple(Type type) {
			return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
				|| type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan);
		}

		static string ValueText(object value) {
			if (value == null)
				return "null";
			if (!IsSimple(value.GetType()))
				return "{" + value.GetType().Name + "}";
			return value is string ? "\"" + value + "\"" : value.ToString();
		}
	}
}
