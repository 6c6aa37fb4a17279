/*
 * Pairs a full path with its file-name part for display.
 */
using System.IO;
namespace MagicFinder{
public class Result{public string Name,Path;public Result(string p){Path=p;Name=System.IO.Path.GetFileName(p);}}
}
