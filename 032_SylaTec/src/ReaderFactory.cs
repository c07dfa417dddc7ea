/*
 * Builds an IMinimalReader that matches the configured ReaderType, with RootDir read differently
 * per type. It is a directory for the local types, a system id for RemoteDalvolia,
 * "systemId|localRoot" for ThermoLoggerV2 and a file path for DataLogsSession; ThermoLogger
 * ignores it. Remote readers are cached per system id under a lock, so repeated CreateReader calls
 * for one id share a single instance. Branches that set the static SylosLogFileReader.fileRoot
 * change the root for every such reader in the process.
 */
using Caching;
using SyviMex;
using SyviMex.PublicLogs;
using SylaTec;
using System;
using System.Collections.Generic;

namespace SylaTec
{
    public class ReaderFactory
    {
        /// <summary>
        /// ThermoLogger is marked Obsolete but CreateReader still builds a reader for it.
        /// </summary>
        public enum ReaderType { LocalDalvolia, LocalPublicApps, RemoteDalvolia, DataLogsSession, [Obsolete] ThermoLogger, ThermoLoggerV2 }
        public string RootDir { get; set; } = null;
        /// <summary>
        /// Keeps its default or caller-set value unless a LocalPublicApps reader is created while
        /// GuessIsPublicLogsDirCanonical is true.
        /// </summary>
        public bool IsPublicDirCanonical { get; set; } = true;
        public bool GuessIsPublicLogsDirCanonical { get; set; }
        public ReaderType Type { get; set; }

		/// <summary>
		/// Lives as long as the factory and is keyed by system id, so remote readers are reused
		/// across CreateReader calls.
		/// </summary>
		Dictionary<string, RemoteReader> PreparedRemoteReaders { get; } = new Dictionary<string, RemoteReader>();
		object PrepareRemoteLock { get; } = new object();

		public ReaderFactory(string rootDir, ReaderType type, bool guessIsPublicLogsCanonical)
        {
            Type = type;
            RootDir = rootDir;
            GuessIsPublicLogsDirCanonical = guessIsPublicLogsCanonical;
        }

        /// <summary>
        /// Each call builds a new reader, except that remote readers come from the cache; an enum
        /// value not handled here throws NotImplementedException.
        /// </summary>
        public virtual IMinimalReader CreateReader()
        {
            switch (Type)
            {
                case ReaderType.LocalDalvolia:
                    // fileRoot is static, so this changes the root for every SylosLogFileReader
                    // in the process.
                    SylosLogFileReader.fileRoot = RootDir;
                    return new SylosLogFileReader() { dontCreateCache = true };
                case ReaderType.LocalPublicApps:
                    // The guess is written back into IsPublicDirCanonical, replacing any value the
                    // caller set.
                    if (GuessIsPublicLogsDirCanonical)
                    {
                        IsPublicDirCanonical = PublicLogsReader.GuessIsDirCanonical(RootDir);
                    }
                    return new PublicLogsReader(RootDir, IsPublicDirCanonical);
                case ReaderType.RemoteDalvolia:
                    return PrepareRemoteReader(RootDir);                    
                case ReaderType.ThermoLoggerV2:
                    // RootDir is split on '|', with part 0 as the system id and part 1 as the
                    // local root. For example, "sys1|D:\logs" gives a remote reader for "sys1" and
                    // sets fileRoot to "D:\logs". A RootDir without '|' makes index 1 throw
                    // IndexOutOfRangeException.
                    IMinimalReader remote = PrepareRemoteReader(RootDir.Split('|')[0]);
                    SylosLogFileReader.fileRoot = RootDir.Split('|')[1];
                    var local = new SylosLogFileReader() { dontCreateCache = true };
                    return ThermoLoggersV2Reader.CreateFromRemoteAndLocal(remote, local);
                case ReaderType.DataLogsSession:
                    return new DataLogsSessionAsMinimalRead(RootDir);
                case ReaderType.ThermoLogger:
                    return new ThermoLoggerMinimalReader();
                default:
                    throw new NotImplementedException();                                   
            }            
        }

        /// <summary>
        /// Returns the cached reader for systemId and creates it on first request; the lock keeps
        /// two threads from building separate readers for the same id.
        /// </summary>
        private IMinimalReader PrepareRemoteReader(string systemId)
        {
            RemoteReader ret;
            lock (PrepareRemoteLock)
            {
                if (!PreparedRemoteReaders.ContainsKey(systemId))
                {
                    // The URLs are looked up inside a delegate, so the lookup runs whenever the
                    // storage helper invokes it, not here; a null result is replaced by
                    // InvalidUrlsInstance.
                    AzureDataStorageHelper cloudStorage = new AzureDataStorageHelper(() =>
                    {
                        var urls = (new AccessKeysHelper()).GetAccessUrlsForReading(systemId);
                        if (urls == null)
                        {
                            urls = SystemBasicInfo.InvalidUrlsInstance(systemId);
                        }
                        return urls;
                    });
                    var remote = new RemoteReader(systemId, cloudStorage, (new AccessKeysHelper()).GetAccessPassForFuncs(systemId));
                    // The local cache is deleted only when the reader is first created, not on
                    // later cache hits.
                    remote.DeleteLocalCache();
                    PreparedRemoteReaders[systemId] = remote;
                }

                ret = PreparedRemoteReaders[systemId];
            }

            return ret;
        }
    }
}
