/*
 * Describes one optical device: its index, title and description, neutral motor positions keyed by
 * motor index, and interactions keyed by type string. Parse checks that the major part of the
 * Version attribute matches ParserVersion, then reads the Meta, NeutralPositions and Interactions
 * children with nested loops, each stopping at its own end tag. Save writes the same layout
 * stamped with the parser's version. CanSetOutput lists the interaction types whose range covers a
 * wavelength, and OpticalSystem combines these lists across devices.
 */
using System;
using System.Collections;
using System.Xml;

namespace WinTopas3Curves
{
	public class OpticalDevice
	{
		/// <summary>
		/// Written as the Version attribute on save; on parse, only the part before the first dot
		/// has to match.
		/// </summary>
		public const string ParserVersion = "1.0.3";

		#region Properties

		public int Index { get; private set; }
		
		public string Title { get; set; }
		
		public string Description { get; set; }

		// Key = Neutral motor index
		private readonly Hashtable _neautralPositionsHashtable;
		/// <summary>
		/// These collections are views over hashtable values, not copies, so they change with later
		/// adds and clears and have no insertion order.
		/// </summary>
		public ICollection NeutralPositions { get { return _neautralPositionsHashtable.Values; } }

		// Key = Interaction Type
		private readonly Hashtable _interactionsHashtable;
		public ICollection Interactions { get { return _interactionsHashtable.Values; } }

		#endregion

		#region Constructors

		public OpticalDevice(int index)
		{
			Index = index;
			_neautralPositionsHashtable = new Hashtable();
			_interactionsHashtable = new Hashtable();
		}

		#endregion

		#region Interface

		public void AddNeutralPosition(NeutralPosition neutralPosition)
		{
			// Replaces any existing entry with the same MotorIndex.
			_neautralPositionsHashtable[neutralPosition.MotorIndex] = neutralPosition;
		}

		public NeutralPosition GetNeutralPosition(int motorIndex)
		{
			return _neautralPositionsHashtable[motorIndex] as NeutralPosition;
		}

		public void ClearNeutralPositions()
		{
			_neautralPositionsHashtable.Clear();
		}

		public void AddInteraction(Interaction interaction)
		{
			// Keyed by Type, so a second interaction with the same type string replaces the first.
			_interactionsHashtable[interaction.Type] = interaction;
		}

		public void ClearInteractions()
		{
			_interactionsHashtable.Clear();
		}

		public Interaction GetInteraction(string interactionType)
		{
			// Returns null for an unknown type, and OpticalSystem reports that as an error.
			return _interactionsHashtable[interactionType] as Interaction;
		}

		public string[] CanSetOutput(double outputWavelength)
		{
			ArrayList matchingInteractionsArray = new ArrayList();

			foreach (Interaction interaction in _interactionsHashtable.Values)
			{
				// Both ends of the range are inclusive, so a wavelength exactly equal to From or
				// To matches.
				if (interaction.OutputRange.IsInRange(outputWavelength))
					matchingInteractionsArray.Add(interaction.Type);
			}

			// Returns an empty array, not null, when nothing matches.
			return matchingInteractionsArray.ToArray(typeof(string)) as string[];
		}

		#endregion

		#region Serialization

		public static OpticalDevice Parse(XmlReader reader)
		{
			OpticalDevice newOpticalDevice = null;

			while ((reader.NodeType != XmlNodeType.Element || reader.Name != "OpticalDevice") && reader.Read())
				;

			if (reader.NodeType == XmlNodeType.Element && reader.Name == "OpticalDevice")
			{
            string version = reader.GetAttribute("Version");

            // A missing Version fails the whole parse with an exception rather than returning
            // null.
            if (version == null)
              throw new Exception("Version not defined");

            // Example: a file version "1.2.0" against "1.0.3" gives major "1" on both sides and
            // parses; a file version "2.0" throws.
            string readMajorVersion = version.Split('.')[0];
            string parserMajorVersion = ParserVersion.Split('.')[0];

				if (readMajorVersion != parserMajorVersion)
					throw new Exception("Major version does not match");

				// create a new optical device
				newOpticalDevice = new OpticalDevice(int.Parse(reader.GetAttribute("DeviceIndex")));

				ReadOpticalDeviceElement(newOpticalDevice, reader);
			}

			return newOpticalDevice;
		}

		#endregion

		#region Internal Parsers

		private static void ReadOpticalDeviceElement(OpticalDevice opticalDevice, XmlReader reader)
		{
			do
			{
				if (reader.NodeType == XmlNodeType.Element && reader.Name == "Meta")
				{
					ReadMetaElement(opticalDevice, reader);
				}
				else if (reader.NodeType == XmlNodeType.Element && reader.Name == "NeutralPositions" && !reader.IsEmptyElement)
				{
					ReadNeutralPositionsElement(opticalDevice, reader);
				}
				else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Interactions" && !reader.IsEmptyElement)
				{
					ReadInteractionsElement(opticalDevice, reader);
				}
				else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "OpticalDevice")
				{
					break;
				}

			} while (reader.Read());
		}

		private static void ReadMetaElement(OpticalDevice opticalDevice, XmlReader reader)
		{
			do
			{
				if (reader.NodeType == XmlNodeType.Element && reader.Name == "Title")
				{
					// Title and Description take the element's text content.
					opticalDevice.Title = reader.ReadString();
				}
				else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Description")
				{
					opticalDevice.Description = reader.ReadString();
				}
				else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Meta")
				{
					break;
				}
			} while (reader.Read());
		}

		private static void ReadNeutralPositionsElement(OpticalDevice opticalDevice, XmlReader reader)
		{
			do
			{
				if (reader.NodeType == XmlNodeType.Element && reader.Name == "NeutralPosition")
				{
					NeutralPosition neutralPosition = NeutralPosition.Parse(reader);

					opticalDevice.AddNeutralPosition(neutralPosition);
				}
				else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "NeutralPositions")
				{
					break;
				}
			} while (reader.Read());
		}

		private static void ReadInteractionsElement(OpticalDevice opticalDevice, XmlReader reader)
		{
			do
			{
				if (reader.NodeType == XmlNodeType.Element && reader.Name == "Interaction")
				{
					// Interaction.Parse starts on this tag, reads this one interaction, and
					// returns at its end tag.
					Interaction interaction = Interaction.Parse(reader);

					opticalDevice.AddInteraction(interaction);
				}
				else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Interactions")
				{
					break;
				}

			} while (reader.Read());
		}

		#endregion

		#region Write

		public void Save(XmlWriter writer)
		{
			writer.WriteStartElement("OpticalDevice");
			// Always writes the current ParserVersion, whatever version was read.
			writer.WriteAttributeString("Version", ParserVersion);
			writer.WriteAttributeString("DeviceIndex", Index.ToString());

			writer.WriteStartElement("Meta");
			writer.WriteElementString("Title", Title);
			writer.WriteElementString("Description", Description);
			writer.WriteEndElement();

			// NeutralPositions
			writer.WriteStartElement("NeutralPositions");

			foreach (NeutralPosition neutralPosition in _neautralPositionsHashtable.Values)
				neutralPosition.Save(writer);

			writer.WriteEndElement();

			// Interactions
			writer.WriteStartElement("Interactions");

			foreach (Interaction interaction in _interactionsHashtable.Values)
				interaction.Save(writer);

			writer.WriteEndElement();

			writer.WriteEndElement();
		}

		#endregion
	}
}
