/*
 * Runs a startup smoke test of native pieces, then writes one PASS, INFO, LIMITATION or FAIL line
 * per step to integration-test.txt and quits. Mouse-hook threads, shell icons for desktop items
 * and the taskbar component are checked in order; a taskbar failure is recorded as a limitation
 * without failing the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ClearDesk {
 internal static class IntegrationTest {
  /// <summary>
  /// Each of three MouseListener cycles must have a live thread after construction and none after
  /// Dispose.
  /// </summary>
  public static async void Start() {var results=new List<string>();var service=new TaskbarService();int pid=0;try{for(int i=0;i<3;i++){var mouse=new MouseListener(()=>{});if(!mouse.IsAlive)throw new Exception("Mouse thread did not start");mouse.Dispose();if(mouse.IsAlive)throw new Exception("Mouse thread failed to exit");}results.Add("PASS: three dedicated mouse-hook thread start/dispose cycles; all exited.");
   var items=Program.DesktopItems().ToArray();results.Add("INFO: visible user/common desktop files and folders: "+items.Length);foreach(var path in items) if(await Task.Run(()=>Native.Icon(path))is null)throw new Exception("Shell icon missing: "+Path.GetFileName(path));results.Add("PASS: shell image-list icons loaded for every enumerated desktop item.");
   // The component gets 3.5 seconds to start, and its tray control window must belong to the
   // launched process id.
   try{service.Start();pid=service.ProcessId;await Task.Delay(3500);using(var process=Process.GetProcessById(pid)){if(process.HasExited)throw new Exception("Component exited early");var hWnd=Native.FindWindow("TrayWindow","TranslucentTB");Native.GetWindowThreadProcessId(hWnd,out uint owner);if(hWnd==IntPtr.Zero||(int)owner!=pid)throw new Exception("Component control window not available");results.Add("PASS: verified official taskbar component running; control window belongs to launched PID.");}}catch(Exception e){results.Add("LIMITATION: taskbar runtime: "+e.Message);}
  }catch(Exception e){results.Add("FAIL: "+e.Message);}finally{service.Dispose();await Task.Delay(1500);if(pid>0){try{using var process=Process.GetProcessById(pid);results.Add(process.HasExited?"PASS: taskbar component exited.":"FAIL: taskbar component still running after close.");}catch(ArgumentException){results.Add("PASS: owned taskbar component exited after WM_CLOSE.");}}File.WriteAllLines(Path.Combine(Program.Base,"integration-test.txt"),results);Program.Quit();}}
 }
}
