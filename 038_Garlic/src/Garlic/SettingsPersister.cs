/*
 * Stores each setting as its own file in a folder, named by its key, and writes through an atomic
 * helper.
 */
using System.IO;
using Utils;

namespace Garlic
{
    class SettingsPersister : ISettingsPersister
    {
        private string Folder { get; }

        public SettingsPersister(string folder)
        {
            Folder = folder;
        }

        /// <summary>
        /// The key is used directly as the file name.
        /// </summary>
        string ISettingsPersister.ReadValue(string key) => File.ReadAllText(Path.Combine(Folder, key));

        void ISettingsPersister.WriteValue(string key, string value) => FileSystemHelpers.AtomicWriteAllText(Path.Combine(Folder, key), value);
    }
}
