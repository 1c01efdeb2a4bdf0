// Stand-in for the game's embedded LitJson JsonMapper: passes through to the NuGet LitJson, adding [JsonIgnore] to ToJson.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LitJson;

namespace LitJson_UnsafeDoNotReferenceDirectly
{
	public static class JsonMapper
	{
		static readonly HashSet<Assembly> scannedAssemblies = new HashSet<Assembly>();
		static readonly Dictionary<Type, MemberInfo[]> exportedMembers = new Dictionary<Type, MemberInfo[]>();

		public static string ToJson(object obj)
		{
			RegisterExportersForIgnoringTypes();
			return LitJson.JsonMapper.ToJson(obj);
		}

		public static T ToObject<T>(string json)
		{
			return LitJson.JsonMapper.ToObject<T>(json);
		}

		/// LitJson writes every public field and readable property (static ones too). A type that marks
		/// some with [JsonIgnore] gets an exporter writing the rest; types are found in this assembly and
		/// each loaded one that references it.
		static void RegisterExportersForIgnoringTypes()
		{
			lock (scannedAssemblies) {
				var thisAssembly = typeof(JsonIgnoreAttribute).Assembly;
				foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
					if (!scannedAssemblies.Add(assembly)) continue;
					if (assembly != thisAssembly && !assembly.GetReferencedAssemblies().Any(a => a.Name == thisAssembly.GetName().Name)) continue;
					foreach (var type in assembly.GetTypes()) {
						if (type.IsGenericTypeDefinition || !AllMembers(type).Any(m => m.IsDefined(typeof(JsonIgnoreAttribute), true))) continue;
						exportedMembers[type] = AllMembers(type).Where(m => !m.IsDefined(typeof(JsonIgnoreAttribute), true)).ToArray();
						typeof(JsonMapper).GetMethod("RegisterExporter", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(type).Invoke(null, null);
					}
				}
			}
		}

		static IEnumerable<MemberInfo> AllMembers(Type type)
		{
			var properties = type.GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0);
			return properties.Cast<MemberInfo>().Concat(type.GetFields());
		}

		static void RegisterExporter<T>()
		{
			LitJson.JsonMapper.RegisterExporter<T>(WriteObject);
		}

		static void WriteObject<T>(T obj, JsonWriter writer)
		{
			writer.WriteObjectStart();
			foreach (var member in exportedMembers[typeof(T)]) {
				writer.WritePropertyName(member.Name);
				var value = member is FieldInfo field ? field.GetValue(obj) : ((PropertyInfo)member).GetValue(obj);
				LitJson.JsonMapper.ToJson(value, writer);
			}
			writer.WriteObjectEnd();
		}
	}
}
