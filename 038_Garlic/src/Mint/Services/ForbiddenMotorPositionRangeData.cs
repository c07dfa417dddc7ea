/*
 * A list of forbidden motor position ranges, marked as a data-contract collection so it serializes
 * as a sequence; one constructor copies item references from any enumerable.
 */
using Mint.Abstractions;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mint.Services
{
    [CollectionDataContract]
    public class ForbiddenMotorPositionRangeData : List<ForbiddenMotorPositionRange>
    {
        public ForbiddenMotorPositionRangeData(IEnumerable<ForbiddenMotorPositionRange> positions)
        {
            this.AddRange(positions);
        }

        public ForbiddenMotorPositionRangeData()
        {

        }
    }
}
