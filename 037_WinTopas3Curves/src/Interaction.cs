/*
 * Holds one interaction of an optical device: an inclusive output-wavelength range, a curve from
 * output wavelength to input wavelength, and motor position curves keyed by motor index. Parse
 * moves an XmlReader forward to an Interaction element and hands each known child element to a
 * helper reader that fills in the new instance. Save writes the same element layout back, so the
 * reader and writer must stay in step. At run time, GetInputWavelength and GetMotorPositionValues
 * evaluate the stored curves through Point.CalculateValue, which needs points sorted by Output.
 */
using System.Collections;
using System.Xml;

namespace WinTopas3Curves
{
  public class Interaction
  {

    /// <summary>
    /// Keyed by MotorIndex, so a second position for the same motor replaces the first; enumeration
    /// order follows the hashtable, not insertion order.
    /// </summary>
    private readonly Hashtable _motorPositionsHashtable;

    #region Properties

    public string Type { get; private set; }

    public OutputRange OutputRange { get; set; }

    /// <summary>
    /// A live view over the hashtable values rather than a snapshot, so it reflects later adds and
    /// clears.
    /// </summary>
    public System.Collections.ICollection MotorPositions { get { return _motorPositionsHashtable.Values; } }

    public Point[] InputPoints { get; private set; }

    public string InfoWhenSelected { get; set; }

    #endregion

    #region Constructors

    public Interaction(string type)
    {
      Type = type;
      _motorPositionsHashtable = new Hashtable(); 
    }

    #endregion

    #region Interface

    public void AddMotorPosition(MotorPosition motorPosition)
    {
      // Uses indexer assignment instead of Add, so a duplicate MotorIndex overwrites the old entry
      // rather than throwing.
      _motorPositionsHashtable[motorPosition.MotorIndex] = motorPosition;
    }

    public MotorPosition GetMotorPosition(int motorIndex)
    {
      // An unknown index gives null, because the hashtable returns null and the as cast passes it
      // through.
      return _motorPositionsHashtable[motorIndex] as MotorPosition;
    }

    public void ClearMotorPositions()
    {
      _motorPositionsHashtable.Clear();
    }

    public void SetInputPoints(Point[] points, bool isSorted)
    {
      // Sorts the caller's array in place by Output; curve evaluation depends on ascending order.
      if (!isSorted)
        SortingHelpers.QuickSort(points);

      InputPoints = points;
    }

    public double GetInputWavelength(double outputWavelength)
    {
      // With no points, or a wavelength outside the first-to-last Output span, this yields 0.
      return Point.CalculateValue(outputWavelength, InputPoints);
    }

    public MotorPositionValue[] GetMotorPositionValues(double outputWavelength)
    {
      // Produces one entry per stored motor, in hashtable order, with each motor's Offset already
      // added.
      MotorPositionValue[] retVals = new MotorPositionValue[_motorPositionsHashtable.Count];

      int counter = 0;

      foreach (MotorPosition motorPosition in _motorPositionsHashtable.Values)
      {
        retVals[counter] = new MotorPositionValue { MotorIndex = motorPosition.MotorIndex, Value = motorPosition.CalculateValue(outputWavelength, true) };
        counter++;
      }

      return retVals;
    }

    #endregion

    #region Serialization

    public static Interaction Parse(XmlReader reader)
    {
      Interaction newInteraction = null;

      // Skips nodes until the reader is on an Interaction start tag or the input ends; in the
      // second case null is returned.
      while ((reader.NodeType != XmlNodeType.Element || reader.Name != "Interaction") && reader.Read())
        ;

      if (reader.NodeType == XmlNodeType.Element && reader.Name == "Interaction")
      {
        newInteraction = new Interaction(reader.GetAttribute("Type"));

        // The reader is still on the Interaction start tag, so the loop below sees that tag first,
        // matches none of its branches, and moves on.
        ReadInteractionElement(newInteraction, reader);
      }

      return newInteraction;
    }

    #endregion

    #region Internal Parsers

    private static void ReadInteractionElement(Interaction interaction, XmlReader reader)
    {
      do
      {
        if (reader.NodeType == XmlNodeType.Element && reader.Name == "OutputRange")
        {
          interaction.OutputRange = OutputRange.Parse(reader);
        }
        else if (reader.NodeType == XmlNodeType.Element && reader.Name == "InfoWhenSelected")
        {
          ReadInforWhenSelectedElement(interaction, reader);
        }
        else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Input")
        {
          ReadInputElement(interaction, reader);
        }
        else if (reader.NodeType == XmlNodeType.Element && reader.Name == "MotorPositions")
        {
          ReadMotorPositionsElement(interaction, reader);
        }
        else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Interaction")
        {
          // Stops on this interaction's end tag, so the caller's loop resumes after it and does
          // not read into the next interaction.
          break;
        }
      }
      while (reader.Read());
    }

    private static void ReadInforWhenSelectedElement(Interaction interaction, XmlReader reader)
    {
      while ((reader.NodeType != XmlNodeType.Element || reader.Name != "InfoWhenSelected") && reader.Read())
        ;

      if (reader.NodeType == XmlNodeType.Element && reader.Name == "InfoWhenSelected")
        interaction.InfoWhenSelected = reader.ReadString();
    }

    private static void ReadInputElement(Interaction interaction, XmlReader reader)
    {
      while ((reader.NodeType != XmlNodeType.Element || reader.Name != "Points") && reader.Read())
        ;

      if (reader.NodeType != XmlNodeType.Element || reader.Name != "Points")
        return;

      Point[] points = Point.ParseCollection(reader);

      // Passes isSorted as true because ParseCollection has already sorted by default.
      interaction.SetInputPoints(points, true);
    }

    private static void ReadMotorPositionsElement(Interaction interaction, XmlReader reader)
    {
      do
      {
        if (reader.NodeType == XmlNodeType.Element && reader.Name == "MotorPosition")
        {
          MotorPosition newMotorPosition = MotorPosition.Parse(reader);

          // Each MotorPosition child is stored by its MotorIndex, so if an index repeats, the last
          // one read wins.
          interaction.AddMotorPosition(newMotorPosition);
        }
        else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "MotorPositions")
        {
          break;
        }
      }
      while (reader.Read());
    }

    #endregion

    #region Write

    public void Save(XmlWriter writer)
    {
      writer.WriteStartElement("Interaction");
      writer.WriteAttributeString("Type", Type);

      // InfoWhenSelected is optional: a null value writes no element, and the reader leaves the
      // property null when the element is absent.
      if (InfoWhenSelected != null)
        writer.WriteElementString("InfoWhenSelected", InfoWhenSelected);

      // Save dereferences OutputRange and InputPoints, so both must be set before it is called.
      OutputRange.Save(writer);

      // InputPoints
      writer.WriteStartElement("Input");

      // Input wraps a Points element, which is the element ReadInputElement searches for.
      writer.WriteStartElement("Points");

      foreach (Point point in InputPoints)
        point.Save(writer);

      writer.WriteEndElement();

      writer.WriteEndElement();

      // MotorPositions
      writer.WriteStartElement("MotorPositions");

      // Written in hashtable order; reading keys them by MotorIndex again, so the order in the
      // file does not matter.
      foreach (MotorPosition motorPosition in _motorPositionsHashtable.Values)
        motorPosition.Save(writer);

      writer.WriteEndElement();

      writer.WriteEndElement();
    }

    #endregion
  }
}
