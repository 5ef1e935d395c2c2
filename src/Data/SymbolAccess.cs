/*
 * Byte access rights: ReadWrite (0x03) has the same bits as Read (0x01) and Write (0x02) together.
 */
using System.Reflection.Emit;
using System.Xml.Serialization;

// ReSharper disable InconsistentNaming

namespace Awesome.Data
{
	public enum SymbolAccess: byte
	{
		Read = 0x01,
		Write = 0x02,
        ReadWrite = 0x03,
	}
}
