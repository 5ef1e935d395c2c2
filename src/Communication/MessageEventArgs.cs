/*
 * Carries one parsed Message to MessageParser.MessageReceived subscribers.
 */
namespace Awesome.Communication
{
	public class MessageEventArgs : System.EventArgs
	{
		private Message _message;

		public Message Message
		{
			get { return _message; }
			set { _message = value; }
		}
	}
}
