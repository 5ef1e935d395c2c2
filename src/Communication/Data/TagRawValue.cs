/*
 * Pairs a tag identifier with its value as raw bytes.
 */
namespace Awesome.Communication.Data
{
    public class TagRawValue
    {
        public int Id { get;set; }
        public byte[] Data { get;set; }
    }
}
