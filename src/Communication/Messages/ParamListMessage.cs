/*
 * Declares a message whose type tag is SendParam and which holds a name and a list of parameters;
 * reading or writing its payload throws NotImplementedException in every case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Awesome.Data;

namespace Awesome.Communication.Messages
{
    public class ParamListMessage : Message
    {
        public string Name;
        /// <summary>
        /// Starts as an empty list rather than null, so callers can add parameters right away.
        /// </summary>
        public List<Parameter> Parameters = new List<Parameter>();

        protected internal override MessageType MessageType
        {
            get { return MessageType.SendParam; }
        }

        protected override void ParsePayLoad(System.IO.BinaryReader reader, MessageHeader header)
        {
            throw new NotImplementedException("ParamList is not suppored by this cloud adapter");
        }

        protected override void WritePayLoad(System.IO.BinaryWriter writer, int part)
        {
            throw new NotImplementedException("ParamList is not suppored by this cloud adapter");
        }
    }
}
