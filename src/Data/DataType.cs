using System;
// ReSharper disable InconsistentNaming

namespace Awesome.Data
{
	/// <summary>
	/// The tens of the number track the size: 1x is one byte, 2x two, 4x four and 8x eight. From 98
	/// up, the number implies no fixed size.
	/// </summary>
	public enum DataType: byte
	{
		Unknown = 0,
		Bool = 10,
		Byte = 11,				//1 Byte
		SByte = 12,
		UInt16 = 20,			//2 Bytes
		Int16 = 21,
		UInt32 = 40,			//4 Bytes
		Int32 = 41,
		Float = 42,
		DateTimeSec32 = 43,
		DateTimeSec32_Local = 44,
		Time32 = 47,
		Date = 48,
		UInt64 = 80,			//8 Bytes
		Int64 = 81,
		Double = 82,
		DateTimeMs64 = 85,
		DateTimeMs64_Local = 86,
		Time64 = 87,
		
		ParamList = 98,

		Binary = 99,
		String = 100,
        NumberFromString = 101,   // let's try to interpret the string as nummer
        BoolFromString = 102,     // let's try to interpret the string as bool

		UTF8_String = 110,          // UTF-8 encoded string
		UTF16_String = 111,         // UTF-16 encoded string

		JsonNum = 200,          // equivalent to double - force to interpet JSON data as number
        JsonString = 201,       // force to interpet JSON data as string
        JsonBool = 202,         // force to interpet JSON data as bool

		URL = 250
	}
}
