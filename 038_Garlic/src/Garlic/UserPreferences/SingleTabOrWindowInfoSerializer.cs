/*
 * Lets LastOpenDevices read and write its interface-typed view list. Each JSON entry's Type
 * property selects one of three concrete persister classes.
 */
using Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Garlic.UserPreferences
{
    public class SingleTabOrWindowInfoSerializer : HeterogenousArraySerializer<ISingleTabOrWindowInfo>
    {
        protected override List<Type> PossibleTypesList => new List<Type> { typeof(MultipleDevicesTabPersister), typeof(SingleDeviceFullControlTabPersister), typeof(SingleDeviceMiniWindowPersister) };

        protected override string TypePropertyName => "Type";
    }
}
