/*
 * Reads the attributes of one kind declared on a type itself, ignoring inherited ones, either as a
 * lazy sequence or as a single first match.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;

namespace LLEAPSimulatorUpdateService.Framework {
	public static class TypeExtensions {
		public static T GetAttribute<T>(this Type typeWithAttributes) where T : Attribute {
			// Gives null when the type declares no T.
			return typeWithAttributes.GetAttributes<T>().FirstOrDefault();
		}

		public static IEnumerable<T> GetAttributes<T>(this Type typeWithAttributes) where T : Attribute {
			var attributes = Attribute.GetCustomAttributes(typeWithAttributes, typeof(T), false);

			if(attributes == null || attributes.Length == 0)
				yield break;
			foreach(T attribute in attributes)
				yield return attribute;
		}
	}
}
