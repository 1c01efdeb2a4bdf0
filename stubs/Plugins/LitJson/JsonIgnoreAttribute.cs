// Stand-in for the embedded LitJson's [JsonIgnore]: JsonMapper.ToJson leaves out the field or property it marks.
using System;

namespace LitJson_UnsafeDoNotReferenceDirectly
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public sealed class JsonIgnoreAttribute : Attribute
	{
	}
}
