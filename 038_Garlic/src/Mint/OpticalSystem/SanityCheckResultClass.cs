using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// The faults a sanity check of a configuration found.
    /// </summary>
    [DataContract]
    public class SanityCheckResultClass
    {
        public SanityCheckResultClass()
        {
        }

        public SanityCheckResultClass(IEnumerable<SanityCheckItem> items)
        {
            Items.AddRange(items);
        }

        [DataMember]
        public List<SanityCheckItem> Items { get; set; } = new List<SanityCheckItem>();

        /// <summary>
        /// True when anything was found, warning or error.
        /// </summary>
        public bool HasWarning => Items.Any();

        public bool HasError => Items.Any(d => d.IsError);

        /// <summary>
        /// One line per fault; empty when nothing was found.
        /// </summary>
        public override string ToString()
        {
            return string.Join(Environment.NewLine, Items.Select(d => d.ToString()));
        }
    }
}
