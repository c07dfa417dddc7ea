/*
 * A serializable list of named motor positions, built empty or filled in order from an existing
 * sequence.
 */
using Mint.Abstractions;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mint.Services
{
    [CollectionDataContract()]
    public class NamedMotorPositionData : List<NamedMotorPosition>
    {
        public NamedMotorPositionData(IEnumerable<NamedMotorPosition> positions)
        {
            AddRange(positions);
        }
        public NamedMotorPositionData()
        {
        }
    }
}
