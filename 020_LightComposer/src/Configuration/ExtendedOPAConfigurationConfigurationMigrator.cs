using System;
using System.Collections.Generic;
using Mint.Configuration;

namespace LightComposer.Configuration
{
    public class ExtendedOPAConfigurationConfigurationMigrator : GenericConfigurationMigrator<ExtendedOPAConfiguration>
    {
        public override List<SingleVersionMigrator> GetMigrators()
        {
            return new List<SingleVersionMigrator>
            {
                new Migrate_2_0_1()
            };
        }

        private class Migrate_2_0_1 : SingleVersionMigrator
        {
            public override Version Version => new Version(2, 0, 1, 0);

            public override void Migrate(ExtendedOPAConfiguration old)
            {
                // Replaces any existing BeamStabilization. Sensor1, Sensor2 and Title start as
                // empty strings, because the old fields carry no values for them.
                old.BeamStabilization = new BeamPositioning.Models.BeamInitConfiguration()
                {
                    FirstMotorIndex = old.OutputBeamStabilizationFirstMotorIndex,
                    Sensor1 = "",
                    Sensor2 = "",
                    Title = "",
                    Type = old.OutputBeamStabilization
                };
            }
        }
    }
}
