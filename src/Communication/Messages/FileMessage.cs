/*
 * Common base for file messages, adding the request index they carry.
 */
using System;

namespace Awesome.Communication.Messages
{
    public abstract class FileMessage : Message
    {
        public UInt16 RequestIndex;
    }
}
