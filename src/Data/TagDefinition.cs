/*
 * Serializable description of one tag: id, symbol or formula, data and log types, a log value that
 * starts at -1 and a factor that starts at 1.
 */
using System;

namespace Awesome.Data
{
    [Serializable]
    public class TagDefinition
    {
        public int Id;
        public string SymbolOrFormula;
        public DataType DataType;
        public LogType LogType;

        public bool IsString { get { return this.DataType == DataType.String; } }
        public bool IsBool { get { return this.DataType == DataType.Bool; } }

        public float? LogValue = -1;
        public float Factor = 1;
    }
}
