/*
 * Shares an array of fixed-size structs between processes through a named memory-mapped file, with
 * a named mutex (the map name plus "SM_LOCK") serializing every read and write. Open must succeed
 * before any other member is used, and it returns false on any exception instead of throwing.
 * Close releases the view, the map and the mutex handle.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;

namespace NORLELIO.eHospital.Application
{
  public class SharedMemory<T> where T : struct
  {
    string smName;
    Mutex smLock;
    int smSize;
    bool createdNew;

    MemoryMappedFile mmf;
    MemoryMappedViewAccessor accessor;

    public SharedMemory(string name, int size)
    {
      smName = name;
      smSize = size;
    }

    public bool Open()
    {
      try
      {
        mmf = MemoryMappedFile.CreateOrOpen(smName, smSize);
        accessor = mmf.CreateViewAccessor(0, smSize, MemoryMappedFileAccess.ReadWrite);
        smLock = new Mutex(false, smName + "SM_LOCK", out createdNew);
      }
      catch
      {
        return false;
      }
      return true;
    }

    public void Close()
    {
      accessor.Dispose();
      mmf.Dispose();
      smLock.Close();
    }


    public T Data
    {
      get
      {
        smLock.WaitOne();
        T x;
        accessor.Read(0, out x);
        smLock.ReleaseMutex();
        return x;
      }
      set
      {
        smLock.WaitOne();
        accessor.Write(0, ref value);
        smLock.ReleaseMutex();
      }
    }

    public void ReadArray(T[] array, int offset, int count)
    {
      smLock.WaitOne();
      // Reads start at byte 0 of the view; offset indexes only into the caller's array.
      accessor.ReadArray(0, array, offset, count);
      smLock.ReleaseMutex();
    }

    public void WriteArray(T[] array, int offset, int count)
    {
      smLock.WaitOne();
      accessor.WriteArray(0, array, offset, count);
      smLock.ReleaseMutex();
    }

    public void WriteItem(T item, int index)
    {
      T[] array = new T[1];
      array[0] = item;
      smLock.WaitOne();
      // The byte offset is index times the struct size: an InstanceDir holds two ints, 8 bytes, so
      // index 2 writes at byte 16.
      accessor.WriteArray(index * Marshal.SizeOf<T>(), array, 0, 1);
      smLock.ReleaseMutex();
    }

    public int ReadAndWriteArray(T[] array, int offset, int count, Func<T[], int, int, object, int> action, object actionData)
    {
      int result;
      smLock.WaitOne();
      // The read, the callback and the write-back all run under one mutex hold, so no other
      // process can change the slots between them.
      accessor.ReadArray(0, array, offset, count);
      result = action(array, offset, count, actionData);
      accessor.WriteArray(0, array, offset, count);
      smLock.ReleaseMutex();
      return result;
    }
  }

  public struct InstanceDir
  {
    public int ProcessID;
    public int DirID;
  }
}
