/*
 * String key-value persistence contract that reads a value by key and writes one.
 */
namespace Garlic
{
    public interface ISettingsPersister
    {
        string ReadValue(string key);
        void WriteValue(string key, string value);
    }
}
