/*
 * Collects candidate positions per motor from several optical devices and resolves them into one
 * value per motor. Each motor maps to an inner hashtable keyed by device index, so a later include
 * for the same motor and device replaces the earlier one. GetPositions applies a motor's entries
 * in ascending device-index order: an additive entry adds to the running value, and any other
 * entry overwrites it.
 */
using System;
using System.Collections;

namespace WinTopas3Curves
{
	public class MotorPositionsSolver
	{
		// Key = motor index, Value = Hashtable of positions keyed by optical device index
		private readonly Hashtable _motorsTable;

		public MotorPositionsSolver()
		{
			_motorsTable = new Hashtable();
		}

		public MotorPositionValue[] GetPositions()
		{
			MotorPositionValue[] retValues = new MotorPositionValue[_motorsTable.Count];

			int counter = 0;

			foreach (int motorIndex in _motorsTable.Keys)
			{
				Hashtable positionHash =(Hashtable)_motorsTable[motorIndex];

				// Example: neutral 5 at index −1000, then device 0 gives 10 (None) and device 1
				// gives 2 (Additive), producing 5 → 10 → 12.
				retValues[counter] = new MotorPositionValue { MotorIndex = motorIndex, Value = 0 };

				PositionDataHolder[] holderArray = new PositionDataHolder[positionHash.Values.Count];

				positionHash.Values.CopyTo(holderArray, 0);

				// Sorting by device index fixes the order in which entries are applied, which
				// hashtable enumeration alone would not.
				SortingHelpers.QuickSort(holderArray);

				foreach (PositionDataHolder position in holderArray)
				{
					if (position.ConflictOption == PositionConflictOption.Additive)
						retValues[counter].Value += position.Position;
					else
						retValues[counter].Value = position.Position;
				}

				counter++;
			}

			return retValues;
		}

		/// <summary>
		/// Neutral entries use None, so the first interaction position for that motor replaces them
		/// unless that position is additive.
		/// </summary>
		public void IncludeNeutralPosition(int motorIndex, int opticalDeviceIndex, double value)
		{
			// shift the index so that neutral positions are applied before any interaction position
			IncludePosition(motorIndex, opticalDeviceIndex - 1000, value, PositionConflictOption.None);
		}

		public void IncludePosition(int motorIndex, int opticalDeviceIndex, double position, PositionConflictOption option)
		{
			if (_motorsTable[motorIndex] == null)
			{
				Hashtable positionHash = new Hashtable();
				positionHash[opticalDeviceIndex] = new PositionDataHolder(position, opticalDeviceIndex, option);

				_motorsTable[motorIndex] = positionHash;
			}
			else
				((Hashtable)_motorsTable[motorIndex])[opticalDeviceIndex] = new PositionDataHolder(position, opticalDeviceIndex, option);
		}

		#region PositionDataHolder

		private class PositionDataHolder : IComparable
		{
			private int OpticalDeviceIndex { get; set; }

			public double Position { get; private set; }
			public PositionConflictOption ConflictOption { get; private set; }

			public PositionDataHolder(double position, int opticalDeviceIndex, PositionConflictOption conflictOption)
			{
				Position = position;
				ConflictOption = conflictOption;

				OpticalDeviceIndex = opticalDeviceIndex;
			}

			public int CompareTo(object obj)
			{
				if (obj == null) return 1;

				// Subtraction gives ascending order by device index; the cast throws if obj is not
				// a PositionDataHolder.
				return OpticalDeviceIndex - ((PositionDataHolder)obj).OpticalDeviceIndex;
			}
		}

		#endregion 
	}
}
