/*
 * A command message with no content. It declares one part and no header payload, so it travels as
 * a single SingleMessage frame with an empty body.
 */
namespace Awesome.Communication.Messages
{
    public class ClearLoggersMessage : Message
    {
        protected internal override MessageType MessageType
        {
            get { return MessageType.ClearLogger; }
        }

        protected override void ParsePayLoad(System.IO.BinaryReader reader, MessageHeader header)
        {
            
        }

        protected override void WritePayLoad(System.IO.BinaryWriter writer, int part)
        {
            
        }
    }
}
