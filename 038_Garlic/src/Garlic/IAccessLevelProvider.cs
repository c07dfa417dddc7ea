/*
 * Contract for anything that exposes a single integer access level.
 */
namespace Garlic
{
    public interface IAccessLevelProvider
    {
        int AccessLevel { get; }
    }
}
