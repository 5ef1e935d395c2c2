/*
 * Plain data holder for one symbol carried by SymbolsMessage; Access is ReadWrite unless set.
 */
#region Using Directives

#endregion

namespace Awesome.Data
{
	public class ConnectorSymbol
	{
		public ConnectorSymbol() { }

		public string Name;
		public string Comment;
		public DataType DataType;
		public int Length;
		public string ID;
		public SymbolAccess Access = SymbolAccess.ReadWrite;
		public string Attributes;
	}
}
