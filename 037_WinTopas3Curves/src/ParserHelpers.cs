/*
 * Converts between doubles and attribute text. Writing uses the invariant culture, while reading
 * also accepts fractions and either decimal separator.
 */
using System;
using System.Text;

namespace WinTopas3Curves
{
	class ParserHelpers
	{
		public static string FloatToString(double value)
		{
			return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		public static double StringToFloat(string value)
		{
			if (value == null)
				return 0;

			int slashIndex = value.IndexOf('/');

			if (slashIndex >= 0)
			{
				// Example: "1/4" gives 1 / 4 = 0.25. Only the first slash splits the text, and a
				// zero denominator yields infinity or NaN.
				return StringToFloat(value.Substring(0, slashIndex)) / StringToFloat(value.Substring(slashIndex + 1, value.Length - slashIndex - 1));
			}
			else
			{
				double retVal;

				// Tries the current culture first, then with dots turned into commas, then with
				// commas turned into dots; if all three fail, TryParse leaves retVal at 0.
				if (!double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out retVal))
					if (!double.TryParse(StringReplace(value, ".", ","), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out retVal))
						double.TryParse(StringReplace(value, ",", "."), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out retVal);

				return retVal;
			}
		}

		/// <summary>
		/// Replaces every occurrence of find, scanning left to right without overlapping matches.
		/// </summary>
		private static string StringReplace(string content, string find, string replace)
		{
			int findLength = find.Length;

			StringBuilder temp = new StringBuilder();
			string tempContent = content;
			int findPosition;

			while ((findPosition = tempContent.IndexOf(find, 0)) >= 0)
			{
				temp.Append(tempContent.Substring(0, findPosition));
				temp.Append(replace);
				tempContent = tempContent.Substring(findPosition + findLength, tempContent.Length - (findPosition + findLength));
			}

			temp.Append(tempContent);

			return temp.ToString();
		}
	}
}
