/*
 * Finds files whose name or full path matches a term, taken from a text list of paths or from a
 * directory walk, and passes hits on through a bounded queue. RunSources runs on one thread while
 * another reads Queue, polls Done and may set Cancel.
 */
using System; using System.Collections.Concurrent; using System.Collections.Generic; using System.IO; using System.Linq; using System.Runtime.InteropServices; using System.Text; using System.Text.RegularExpressions; using System.Threading;
namespace MagicFinder{
/// <summary>
/// Reserved0 carries the reparse tag, and the two listed tags mark links that the walk skips. A
/// failed lookup counts as a plain directory.
/// </summary>
static class Native{[StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]private struct FindData{public uint Attributes;public System.Runtime.InteropServices.ComTypes.FILETIME Creation,Access,Write;public uint SizeHigh,SizeLow,Reserved0,Reserved1;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=260)]public string FileName;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=14)]public string Alternate;}[DllImport("kernel32.dll",EntryPoint="FindFirstFile",CharSet=CharSet.Unicode,SetLastError=true)]static extern IntPtr FindFirstFile(string file,out FindData data);[DllImport("kernel32.dll")]static extern bool FindClose(IntPtr handle);public static bool IsDirectoryLink(string path){FindData d;IntPtr h=FindFirstFile(path,out d);if(h==new IntPtr(-1))return false;FindClose(h);return d.Reserved0==0xA0000003||d.Reserved0==0xA000000C;}}
public class Scan{public volatile bool Cancel,Done;public ConcurrentQueue<Result> Queue=new ConcurrentQueue<Result>();public int Skipped;public string Error="";
public void Run(string source,bool database,string term,string[] types,bool fullPath=false){RunSources(new[]{source},database,term,types,fullPath);}
 /// <summary>
 /// Without a star the term is a plain substring test. With stars, each piece must occur in order
 /// without overlap: "ab*cd" matches "xabYcd" but not "cdab", and "*" alone matches everything.
 /// </summary>
 internal static bool Matches(string value,string term,string[] parts){
  if(parts==null)return value.IndexOf(term,StringComparison.OrdinalIgnoreCase)>=0;
  int pos=0;foreach(string part in parts){if(part.Length==0)continue;int at=value.IndexOf(part,pos,StringComparison.OrdinalIgnoreCase);if(at<0)return false;pos=at+part.Length;}
  return true;}
 /// <summary>
 /// Unexpected exceptions are logged and stored in Error, and Done is set however the run ends.
 /// </summary>
 public void RunSources(string[] sources,bool database,string term,string[] types,bool fullPath=false){ try{ string[] pattern=term.Contains("*")?term.Split('*'):null;HashSet<string> extensions=new HashSet<string>(types,StringComparer.OrdinalIgnoreCase);HashSet<string> seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 // Paths must start with a drive letter or \\server\share\. For the extension test, "Report.PDF"
 // yields "*.PDF", which matches "*.pdf" case-insensitively. Above 5000 queued results the
 // producer sleeps until the queue drains or Cancel is set.
 Action<string> consider=path=>{ if(Cancel)return;try{ if(!Regex.IsMatch(path,@"^(?:[A-Za-z]:[\\/]|\\\\[^\\]+\\[^\\]+\\)")||path.IndexOfAny(Path.GetInvalidPathChars())>=0){Skipped++;return;} string name=System.IO.Path.GetFileName(path);if(name.Length==0){Skipped++;return;} if(!extensions.Contains("*") && !extensions.Contains("*"+System.IO.Path.GetExtension(path)))return; if(!Matches(fullPath?path:name,term,pattern))return;if(seen.Add(path)){ while(Queue.Count>5000&&!Cancel)Thread.Sleep(20); if(!Cancel)Queue.Enqueue(new Result(path)); } }catch(ArgumentException){Skipped++;}};
 // Database mode reads only the first source, one path per line with quotes trimmed. Otherwise a
 // stack gives a depth-first walk, with roots pushed in reverse so the first is scanned first.
 // Access and IO errors only increment Skipped.
 if(database){ using(StreamReader r=new StreamReader(sources[0],Encoding.UTF8,true)){ string l; while(!Cancel&&(l=r.ReadLine())!=null) if(!string.IsNullOrWhiteSpace(l))consider(l.Trim().Trim('"')); } } else { var stack=new Stack<string>(); foreach(string root in sources.Reverse())stack.Push(Path.GetFullPath(root)); HashSet<string> visited=new HashSet<string>(StringComparer.OrdinalIgnoreCase); while(stack.Count>0&&!Cancel){string current=stack.Pop();if(!visited.Add(current.TrimEnd('\\','/')))continue; try{ foreach(string f in Directory.EnumerateFiles(current)){if(Cancel)break;consider(f);} }catch(UnauthorizedAccessException){Skipped++;}catch(IOException){Skipped++;} try{ foreach(string d in Directory.EnumerateDirectories(current)){if(Cancel)break;if(!Native.IsDirectoryLink(d))stack.Push(d);} }catch(UnauthorizedAccessException){Skipped++;}catch(IOException){Skipped++;} } }
 }catch(Exception ex){DiagnosticLog.Error("search",ex);Error=ex.Message;}finally{Done=true;}}}
}
