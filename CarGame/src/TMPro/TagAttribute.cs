/*
 * Structs that describe tags by start index, length and hash codes, plus enums for the kind of a
 * tag value and its units.
 */
namespace TMPro
{
	public struct TagAttribute 
	{
		public int startIndex;
		public int length;
        public int hashCode;
	}

    public struct XML_TagAttribute
    {
        public int nameHashCode;
        public TagType valueType;
        public int valueStartIndex;
        public int valueDecimalIndex;
        public int valueLength;
        public int valueHashCode;
    }

    /// <summary>
    /// The TagType values are distinct bits, so they can be combined with bitwise OR, and None is
    /// zero.
    /// </summary>
    public enum TagType { None = 0x0, NumericalValue = 0x1, StringValue = 0x2, ColorValue = 0x4 };
    public enum TagUnits { Pixels = 0, FontUnits, Percentage };

}
