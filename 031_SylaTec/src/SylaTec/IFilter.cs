/*
 * Declares a check, by string key, used to skip uploads already available.
 */
namespace SylaTec
{
    public interface IFilter
    {
        bool IsAlreadyAvailable(string item);
    }
}
