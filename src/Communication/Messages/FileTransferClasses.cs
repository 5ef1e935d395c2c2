/*
 * Byte codes for file operations: the kinds of request, the error reasons, and flags that mark the
 * first and last message of a transfer.
 */
using System;
// ReSharper disable InconsistentNaming

namespace Awesome.Communication.Messages
{
    public enum FileError: byte
    {
        Unknown = 0,
        OperationNotPossible = 1,
        OperationNotAllowed = 2,
        InvalidPath = 3,
        NotExist = 4,
        OtherOperationPending = 5, // Eine andere Blockübertragung ist noch aktiv
        NotSupported = 6
    }

    public enum FileRequestType: byte
    {
        Download = 0x01,
        CancelDownload = 0x02,
        Upload = 0x03,
        CancelUpload = 0x04,
        Browse = 0x05,
        Delete = 0x06,
        Rename = 0x07,
        CreateFolder = 0x08
    }

    /// <summary>
    /// StartMessage uses bit 0x40 and EndMessage uses bit 0x80, the two highest bits of the byte,
    /// so setting both gives 0xC0.
    /// </summary>
    [Flags]
    public enum FileTransferFlags: Byte
    {
        None = 0,
        StartMessage = 1 << 6,
        EndMessage = 1 << 7,
    }
}
