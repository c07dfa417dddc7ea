/*
 * Returns the access level held in GlobalStuff.Default, read again on every get.
 */
namespace Garlic
{
    class AccessLevelProvider : IAccessLevelProvider
    {
        public int AccessLevel => GlobalStuff.Default.AccessLevel;
    }
}
