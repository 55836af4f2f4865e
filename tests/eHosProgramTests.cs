using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using log4net;
using log4net.Appender;
using log4net.Repository;
using NORLELIO.Application.Logging;
using Xunit;

namespace NORLELIO.eHospital.Application.Tests
{
  /// <summary>
  /// One test a job of eHosProgram, through its own classes as Main joins them.
  /// </summary>
  public class eHosProgramTests
  {
    [Fact]
    public void RunShowsMainWindowWithSlotAndReturnsWhenClosed()
    {
      string title = null;
      Timer timer = new Timer { Interval = 200 };
      timer.Tick += (s, e) =>
      {
        timer.Stop();
        Form form = System.Windows.Forms.Application.OpenForms[0];
        title = form.Text;
        form.Close();
      };
      timer.Start();
      new eHosApplication(2).Run();
      Assert.Contains("2", title);
    }

    [Fact]
    public void FindEmptySlotClaimsRecoversRefusesAndReleases()
    {
      var find = (Func<InstanceDir[], int, int, object, int>)Delegate.CreateDelegate(typeof(Func<InstanceDir[], int, int, object, int>),
        typeof(eHosProgram).GetMethod("FindEmptySlot", BindingFlags.NonPublic | BindingFlags.Static));
      string name = Guid.NewGuid().ToString();
      SharedMemory<InstanceDir> sm = new SharedMemory<InstanceDir>(name, 3 * 8);
      SharedMemory<InstanceDir> other = new SharedMemory<InstanceDir>(name, 3 * 8);
      Assert.True(sm.Open() && other.Open());
      int me = Process.GetCurrentProcess().Id;
      InstanceDir[] dirs = new InstanceDir[3];
      InstanceDir[] seen = new InstanceDir[3];
      List<Process> running = new List<Process>();
      Func<List<Process>> enumerate = () => running;

      // No other copy runs: slot 0, and the claim is visible to another view.
      Assert.Equal(0, sm.ReadAndWriteArray(dirs, 0, 3, find, enumerate));
      other.ReadArray(seen, 0, 3);
      Assert.Equal(me, seen[0].ProcessID);
      Assert.Equal(0, seen[0].DirID);

      // The copy holding slot 0 started after the running copies were first listed: it is seen
      // at claim time, so slot 0 is not handed out twice.
      running.Add(Process.GetCurrentProcess());
      Assert.Equal(1, sm.ReadAndWriteArray(dirs, 0, 3, find, enumerate));

      // Slot 1 is held by a process that no longer runs: it is taken back.
      other.WriteItem(new InstanceDir { ProcessID = int.MaxValue, DirID = 1 }, 1);
      Assert.Equal(1, sm.ReadAndWriteArray(dirs, 0, 3, find, enumerate));
      other.ReadArray(seen, 0, 3);
      Assert.Equal(me, seen[1].ProcessID);
      Assert.Equal(1, seen[1].DirID);

      // Every slot is held by a live copy: refused.
      other.WriteItem(new InstanceDir { ProcessID = me, DirID = 2 }, 2);
      Assert.Equal(-1, sm.ReadAndWriteArray(dirs, 0, 3, find, enumerate));

      // Release as Main does: the zeroed slot is free again.
      sm.WriteItem(new InstanceDir(), 1);
      other.ReadArray(seen, 0, 3);
      Assert.Equal(0, seen[1].ProcessID);
      Assert.Equal(1, sm.ReadAndWriteArray(dirs, 0, 3, find, enumerate));
      sm.Close();
      other.Close();
    }

    [Fact]
    public void SharedMemoryObjectsOnOneNameShareData()
    {
      string name = Guid.NewGuid().ToString();
      SharedMemory<InstanceDir> a = new SharedMemory<InstanceDir>(name, 3 * 8);
      SharedMemory<InstanceDir> b = new SharedMemory<InstanceDir>(name, 3 * 8);
      Assert.True(a.Open() && b.Open());
      InstanceDir[] read = new InstanceDir[3];

      a.Data = new InstanceDir { ProcessID = 7, DirID = 8 };
      Assert.Equal(7, b.Data.ProcessID);
      Assert.Equal(8, b.Data.DirID);

      a.WriteItem(new InstanceDir { ProcessID = 5, DirID = 2 }, 2);
      b.ReadArray(read, 0, 3);
      Assert.Equal(5, read[2].ProcessID);
      Assert.Equal(7, read[0].ProcessID);

      InstanceDir[] written = { new InstanceDir { ProcessID = 1 }, new InstanceDir { ProcessID = 2 }, new InstanceDir { ProcessID = 3 } };
      a.WriteArray(written, 0, 3);
      b.ReadArray(read, 0, 3);
      Assert.Equal(written, read);
      a.Close();
      b.Close();

      // A region that cannot be made is reported, not thrown.
      Assert.False(new SharedMemory<InstanceDir>(Guid.NewGuid().ToString(), 0).Open());
    }

    [Fact]
    public void ProcessQueriesNeverCountTheCurrentProcess()
    {
      int me = Process.GetCurrentProcess().Id;
      List<Process> others = eHosProgram.EnumProcesses();
      Assert.DoesNotContain(others, p => p.Id == me);
      Assert.Equal(others.Count, eHosProgram.CountProcesses());
      Process prior = eHosProgram.PriorProcess();
      Assert.True(prior == null || prior.Id != me);
    }

    [Fact]
    public void ConfigPathConfiguresLog4netFromTheShippedFile()
    {
      LogCentral.ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net.config");
      ILoggerRepository repository = LogManager.GetRepository(typeof(LogCentral).Assembly);
      Assert.True(repository.Configured);
      Assert.Contains(repository.GetAppenders(), a => a is FileAppender && a.Name == "FileAppender");
    }
  }
}
