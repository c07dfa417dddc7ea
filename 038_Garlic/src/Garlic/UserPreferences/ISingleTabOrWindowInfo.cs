/*
 * Description of a saved tab or window: its type, its device serial numbers, and a Create action.
 */
using System.Collections.Generic;

namespace Garlic.UserPreferences
{
    public interface ISingleTabOrWindowInfo
    {
        void Create();
        string Type { get; }
        List<string> DevicesSerialNumbers { get; }
    }
}
