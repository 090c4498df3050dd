/*
 * Pairs an integer tag with an object payload, both as public fields.
 */
namespace App
{
    internal struct TaggedValue
    {
        public int Tag;

        public object Payload;
    }
}
