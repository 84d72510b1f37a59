// Stand-in for Unity's Collections package (Unity.Collections): a fixed string compared by its text.
namespace Unity.Collections
{
    public readonly record struct FixedString32Bytes(string Value)
    {
        public static implicit operator FixedString32Bytes(string value)
        {
            return new FixedString32Bytes(value);
        }

        public override string ToString()
        {
            return Value;
        }
    }
}
