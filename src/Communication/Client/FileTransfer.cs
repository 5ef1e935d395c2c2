/*
 * Serves file requests over a CloudAdapter in both directions and lists folder contents. A
 * download reads a local file on its own thread and sends it as a chain of FileTransferMessage
 * chunks; only one download is tracked, and starting another cancels the previous one. Uploads are
 * kept in PendingUpload by request index, and each writes incoming chunks to a newly created file
 * until an end flag, a cancel, an error or 30 seconds without a chunk closes it. BrowseFiles
 * builds a folder listing lazily.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Awesome.Communication.Messages;
using System.Threading;

namespace Awesome.Communication.Client
{
    internal class FileTransfer
    {
        /// <summary>
        /// Holds the last started download so StartDownload and CancelDownload can signal its
        /// thread.
        /// </summary>
        static Download PendingDownload;

        class Download
        {
            public CloudAdapter Adapter { get; set; }
            public FileRequestMessage Message { get; set; }

            Thread FileTransferThread;
            /// <summary>
            /// Volatile because Cancel sets it from another thread while TransferFile polls it; a
            /// cancel takes effect before the next chunk, never in the middle of one.
            /// </summary>
            volatile bool Canceled = false;

            public void Start()
            {
                FileTransferThread = new Thread(TransferFile);
                FileTransferThread.Start();
            }

            public void Cancel()
            {
                Canceled = true;
            }

            /// <summary>
            /// Example: a 4500-byte file goes out as 2000 bytes flagged StartMessage, then 2000
            /// with no flag, then 500 with IsEnd set. A file whose length is a multiple of 2000
            /// ends with an empty IsEnd chunk, and an empty file sends one empty chunk carrying
            /// both StartMessage and IsEnd.
            /// </summary>
            void TransferFile()
            {
                try
                {
                    using (FileStream stream = File.OpenRead(Message.Path))
                    {
                        var fileTransfer = new FileTransferMessage()
                        {
                            RequestIndex = Message.RequestIndex,
                            Data = new byte[2000],
                            Flags = FileTransferFlags.StartMessage
                        };

                        int bytesRead;
                        // A lost connection or a cancel only stops the loop; no end chunk and no
                        // error message are sent in that case.
                        while (Adapter.Connected && !Canceled)
                        {
                            bytesRead = stream.Read(fileTransfer.Data, 0, fileTransfer.Data.Length);
                            // A short read is taken as end of file, so the buffer is trimmed to
                            // the bytes actually read before the final send.
                            if (bytesRead < fileTransfer.Data.Length)
                            {
                                var buffer = new byte[bytesRead];
                                Array.Copy(fileTransfer.Data, 0, buffer, 0, bytesRead);
                                fileTransfer.Data = buffer;
                                fileTransfer.IsEnd = true;
                                Adapter.Send(fileTransfer);
                                break;
                            }
                            else
                            {
                                Adapter.Send(fileTransfer);
                                // The same message object is reused for every chunk, so only the
                                // first one carries StartMessage.
                                fileTransfer.Flags = FileTransferFlags.None;
                            }
                        }
                    }
                }
                catch (Exception ex)            
                {
                    // A failure opening or reading the file is reported under the request's index
                    // as FileError.Unknown, with the exception text.
                    Adapter.Send(new FileErrorMessage()
                    {
                        RequestIndex = Message.RequestIndex,
                        ErrorDescription = ex.Message,
                        Error = FileError.Unknown
                    });
                }              
                finally
                {
                    FileTransferThread = null;
                    // A newer download may have taken its place already; that one stays.
                    Interlocked.CompareExchange(ref PendingDownload, null, this);
                }
            }
        }

        /// <summary>
        /// Does not wait for the old thread to stop; the new download is stored before its thread
        /// starts.
        /// </summary>
        public static void StartDownload(FileRequestMessage message, CloudAdapter adapter)
        {
            if (PendingDownload != null)
            {
                PendingDownload.Cancel();
            }

            var download = new Download()
            {
                Adapter = adapter,
                Message = message
            };
            PendingDownload = download;

            PendingDownload.Start();
        }

        /// <summary>
        /// Only sets the flag; the transfer thread stops at its next loop check and then clears
        /// PendingDownload itself.
        /// </summary>
        public static void CancelDownload()
        {
            if (PendingDownload != null)
            {
                PendingDownload.Cancel();
            }
        }


        class Upload
        {
            /// <summary>
            /// Milliseconds allowed without a chunk before the upload is closed.
            /// </summary>
            const int TransferTimeout = 30000;

            public CloudAdapter Adapter { get; set; }
            public FileRequestMessage Message { get; set; }

            FileStream Stream;
            Timer TimeoutTimer;

            public void Start()
            {
                // File.Create overwrites an existing file at Message.Path, and the one-shot timer
                // is armed only after the file is open.
                Stream = File.Create(Message.Path);
                TimeoutTimer = new Timer(OnTimeout, null, TransferTimeout, Timeout.Infinite);
            }

            public void Cancel()
            {
                EndFileTransfer();
            }

            public void HandleTransferMessage(FileTransferMessage fileTransfer)
            {
                try
                {
                    // Rearming first makes the 30 seconds count from the latest chunk, not from
                    // the start of the upload.
                    TimeoutTimer.Change(TransferTimeout, Timeout.Infinite);
                    // A chunk without data is accepted, e.g. an empty closing chunk with IsEnd.
                    if (fileTransfer.Data != null)
                    {
                        Stream.Write(fileTransfer.Data, 0, fileTransfer.Data.Length);
                    }

                    if (fileTransfer.IsEnd)
                    {
                        EndFileTransfer();
                    }
                }
                catch (Exception ex)
                {
                    // The partial file is closed and left on disk, and the entry is removed before
                    // the error is reported.
                    EndFileTransfer();
                    Adapter.Send(new FileErrorMessage()
                    {
                        RequestIndex = fileTransfer.RequestIndex,
                        ErrorDescription = ex.Message,
                        Error = FileError.Unknown
                    });
                }
            }

            /// <summary>
            /// Reached from end, error, cancel and timeout; failures here are logged as warnings
            /// and never reach the caller.
            /// </summary>
            void EndFileTransfer()
            {
                try
                {
                    Stream.Close();
                    TimeoutTimer.Dispose();
                    PendingUpload.Remove(Message.RequestIndex);
                }
                catch (Exception ex)
                {
                    Log.Warn("Error closing file transfer", ex);
                }
            }

            /// <summary>
            /// Timer callbacks run on a thread-pool thread, so this takes the PendingUpload lock
            /// itself; chunks that arrive later for this index are dropped.
            /// </summary>
            void OnTimeout(object state)
            {
                try
                {
                    lock (PendingUpload)
                    {
                        EndFileTransfer();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error during Upload.OnTimeout()", ex);
                }
            }
        }

        static Dictionary<ushort, Upload> PendingUpload = new Dictionary<ushort, Upload>();

        public static void StartUpload(FileRequestMessage message, CloudAdapter cloudAdapter)
        {
            var upload = new Upload()
            {
                Adapter = cloudAdapter,
                Message = message
            };
            // The timeout timer ends uploads on another thread, so every use of PendingUpload and
            // of an upload's stream holds its lock.
            lock (PendingUpload)
            {
                // Dictionary.Add throws on an index that is already open, before the try, so the
                // upload already stored stays untouched.
                PendingUpload.Add(message.RequestIndex, upload);

                try
                {
                    upload.Start();
                }
                catch
                {
                    // A file that can't be opened leaves no entry for this index behind.
                    PendingUpload.Remove(message.RequestIndex);
                    throw;
                }
            }
        }

        public static void CancelUpload(FileRequestMessage message)
        {
            Upload upload;
            lock (PendingUpload)
            {
                if (PendingUpload.TryGetValue(message.RequestIndex, out upload))
                {
                    upload.Cancel();
                }
            }
        }

        /// <summary>
        /// Chunks for an index with no open upload, such as after a timeout, are silently dropped.
        /// </summary>
        public static void HandleFileTransfer(FileTransferMessage fileTransfer)
        {
            Upload upload;
            lock (PendingUpload)
            {
                if (PendingUpload.TryGetValue(fileTransfer.RequestIndex, out upload))
                {
                    upload.HandleTransferMessage(fileTransfer);
                }
            }
        }

        /// <summary>
        /// Deferred iterator: the disk is touched only once enumeration starts, so a bad path
        /// throws from the caller's loop, not from this call. The listing always begins with a ".."
        /// entry stamped with the folder's own time, then lists folders, then files.
        /// </summary>
        public static IEnumerable<AdapterFileInfo> BrowseFiles(string path)
        {
            var directoryInfo = new DirectoryInfo(path);

            yield return new AdapterFileInfo()
            {
                Name = "..",
                IsFolder = true,
                LastWriteTime = directoryInfo.LastWriteTime
            };

            int children;
            foreach (var item in directoryInfo.GetDirectories())
            {
                // Folders whose contents can't be read are left out instead of failing the whole
                // listing.
                if (TryGetSubelementCount(item, out children))
                {
                    yield return new AdapterFileInfo()
                    {
                        Name = item.Name,
                        IsFolder = true,
                        LastWriteTime = item.LastWriteTime,
                        ChildrenCount = children
                    };
                }
            }

            foreach (var item in directoryInfo.GetFiles())
            {
                yield return new AdapterFileInfo()
                {
                    Name = item.Name,
                    IsFolder = false,
                    LastWriteTime = item.LastWriteTime,
                    Size = (ulong)item.Length
                };
            }
        }

        /// <summary>
        /// Counts only direct subfolders and files; any exception gives false and 0.
        /// </summary>
        static bool TryGetSubelementCount(DirectoryInfo item, out int children)
        {
            try
            {
                children = item.GetDirectories().Length + item.GetFiles().Length;
                return true;
            }
            catch (Exception)
            {
                children = 0;
                return false;
            }
        }
    }
}
