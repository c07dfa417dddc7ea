namespace Garlic.MvvmHelpers
{
    /// <summary>
    /// A value with the name a list shows for it.
    /// </summary>
    public class NamedValue<TValue, TName>
    {
        public NamedValue(TValue value, TName name)
        {
            Value = value;
            Name = name;
        }

        public TValue Value { get; }

        public TName Name { get; }
    }
}
