/*
 * Lists the methods of a type. For an interface, the methods of its inherited interfaces are
 * added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace WCFRestHelpGenerator.Extensions
{
	public static class ReflectionExtensions
	{
		public static IEnumerable<MethodInfo> GetPublicMethods(this Type type)
		{
			if (type.IsInterface)
			{
				return new Type[] { type }.Concat(type.GetInterfaces()).SelectMany(i => i.GetMethods());
			}

			return type.GetMethods();
		}
	}
}
