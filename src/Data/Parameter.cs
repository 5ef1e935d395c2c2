/*
 * Mutable key/value pair with a string key and untyped value.
 */
namespace Awesome.Data
{
	public class Parameter
	{
		private string _key;
		private object _value;

		public string Key
		{
			get { return _key; }
			set { _key = value; }
		}

		public object Value
		{
			get { return _value; }
			set { _value = value; }
		}
	}
}
