/*
 * Loads and saves user settings as XML under the local application data folder. Load starts from
 * built-in defaults and keeps only stored values that pass validation. Save writes a uniquely
 * named temporary file first and only then swaps it in, so a failed write leaves the existing
 * settings file untouched.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Text.RegularExpressions; using System.Xml.Linq;
namespace MagicFinder{
public class Preferences{public List<FileType> FileTypes;public string Theme;public float FontSize;public const float DefaultResultsFontSize=9f;public bool SearchFullPath;
public static readonly string[] Themes={"Graphite","Dark","Light","Graphite Steel","Blue","Sepia"};
public static string FilePath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MagicDesk","settings.xml");
/// <summary>
/// A theme name starting with R and ending in chling becomes Blue. Unknown themes, patterns other
/// than * or *.letters-and-digits, duplicates and font sizes outside 8 to 16 are dropped and the
/// default is kept. A present FileTypes element replaces the defaults even if nothing in it
/// survives, leaving the list empty. Any failure is logged and the partly filled object is
/// returned.
/// </summary>
public static Preferences Load(string baseDir){Preferences p=new Preferences();try{if(File.Exists(FilePath)){ XElement r=XElement.Load(FilePath);string th=(string)r.Element("Theme");if(th!=null&&(th.StartsWith("R",StringComparison.OrdinalIgnoreCase)&&th.EndsWith("chling",StringComparison.OrdinalIgnoreCase)))th="Blue";if(Themes.Contains(th))p.Theme=th;bool fp;if(bool.TryParse((string)r.Element("SearchFullPath"),out fp))p.SearchFullPath=fp;XElement ft=r.Element("FileTypes");if(ft!=null){p.FileTypes.Clear();HashSet<string> seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(XElement e in ft.Elements("Type")){string pattern=((string)e.Attribute("Pattern")??"").ToLowerInvariant();bool sel;bool.TryParse((string)e.Attribute("Selected"),out sel);if(Regex.IsMatch(pattern,@"^(\*|\*\.[a-z0-9]+)$")&&seen.Add(pattern))p.FileTypes.Add(new FileType(pattern,sel));}}float font=DefaultResultsFontSize;if(float.TryParse((string)r.Element("FontSize"),NumberStyles.Float,CultureInfo.InvariantCulture,out font)&&font>=8f&&font<=16f)p.FontSize=font;}}catch(Exception ex){DiagnosticLog.Error("settings_load",ex);}
return p;}
/// <summary>
/// The finally removes the temporary file if writing or swapping failed.
/// </summary>
public void Save(){Directory.CreateDirectory(Path.GetDirectoryName(FilePath));string t=FilePath+"."+Guid.NewGuid().ToString("N")+".tmp";try{new XElement("MagicDesk",new XElement("FileTypes",FileTypes.Select(x=>new XElement("Type",new XAttribute("Pattern",x.Pattern),new XAttribute("Selected",x.Selected)))),new XElement("Theme",Theme),new XElement("SearchFullPath",SearchFullPath),new XElement("FontSize",FontSize.ToString(CultureInfo.InvariantCulture))).Save(t);if(File.Exists(FilePath))File.Replace(t,FilePath,null);else File.Move(t,FilePath);}finally{if(File.Exists(t))File.Delete(t);}}
public Preferences(){
  string[] all={"*.ard","*.mcam","*.step","*.stp","*.txt","*.pdf","*.dxf","*.dwg","*"};
  // Only the first two patterns, *.ard and *.mcam, start selected.
  FileTypes=new List<FileType>(all.Select((s,i)=>new FileType(s,i<2)));Theme="Graphite";FontSize=DefaultResultsFontSize;}
    public class FileType{public string Pattern;public bool Selected;public FileType(string pattern,bool selected){Pattern=pattern;Selected=selected;}}
}
}
