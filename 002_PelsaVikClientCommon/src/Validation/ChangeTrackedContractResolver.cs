/*
 * A Json.NET contract resolver that limits serialized output to members marked with a
 * ValidationAttribute, for change-tracking snapshots.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PelsaVik.Client.Common.Validation
{
	public class ChangeTrackedContractResolver : DefaultContractResolver
	{
		protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
		{
			JsonProperty p = base.CreateProperty(member, memberSerialization);
			// Un-ignoring first means JsonIgnore has no effect. ShouldSerialize then keeps only
			// members with a ValidationAttribute, inherited ones included.
			p.Ignored = false;
			p.ShouldSerialize = obj => ShouldChangeTrack(member);
			return p;
		}

		private bool ShouldChangeTrack(System.Reflection.MemberInfo property)
		{
			return property.GetCustomAttributes<ValidationAttribute>(true).Any();
		}
	}
}
