/*
 * Declares what a channel offers: the public keys on both ends and a Send call for messages. It
 * also defines the byte-sized codes that label a message's kind and its place in a multi-part
 * sequence.
 */
using System;
using System.IO;
using Awesome.Communication.Messages;
using Awesome.Data;

namespace Awesome.Communication
{
    public interface IChannelBase
    {
        Byte[] MyPublicKey { get; }
        Byte[] PartnersPublicKey { get; }

        Boolean Send(Message message);
    }

    /// <summary>
    /// Marks whether a message stands alone or is the start, a middle part or the end of a
    /// sequence; EndPart is 4, not 3.
    /// </summary>
    public enum MessageTransactionType : byte
    {
        SingleMessage = 0,
        StartMessage = 1,
        Part = 2,
        EndPart = 4,
    }

    /// <summary>
    /// Codes are grouped by range: session control from 0x01, symbol and parameter setup from 0x3E,
    /// data from 0x80, HTTP from 0xC0 and file transfer from 0xC4.
    /// </summary>
    public enum MessageType : byte
    {
        None = 0,

        Hello = 0x01,
        Authentification = 0x02,
        SwitchServer = 0x03,
        TimeSync = 0x04,
        Ready = 0x05,
        Ping = 0x06,

        FirmwareUpdate = 0x07,
        SoftwareUpdate = 0x08,
        SendLogFile = 0x09,

        ClearSymbolList = 0x3E,
        InitSymbolList = 0x3F,
        SendSymbolList = 0x40,
        SendTagConfig = 0x41,
        SendConfigBackUp = 0x42,

        RequestParamList = 0x48,
        SendParam = 0x49,
        
        //Data handling
        SendTagValues = 0x80,
        SendLoggedValues = 0x82,
        ClearLogger = 0x83,

        //http
        HttpData = 0xC0,
        HttpSocketData = 0xC1,
        HttpPartialData = 0xC2,
        HttpCancelRequest = 0xC3,

        //File transfer
        FileRequest = 0xC4,
        FileBrowse = 0xC5,
        FileTransfer = 0xC6,
        FileErrorMessage = 0xC7
    }
}
