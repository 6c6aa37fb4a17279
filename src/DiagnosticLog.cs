/*
 * Appends timestamped, session-tagged lines to a rotating log file and sends unhandled UI and
 * domain exceptions and process exit into it. Start sets the path and must run first; until then
 * Write does nothing.
 */
using System; using System.Diagnostics; using System.IO; using System.Reflection; using System.Text; using System.Threading; using System.Windows.Forms;
namespace MagicFinder{
/// <summary>
/// session tags each line of this run with eight hex characters from a new GUID; hooks keeps the
/// event handlers from being attached twice.
/// </summary>
public static class DiagnosticLog{static readonly object gate=new object();static string file,session=Guid.NewGuid().ToString("N").Substring(0,8);static bool hooks;
public static void Start(string folder=null){lock(gate){file=Path.Combine(folder??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MagicDesk","Logs"),"MagicDesk.log");}Write("start Rev 0.17");
 if(!hooks){hooks=true;Application.ThreadException+=(s,e)=>{Error("ui_unhandled",e.Exception);MessageBox.Show("An unexpected error occurred. Please restart Magic Desk. Details are available in Settings > Open diagnostic log.","Magic Desk",MessageBoxButtons.OK,MessageBoxIcon.Error);};AppDomain.CurrentDomain.UnhandledException+=(s,e)=>Error("unhandled",e.ExceptionObject as Exception);AppDomain.CurrentDomain.ProcessExit+=(s,e)=>Write("process_exit");}}
/// <summary>
/// Past 512 KiB, .1 moves to .2 and the current file becomes .1, so at most three files exist;
/// every error is swallowed.
/// </summary>
public static void Write(string message){lock(gate){try{if(file==null)return;Directory.CreateDirectory(Path.GetDirectoryName(file));if(File.Exists(file)&&new FileInfo(file).Length>512*1024){if(File.Exists(file+".2"))File.Delete(file+".2");if(File.Exists(file+".1"))File.Move(file+".1",file+".2");File.Move(file,file+".1");}File.AppendAllText(file,DateTime.UtcNow.ToString("o")+" ["+session+"] "+message+Environment.NewLine,Encoding.UTF8);}catch{}}}
/// <summary>
/// Only the type name and HRESULT are recorded, not the message; an HResult of -2147024891 prints
/// as 80070005.
/// </summary>
public static void Error(string context,Exception e){Write(context+" error="+(e==null?"unknown":(e.GetType().FullName+" HRESULT="+e.HResult.ToString("X8"))));}
/// <summary>
/// Falls back to the default folder if Start was never called.
/// </summary>
public static void Open(){if(file==null)Start(null);Write("log_opened");Process.Start(new ProcessStartInfo(file){UseShellExecute=true});}}
}
