using System;
using System.Collections.Generic;
using System.Linq;

namespace Mint.Configuration
{
    /// <summary>
    /// Brings a configuration up to date by running, in version order, each migrator whose
    /// Version is newer than the configuration's; each run stamps its Version on the
    /// configuration. A missing or unreadable Version counts as 0.0.0.0, and missing parts of a
    /// version count as 0.
    /// </summary>
    public abstract class GenericConfigurationMigrator<T> where T : IHaveVersion
    {
        public abstract class SingleVersionMigrator
        {
            public abstract Version Version { get; }

            public abstract void Migrate(T old);
        }

        public abstract List<SingleVersionMigrator> GetMigrators();

        /// <summary>
        /// Changes the configuration in place; the flag tells whether any migrator ran.
        /// </summary>
        public (bool, T) Migrate(T configuration)
        {
            var migrated = false;
            foreach (var migrator in GetMigrators().OrderBy(d => d.Version))
            {
                if (Normalize(migrator.Version) <= ReadVersion(configuration))
                    continue;
                migrator.Migrate(configuration);
                configuration.Version = migrator.Version.ToString();
                migrated = true;
            }
            return (migrated, configuration);
        }

        private static Version ReadVersion(T configuration)
        {
            return Version.TryParse(configuration.Version, out var version) ? Normalize(version) : new Version(0, 0, 0, 0);
        }

        /// <summary>
        /// "2.0.1" and "2.0.1.0" are the same version.
        /// </summary>
        private static Version Normalize(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }
    }
}
