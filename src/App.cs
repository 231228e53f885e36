/*
 * Installs a low-level mouse hook on its own background STA thread and reports mouse-button
 * presses to a callback on the WPF dispatcher of Program.App. The constructor blocks until the
 * hook thread has tried to install the hook, waiting at most 2000 ms, and throws if no hook exists
 * by then. Dispose posts WM_QUIT to end the hook thread's message loop, and the loop's finally
 * block then unhooks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.IO;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Linq;
using System.Threading;
using System.Windows.Markup;
using System.Net.Http;
using System.Windows.Documents;
using System.Security.Cryptography;
using System.Security.Permissions;
using IOPath=System.IO.Path;
namespace ClearDesk{
static class PointConversion{
 public static Point ToPoint(this System.Drawing.Point p)=>new Point(p.X,p.Y);
}
sealed class OutsideClickWatcher:IDisposable{
 /// <summary>
 /// The delegate is kept in a field so it stays reachable for as long as unmanaged code holds the
 /// hook pointer to it.
 /// </summary>
 readonly Thread thread;Native.MouseProc callback;readonly Action<Native.POINT> action;
 readonly ManualResetEvent ready=new ManualResetEvent(false);
 IntPtr hook;uint threadId;volatile bool disposed;
 /// <summary>
 /// Incremented only after a hook is installed, and decremented in Dispose.
 /// </summary>
 public static int ActiveCount;
 public OutsideClickWatcher(Action<Native.POINT> callbackAction){
  action=callbackAction;
  thread=new Thread(Run){IsBackground=true,Name="ClearDesk launchpad outside clicks"};
  thread.SetApartmentState(ApartmentState.STA);thread.Start();
  if(!ready.WaitOne(2000)||hook==IntPtr.Zero){Dispose();throw new InvalidOperationException("启动台外部点击监听不可用。");}
  ActiveCount++;
 }
 void Run(){
  // ready is set whether or not the hook was installed, so the waiting constructor wakes either
  // way and then checks hook itself.
  threadId=GetCurrentThreadId();callback=Mouse;hook=Native.SetWindowsHookEx(Native.WH_MOUSE_LL,callback,Native.GetModuleHandle(null),0);ready.Set();
  if(hook==IntPtr.Zero)return;
  // Low-level hook callbacks are delivered through this thread's message loop. When WM_QUIT ends
  // the loop, the finally block removes the hook.
  try{System.Windows.Forms.Application.Run();}finally{Native.UnhookWindowsHookEx(hook);hook=IntPtr.Zero;}
 }
 IntPtr Mouse(int code,IntPtr w,IntPtr l){
  long message=w.ToInt64();
  if(!disposed&&code>=0&&(message==Native.WM_LBUTTONDOWN||message==0x204||message==0x207)){
   var info=(Native.MOUSE)Marshal.PtrToStructure(l,typeof(Native.MOUSE));
   // The hook callback only queues work and returns. disposed is checked again on the pool thread
   // and on the dispatcher, so clicks caught just before Dispose are dropped.
   ThreadPool.QueueUserWorkItem(_=>{
    if(!disposed&&Program.App!=null)try{Program.App.Dispatcher.BeginInvoke(new Action(()=>{if(!disposed)action(info.pt);}));}catch{}
   });
  }
  // The event is always passed on to the next hook, so the click is never swallowed.
  return Native.CallNextHookEx(hook,code,w,l);
 }
 public void Dispose(){
  if(disposed)return;disposed=true;
  if(hook!=IntPtr.Zero)ActiveCount=Math.Max(0,ActiveCount-1);
  if(threadId!=0)PostThreadMessage(threadId,Native.WM_QUIT,IntPtr.Zero,IntPtr.Zero);
  // Join is skipped when Dispose runs on the hook thread itself, because a thread cannot wait for
  // itself to finish.
  if(thread!=null&&thread!=Thread.CurrentThread)thread.Join(500);
 }
 [DllImport("kernel32.dll")]static extern uint GetCurrentThreadId();
 [DllImport("user32.dll")]static extern bool PostThreadMessage(uint thread,uint msg,IntPtr w,IntPtr l);
}
}
