/*
 * Wraps an interaction description with a priority and a selection flag that report their own
 * changes, and turns a set of these into type-and-priority pairs.
 */
using Mint.OpticalSystem;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace Garlic
{
	public class BasicInteractionWithPriority : BasicInteractionInfo, INotifyPropertyChanged
	{
		int priority;
		public int Priority
		{
			get => priority;
			set
			{
				// Returning early on an equal value means OnPropertyChanged runs only on a real
				// change, so listeners are not notified when nothing changed.
				if (priority == value) return;
				priority = value;
				OnPropertyChanged();
			}
		}

		bool isSelected;
		public bool IsSelected
		{
			get => isSelected;
			set
			{
				if (isSelected == value) return;
				isSelected = value;
				OnPropertyChanged();
			}
		}

		public BasicInteractionWithPriority() { }
		/// <summary>
		/// Copies six descriptive properties from the source. Priority starts at zero and
		/// IsSelected starts false.
		/// </summary>
		public BasicInteractionWithPriority(BasicInteractionInfo copyDataFrom)
		{
			Type = copyDataFrom.Type;
			Description = copyDataFrom.Description;
			OutputRange = copyDataFrom.OutputRange;
			CanMeasureBackground = copyDataFrom.CanMeasureBackground;
			BaseType = copyDataFrom.BaseType;
			IsForIndirectUseOnly = copyDataFrom.IsForIndirectUseOnly;
		}

		/// <summary>
		/// The text form is the object's JSON serialization.
		/// </summary>
		public override string ToString() => JsonConvert.SerializeObject(this);

    }

	public static class BasicInteractionWithPriorityExtensions
	{
		public static IEnumerable<InteractionPriority> ToInteractionPriority(this IEnumerable<BasicInteractionWithPriority> interactions)
		{
			// Select is deferred, so new objects are built on each enumeration. Only Type and
			// Priority are carried over, and IsSelected is dropped.
			return interactions.Select(x => new InteractionPriority() { Type = x.Type, Priority = x.Priority });
		}
	}

}
