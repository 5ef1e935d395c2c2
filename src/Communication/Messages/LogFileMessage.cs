/*
 * Sends log text as a blob message. Setting Text encodes it with the system's default encoding
 * into a new Stream, and a null value is replaced by placeholder text.
 */
using System.IO;
using System.Text;

namespace Awesome.Communication.Messages
{
    public class LogFileMessage : BlobMessage
    {
        protected internal override MessageType MessageType { get { return MessageType.SendLogFile; } }

        public string Text
        {
            set 
            {
                var text = System.Text.Encoding.Default.GetBytes(value ?? "<no log information available>");
                Stream = new MemoryStream(text);
            }
        }
        
    }
}
