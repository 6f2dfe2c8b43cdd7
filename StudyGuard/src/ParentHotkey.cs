/*
 * Registers a system-wide Ctrl+Alt+P hotkey (no auto-repeat) on a hidden message-only window and
 * runs the given action each time Windows posts it; Dispose releases both the hotkey and the
 * window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
namespace StudyGuard{public sealed class ParentHotkey:IDisposable{readonly HwndSource source;readonly Action activate;public bool Registered{get;private set;}public ParentHotkey(Action activate){this.activate=activate;var p=new HwndSourceParameters("StudyGuard.ParentHotkey"){ParentWindow=new IntPtr(-3),WindowStyle=0,Width=0,Height=0};source=new HwndSource(p);source.AddHook(Hook);Registered=RegisterHotKey(source.Handle,7101,2+1+16384,80);}
/// <summary>
/// Only WM_HOTKEY messages carrying id 7101 are marked handled; every other message passes through.
/// </summary>
[DllImport("user32.dll",SetLastError=true)]static extern bool RegisterHotKey(IntPtr window,int id,uint modifiers,uint key);[DllImport("user32.dll")]static extern bool UnregisterHotKey(IntPtr window,int id);const int HotkeyMessage=0x0312;IntPtr Hook(IntPtr hwnd,int message,IntPtr wParam,IntPtr lParam,ref bool handled){if(message==HotkeyMessage&&wParam.ToInt32()==7101){handled=true;activate();}return IntPtr.Zero;}
/// <summary>
/// Unregisters only if registration succeeded.
/// </summary>
public void Dispose(){if(Registered)UnregisterHotKey(source.Handle,7101);source.RemoveHook(Hook);source.Dispose();Registered=false;}}}
