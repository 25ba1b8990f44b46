/*
 * A validation attribute that always passes; it marks a property for change tracking without
 * adding a rule.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace PelsaVik.Client.Common.Validation
{
	[AttributeUsage(AttributeTargets.Property)]
	public class ChangeTrackedPropertyAttribute : ValidationAttribute
	{
		public override bool IsValid(object value)
		{
			return true;
		}

	}
}
