using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace WCFRestHelpGenerator.Generator
{
	/// <summary>
	/// Builds sample instances. It tries premade objects first, then random values for primitives
	/// and strings, then constructed objects whose empty members are filled.
	/// </summary>
	public class ExampleObjectCreator : IExampleObjectCreator
	{
		private IPreMadeObjectFinder PreMadeFinder { get; }

		private HashSet<Type> TypesBeingFilled { get; } = new HashSet<Type>();

		public ExampleObjectCreator(IPreMadeObjectFinder preMadeObjectsFinder)
		{
			PreMadeFinder = preMadeObjectsFinder;
		}

		public object CreateInstanceOfType(Type type)
		{
			var result = PreMadeFinder.FindInstanceIfAvailable(type);
			var instance = result.Instance;
			if (instance == null)
			{
				instance = CreateNewInstanceFromScratch(type);
			}
			// Non-final premade objects are filled too, so a partial template gets its empty
			// members populated. An object of a type already being filled, such as a parent node
			// reference, is left as made, so filling does not recurse without end.
			if (!result.IsFinal && TypesBeingFilled.Add(type))
			{
				try
				{
					FillInstance(instance);
				}
				finally
				{
					TypesBeingFilled.Remove(type);
				}
			}

			return instance;
		}

		private object CreateNewInstanceFromScratch(Type type)
		{
			object instance;
			if (type.IsArray)
			{
				// An array has no Add method, so its two items are made up front.
				var array = Array.CreateInstance(type.GetElementType(), 2);
				for (int i = 0; i < array.Length; i++)
				{
					array.SetValue(CreateInstanceOfType(type.GetElementType()), i);
				}
				return array;
			}
			if (IsCollectionType(type))
			{
				var collection = Activator.CreateInstance(type);
				// New collections get two items.
				AddMembersToCollection(collection, 2);
				return collection;
			}
			else
			{

				instance = ShouldCreateObjectEarly(type);
				if (instance != null)
				{
					return instance;
				}

				else if (type.GetConstructor(Type.EmptyTypes) == null)
				{
					// With no parameterless constructor, the object is made without running any
					// constructor, so every field starts at its default.
					instance = FormatterServices.GetUninitializedObject(type);
				}
				else
				{
					instance = GenFu.GenFu.New(type);
				}
				return instance;
			}

		}

		private object ShouldCreateObjectEarly(Type type)
		{
			if (type == typeof(sbyte))
			{
				// Next(300) yields a value from 0 to 299 before the cast.
				return (sbyte)GenFu.GenFu.Random.Next(300);
			}
			else if (type == typeof(short))
			{
				return (short)GenFu.GenFu.Random.Next(300);
			}
			else if (type == typeof(int))
			{
				return GenFu.GenFu.Random.Next(300);
			}
			else if (type == typeof(long))
			{
				return (long)GenFu.GenFu.Random.Next(300);
			}
			else if (type == typeof(byte))
			{

				// Next(200) yields 0 to 199, which fits in a byte.
				return (byte)GenFu.GenFu.Random.Next(200);
			}
			else if (type == typeof(ushort))
			{
				return (ushort)GenFu.GenFu.Random.Next(300);
			}
			else if (type == typeof(uint))
			{
				return (uint)GenFu.GenFu.Random.Next(300);
			}
			else if (type == typeof(ulong))
			{
				return (ulong)GenFu.GenFu.Random.Next(300);
			}
			else if (type == typeof(float))
			{
				// The value ranges from 0 to just under 1000.
				return (float)GenFu.GenFu.Random.NextDouble() * 1000;
			}
			else if (type == typeof(double))
			{
				return GenFu.GenFu.Random.NextDouble() * 1000;
			}
			else if (type == typeof(decimal))
			{
				return (decimal)GenFu.GenFu.Random.NextDouble() * 1000;
			}
			else if (type == typeof(char))
			{
				// Adding 0 to 24 to 65 gives the letters 'A' through 'Y'.
				return (char)(65 + GenFu.GenFu.Random.Next(25));
			}
			else if (type == typeof(bool))
			{
				return GenFu.GenFu.Random.NextDouble() > 0.5;
			}
			else if (type == typeof(string))
			{
				return CreateRandomString();
			}
			else if (type == typeof(DateTime))
			{
				// Uses the current time so the sample is not the default date.
				return DateTime.Now;
			}
			else if (type == typeof(Stream))
			{
				return new MemoryStream();
			}

			return null;
		}

		/// <summary>
		/// Sets all the public properties of <paramref name="instance"/> using <see cref="SetPropertyIfEmpty(object, PropertyInfo)"/>
		/// </summary>
		public void FillInstance(object instance)
		{
			// Only public properties and fields are visited.
			var members = instance.GetType().GetMembers().Where(x =>
					x as PropertyInfo != null || x as FieldInfo != null);
			foreach (var member in members)
			{
				var prop = member as PropertyInfo;
				var field = member as FieldInfo;

				if (prop != null)
				{
					SetPropertyIfEmpty(instance, prop);
					if (IsCollectionType(prop.PropertyType))
					{
						// A collection member is topped up to two items, counting any it already
						// holds.
						AddMembersToCollection(prop.GetValue(instance), 2);
					}
				}
				else if (field != null)
				{
					if (IsCollectionType(field.FieldType))
					{
						AddMembersToCollection(field.GetValue(instance), 2);
					}
				}
				
			}
		}

		/// <summary>
		/// Sets the <param name="instance"></param> property <param name="prop"></param> if there's not already a value set.
		/// </summary>
		public void SetPropertyIfEmpty(object instance, PropertyInfo prop)
		{
			var setter = prop.GetSetMethod(true);
			// A public getter is required, but the setter may be non-public.
			if (prop.GetGetMethod(false) != null && setter != null)
			{
				// Any failure leaves the property as it was.
				try
				{
					var current = prop.GetValue(instance);
					// A boxed DateTime is never null, so it is always regenerated. Otherwise it
					// would keep its default value.
					if (current != null && !(current is DateTime))
					{
						return;
					}
					var value = CreateInstanceOfType(prop.PropertyType);
					setter.Invoke(instance, new object[] {value});
				}
				catch (Exception)
				{ }
			}
		}

		/// <summary>
		/// Creates a pseudorandom GUID with 8 characters
		/// </summary>
		public string CreateRandomString()
		{
			// The first 8 GUID characters contain no hyphen, because the first hyphen is at index
			// 8. The result is therefore 8 hex characters.
			return Guid.NewGuid().ToString().Substring(0, 8).Replace("-", "");
		}
		private void AddMembersToCollection(object instance, int numberOfItems)
		{
			// A member left null, such as an unset field, has no items to add to.
			if (instance == null)
			{
				return;
			}
			var type = instance.GetType();
			var isDictionary = IsDictionary(type);
			var expectedContainedTypesCount = isDictionary ? 2 : 1;
			// Looks for an Add method taking one argument, or two for dictionaries.
			var method = (from m in type.GetMethods()
						  where m.Name == "Add" && m.GetParameters().Count() == expectedContainedTypesCount
						  select m).FirstOrDefault();
		
			var prop = (from x in type.GetProperties()
						where x.Name == "Count"
						select x).FirstOrDefault();
			// Types with no public Add method or no Count property, such as a dictionary's Keys and
			// Values, and non-generic collections, which name no item type, are left unchanged.
			if (method == null || prop == null)
			{
				return;
			}
			int existingArrSize = (int)prop.GetValue(instance);
			var containedTypes = GetGenericArguments(type);
			if (containedTypes.Length == 0)
			{
				return;
			}
			if (containedTypes.Length != expectedContainedTypesCount)
			{
				throw new ArgumentNullException("collection contains " + containedTypes.Length + " types, expected " +
												expectedContainedTypesCount);
			}

			// For dictionaries we have to verify no key duplications!
			var existingKeys = new List<object>();

			int j = 0;
			// Adds items until the count reaches numberOfItems. For example, with 1 existing item
			// and a target of 2, one item is added. A failed Add does not count and is tried
			// again.
			while (j + existingArrSize < numberOfItems)
			{
				object key = null;
				if (isDictionary)
				{
					key = CreateInstanceOfType(containedTypes.First());
				}

				// Keys already tried are skipped. An Add rejected by the collection is caught, and the
				// loop tries a new key.
				if (!isDictionary || !existingKeys.Any(x => Equals(x, key)))
				{
					existingKeys.Add(key);
					var value = CreateInstanceOfType(containedTypes.Last());
					var paramValues = isDictionary ? new[] { key, value } : new[] { value };
					try
					{
						method.Invoke(instance, paramValues);
						j++;
					}
					catch (Exception)
					{ }
				}
				else
				{
					// A repeated key ends the filling: a key type whose sample is always the same,
					// such as an enum or a struct, would repeat it for ever.
					break;
				}
			}
		}

		private Type[] GetGenericArguments(Type type)
		{
			if (!type.IsGenericType)
			{
				// Walks up the base types until a generic type is found. For example, a class
				// derived from List<int> yields int, and an ArrayList reaches object, which has none.
				return type.BaseType == null ? Type.EmptyTypes : GetGenericArguments(type.BaseType);
			}

			return type.GetGenericArguments();
		}

		private bool IsCollectionType(Type type)
		{
			// Matches by name against the non-generic ICollection and IDictionary interfaces.
			return type.GetInterface("ICollection") != null;
		}

		private bool IsDictionary(Type type)
		{
			return type.GetInterface("IDictionary") != null;
		}
	}
}
