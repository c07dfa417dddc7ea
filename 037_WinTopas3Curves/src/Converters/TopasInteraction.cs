/*
 * Defines interaction codes, numbered 0 to 15 in order except DF, which is pinned to 90. A helper
 * turns a dash-separated string into a list of these codes.
 */
using System;
using static WinTopas3Curves.Converters.TopasInteraction;
using System.Collections.Generic;
using System.Linq;
using static System.Linq.Enumerable;

namespace WinTopas3Curves.Converters
{
    public enum TopasInteraction
    {
        NON,
        SIG,
        IDL,
        SH,
        SF,
        DFG,
        DF1,
        DF2,
        DFP,
        DFP1,
        DFP2,
        DFP3,
        DFP4,
        TH,
        DFM,
        WS,
        DF = 90
    }
    public static class TopasInteractionHelper
    {
        public static List<TopasInteraction> interactionsFromString(string interactionsString, bool allowBadLength = false)
        {
            var interactions = new List<TopasInteraction>();
            var split = interactionsString.Split('-').Select(x => x.ToUpperInvariant()).ToList();
            // Exactly four segments are required unless allowBadLength is set; for example,
            // "NON-NON-SH-SIG" passes.
            if (split.Count != 4 && !allowBadLength)
            {
                throw new ArgumentOutOfRangeException("wrong interaction string length (number of interactions): " + interactionsString);
            }
            foreach (var t in split)
            {
                // Segments are already upper-cased, so lower-case input parses. An unknown name
                // throws.
                interactions.Add((TopasInteraction)Enum.Parse(typeof(TopasInteraction), t));
            }
            return interactions;
        }
    }
}
