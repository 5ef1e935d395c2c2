/*
 * Describes one file or folder entry: its name, an optional last write time, a folder flag, a
 * child count and an optional byte size. Each property reads and writes its own backing field with
 * no checks, so nothing ties ChildrenCount to IsFolder or Size to files.
 */
using System;

namespace Awesome
{
    public class AdapterFileInfo
    {
        private string _name;
        /// <summary>
        /// Gets or sets the Name of the file or folder
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Nullable, so an entry can be left without a timestamp.
        /// </summary>
        private DateTime? _lastWriteTime;
        /// <summary>
        /// Gets or sets the timestamp when the file was modified last.
        /// </summary>
        public DateTime? LastWriteTime
        {
            get { return _lastWriteTime; }
            set { _lastWriteTime = value; }
        }

        private bool _isFolder;
        /// <summary>
        /// Gets or sets a value indicating whether this is a folder.
        /// </summary>
        public bool IsFolder
        {
            get { return _isFolder; }
            set { _isFolder = value; }
        }

        private int _childrenCount;
        /// <summary>
        /// Gets or sets the number of children, if this is a folder.
        /// </summary>
        public int ChildrenCount
        {
            get { return _childrenCount; }
            set { _childrenCount = value; }
        }


        /// <summary>
        /// Unsigned, so a size can never be negative; null means no size was given.
        /// </summary>
        private ulong? _size;
        /// <summary>
        /// Gets or sets the Size in bytes, if this is a file.
        /// </summary>
        public ulong? Size
        {
            get { return _size; }
            set { _size = value; }
        }
    }
}
