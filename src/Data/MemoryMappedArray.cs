/*
 * Creates a named memory-mapped file sized to hold a given number of elements of T. It records
 * that element count in Length and sets CurrentPosition to zero.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace Zalrotor.Oscilloscope.Data
{
    class MemoryMappedArray<T>
    {
        MemoryMappedFile _arrayData;

        MemoryMappedArray(string name, long length, string scratchDir)
        {
            Length = length;
            CurrentPosition = 0;
            // The capacity in bytes is the marshalled element size times the count. For example, a
            // double is 8 bytes, so 1000 doubles need 8000 bytes.
            _arrayData = MemoryMappedFile.CreateNew(name, Marshal.SizeOf(typeof(T))*length);
        }

        MemoryMappedArray(string name, long length) : this(name, length, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)) {}

        public long CurrentPosition { get; }
        public long Length { get; }

        public T this[long index]
        {
            get { throw new NotImplementedException("Indexing not implemented"); }
        }

        public void WriteData(T[] data)
        {
        }

        public void WriteRawBytes(byte[] src, long startPos, long length)
        {  
        }

        public T[] ReadData(long startIndex, long length)
        { 
            throw new NotImplementedException("ReadData not implemented");
        }
    }
}
