using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using NORLELIO.Application.Logging;
using NORLELIO.Application.Winform;

namespace NORLELIO.eHospital.Application
{
  /// <summary>
  /// Entry point: limits concurrent copies of this exe and gives each running copy a numbered slot
  /// in shared memory.
  /// </summary>
  internal static class eHosProgram
  {
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(System.IntPtr hWnd);    
    private const int SW_SHOWMAXIMIZED = 3;

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    private static void Main()
    {
      // Falls back to 3 when the setting is missing, blank or not an integer.
      int maxInstances = 3;
      string strVal = ConfigurationManager.AppSettings["MaxInstances"];
      if (!string.IsNullOrWhiteSpace(strVal))
      {
        if (int.TryParse(strVal, out maxInstances) == false)
          maxInstances = 3;
      }

      List<Process> list = EnumProcesses();
      // The list excludes the current process, so with a limit of 3 a fourth copy is refused here.
      if (list.Count >= maxInstances)
      {
        MessageBox.Show(string.Format("Chỉ được chạy tối đa {0} ứng dụng!", maxInstances), "Chú ý", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
      else
      {
        // Each slot is one InstanceDir of two ints, 8 bytes, so the region holds exactly
        // maxInstances slots. The name is shared by every copy, so all copies see the same slots.
        SharedMemory<InstanceDir> sm = new SharedMemory<InstanceDir>("WindowsFormsApplication2", maxInstances * 8);
        if (sm.Open())
        {
          InstanceDir[] dirs = new InstanceDir[maxInstances];
          // Slot search and claim happen under one mutex hold, and the running copies are listed
          // again inside it, so two copies starting together cannot take the same slot.
          int index = sm.ReadAndWriteArray(dirs, 0, maxInstances, FindEmptySlot, (Func<List<Process>>)EnumProcesses);
          if (index != -1)
          {
            // Launch blocks until the application exits; only then is the slot zeroed so a later
            // copy can reuse it.
            Launch(index);
            InstanceDir x;
            x.DirID = x.ProcessID = 0;
            sm.WriteItem(x, index);
          }
          sm.Close();
        }
      }
    }

    private static void Launch(int instanceIndex)
    {
      LogCentral.ConfigPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\log4net.config";
      WFApplication app = new eHosApplication(instanceIndex);
      app.Run();
    }

    public static Process PriorProcess()
    {
      Process currentProcess = Process.GetCurrentProcess();
      Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);

      foreach (Process process in processes)
      {
        if (process.Id != currentProcess.Id && process.MainModule.FileName == currentProcess.MainModule.FileName)
          return process;
      }

      return null;
    }

    /// <summary>
    /// Count how many number of process on the same exe have been opened.
    /// </summary>
    /// <returns>Number of process</returns>
    public static int CountProcesses()
    {
      int count = 0;
      Process currentProcess = Process.GetCurrentProcess();
      Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);

      foreach (Process process in processes)
      {
        if (process.Id != currentProcess.Id && process.MainModule.FileName == currentProcess.MainModule.FileName)
          count++;
      }

      return count;
    }

    public static List<Process> EnumProcesses()
    {
      List<Process> processList = new List<Process>();
      Process currentProcess = Process.GetCurrentProcess();
      Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);

      foreach (Process process in processes)
      {
        if (process.Id != currentProcess.Id && process.MainModule.FileName == currentProcess.MainModule.FileName)
        {
          processList.Add(process);
        }
      }

      return processList;
    }

    /// <summary>
    /// A slot is free when its ProcessID is 0 or names a process no longer running, which recovers
    /// slots left by copies that ended without clearing them. When no other copy runs, slot 0 is
    /// taken without checking the array. Returns the claimed index, or -1 when all slots are held
    /// by live copies. data lists the running copies when called, so the list is taken under the lock.
    /// </summary>
    static int FindEmptySlot(InstanceDir[] array, int offset, int count, object data)
    {
      List<Process> processes = ((Func<List<Process>>)data)();
      int index = 0;
      if (processes.Count > 0)
      {
        while (index < array.Length)
        {
          if (array[index].ProcessID == 0)
            break;
          int procIdx = processes.FindIndex((Process x) => { return x.Id == array[index].ProcessID; });
          if (procIdx == -1) // not in process list
            break;
          index++;
        }
      }

      // The claim is written into the array, and the caller writes it back to shared memory before
      // releasing the lock.
      if (index < array.Length)
      {
        // write the directory used by this instance to share memory to notify other instance
        Process p = Process.GetCurrentProcess();
        array[index].DirID = index;
        array[index].ProcessID = p.Id;
        return index;
      }

      return -1;
    }      
  }
}
