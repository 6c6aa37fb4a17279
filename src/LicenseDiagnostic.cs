/*
 * Runs a license check against an HTTPS service and shows the outcome, next to a supplier-editing
 * dialog for the finder window. LicenseIdentity keeps a per-user installation ID and random token
 * in a DPAPI-protected file, and a named mutex serializes access to that file across processes.
 * LicenseTest.Run loads or creates that identity and posts a check. On HTTP 401 it registers
 * instead, then validates the JSON reply field by field and builds a text report that leaves out
 * the token. LicenseTestForm runs its injected test on a pool thread and marshals the summary and
 * report back to the UI thread.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Net;
namespace MagicFinder
{
  public partial class FinderForm:Form{
    /// <summary>
    /// Opens a modal list of shared suppliers for adding or removing names. orderBusy and
    /// OrderButtons block other order actions until the dialog closes, and the finally resets them
    /// even if loading fails.
    /// </summary>
    async void ManageSuppliers(){
      // Does nothing while another order operation runs, when the form is not managed, or when the
      // desk snapshot does not allow orders.
      if(orderBusy||!Managed||!snapshot.desk.order)return;
      orderBusy=true;OrderButtons();
    try{
      await LoadSuppliers();
      using(Form d=new Form(){Text="Shared suppliers · "+snapshot.desk.team,ClientSize=new Size(520,390),StartPosition=FormStartPosition.CenterParent}){
      // The saving flag keeps the async handler from running twice: a second click while a post is
      // pending returns at once, and the button bar stays disabled for the same span.
      ListBox l=new ListBox(){Dock=DockStyle.Fill};l.Items.AddRange(suppliers);d.Controls.Add(l);FlowLayoutPanel b=Bar(d);b.Height=90;TextBox t=new TextBox(){Width=230};b.Controls.Add(t);bool saving=false;Action<string>change=async op=>{
        if(saving)return;
        // Add takes the trimmed text box value and Remove takes the selected entry. Blank text or
        // no selection ends the call without a request.
        string n=op=="supplier-add"?t.Text.Trim():l.SelectedItem as string;if(string.IsNullOrWhiteSpace(n))return;
        // Only removal asks for confirmation, and any answer other than Yes leaves the list
        // untouched.
        if(op=="supplier-delete"&&MessageBox.Show(d,"Remove this supplier from suggestions for everyone in this group? Existing orders stay unchanged.","Suppliers",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
        saving=true;b.Enabled=false;
        try{
          // The post runs on a pool thread so the dialog stays responsive, and it sends the
          // snapshot's configVersion with the name.
          await Task.Run(()=>PostVerified(op,snapshot.configVersion,Obj("name",n)));
          await LoadSuppliers();
          // The list is rebuilt from the reloaded suppliers array rather than edited locally. The
          // dispose check covers the dialog being gone when the await resumes.
          if(!d.IsDisposed){l.Items.Clear();l.Items.AddRange(suppliers);t.Clear();}
        }catch(Exception e){if(!d.IsDisposed)MessageBox.Show(d,e.Message);}
        finally{saving=false;if(!d.IsDisposed)b.Enabled=true;}
      };b.Controls.Add(Btn("Add",()=>change("supplier-add"),75));b.Controls.Add(Btn("Remove",()=>change("supplier-delete"),85));b.Controls.Add(Btn("Close",d.Close,110));
      // Cancelling FormClosing while saving keeps the dialog open until the pending post finishes.
      d.FormClosing+=(s,e)=>{e.Cancel=saving;};ApplyTheme(d);d.ShowDialog(this);
      }
    }catch(Exception e){MessageBox.Show(this,e.Message,"Suppliers");}
    finally{orderBusy=false;OrderButtons();}
}}
  /// <summary>
  /// Built by LoadOrCreate, which either decrypts the existing file or creates and saves a new
  /// identity.
  /// </summary>
  public sealed class LicenseIdentity{
  static readonly byte[] Entropy=Encoding.UTF8.GetBytes("MagicFinder diagnostic installation v1");
  public string Id,Token;
  public static string DefaultPath{get{return Path.Combine(DeskFiles.Root,"license-test.dat");}}
  public static LicenseIdentity LoadOrCreate(string path){
    // The lock name is the SHA-256 of the upper-cased full path, so relative or differently cased
    // spellings of one file share a lock. The Local prefix scopes the lock to the current session.
    string name;using(SHA256 sha=SHA256.Create())name="Local\\MagicFinderLicense-"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant()))).Replace("-","");
    // Waiting more than five seconds fails with IOException. An abandoned mutex still grants
    // ownership, so a crashed holder does not block later callers.
    using(Mutex gate=new Mutex(false,name)){bool owned=false;try{try{owned=gate.WaitOne(5000);}catch(AbandonedMutexException){owned=true;}if(!owned)throw new IOException("Installation file busy.");
      // Files over 16384 bytes are rejected before decryption. The plaintext must hold exactly
      // three lines: version 1, a non-empty GUID, and a 43-character URL-safe token. Anything else
      // throws rather than regenerating, and the decrypted buffer is zeroed either way.
      if(File.Exists(path)){if(new FileInfo(path).Length>16384)throw new InvalidDataException("Invalid identity size.");byte[] raw=ProtectedData.Unprotect(File.ReadAllBytes(path),Entropy,DataProtectionScope.CurrentUser);try{var p=Encoding.UTF8.GetString(raw).Split('\n');Guid id;if(p.Length!=3||p[0]!="1"||!Guid.TryParse(p[1],out id)||id==Guid.Empty||!Regex.IsMatch(p[2],"^[A-Za-z0-9_-]{43}$"))throw new InvalidDataException("Invalid identity.");return new LicenseIdentity{Id=id.ToString("D"),Token=p[2]};}finally{Array.Clear(raw,0,raw.Length);}}
      // 32 random bytes give 44 Base64 characters ending in one '='. Trimming it and swapping '+'
      // and '/' for '-' and '_' yields the 43-character token the read path accepts.
      byte[] secret=new byte[32];using(var rng=RandomNumberGenerator.Create())rng.GetBytes(secret);var created=new LicenseIdentity{Id=Guid.NewGuid().ToString("D"),Token=Convert.ToBase64String(secret).TrimEnd('=').Replace('+','-').Replace('/','_')};Array.Clear(secret,0,secret.Length);
      // CreateNew throws if the file already exists, so an existing identity is never truncated.
      // Flush(true) forces the bytes to disk before returning.
      byte[] data=Encoding.UTF8.GetBytes("1\n"+created.Id+"\n"+created.Token);byte[] protectedData;try{protectedData=ProtectedData.Protect(data,Entropy,DataProtectionScope.CurrentUser);}finally{Array.Clear(data,0,data.Length);}Directory.CreateDirectory(Path.GetDirectoryName(path));using(var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(protectedData,0,protectedData.Length);stream.Flush(true);}return created;
}finally{if(owned)gate.ReleaseMutex();}}}
}
  /// <summary>
  /// Holds the status code, content type and UTF-8 body of one reply, error replies included.
  /// </summary>
  public sealed class LicenseHttpResponse{public int Code;public string Body,ContentType;}
  /// <summary>
  /// Success is set whenever the reply passed validation, whatever the license state. Status holds
  /// that state and Raw the accepted body.
  /// </summary>
  public sealed class LicenseTestResult{public bool Success;public string Status,Summary,Report,Raw;}
  public static class LicenseTest{
    static JavaScriptSerializer Serializer(){return new JavaScriptSerializer{MaxJsonLength=1048576,RecursionLimit=16};}
    /// <summary>
    /// Only five fixed routes are accepted, so callers cannot aim the request at another server
    /// path.
    /// </summary>
    internal static HttpWebRequest CreateRequest(string route,string token){if(new[]{"api/register","api/check","api/orders","api/backup","api/activity"}.Contains(route)==false)throw new InvalidOperationException("Unsupported service route.");
      // The TLS 1.2 setting is process-wide and is applied before the request is created.
      // Redirects are refused, and the token travels as a Bearer header.
      ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;HttpWebRequest r=(HttpWebRequest)WebRequest.Create("https://license-service.example/"+route);r.Method="POST";r.ContentType="application/json; charset=utf-8";r.Accept="application/json";r.UserAgent="MagicDesk/0.17";r.AllowAutoRedirect=false;r.Timeout=20000;r.ReadWriteTimeout=10000;r.UseDefaultCredentials=false;r.Proxy=WebRequest.DefaultWebProxy;r.Headers["X-MagicDesk-Version"]="14";r.Headers[HttpRequestHeader.Authorization]="Bearer "+token;r.Headers[HttpRequestHeader.CacheControl]="no-cache";return r;}
    /// <summary>
    /// Error statuses arrive as WebException, and their attached response is read like a success so
    /// callers can branch on the code. Failures with no response are rethrown. The body is read in
    /// 4 KiB chunks and throws once it would pass 1 MiB.
    /// </summary>
    internal static LicenseHttpResponse Send(string route,string body,string token){HttpWebRequest r=CreateRequest(route,token);byte[] data=Encoding.UTF8.GetBytes(body);r.ContentLength=data.Length;using(Stream o=r.GetRequestStream())o.Write(data,0,data.Length);HttpWebResponse response;try{response=(HttpWebResponse)r.GetResponse();}catch(WebException ex){response=ex.Response as HttpWebResponse;if(response==null)throw;}using(response)using(Stream input=response.GetResponseStream())using(MemoryStream output=new MemoryStream()){byte[] buffer=new byte[4096];int read;while((read=input.Read(buffer,0,buffer.Length))>0){if(output.Length+read>1048576)throw new InvalidDataException("Response too large.");output.Write(buffer,0,read);}return new LicenseHttpResponse{Code=(int)response.StatusCode,ContentType=response.ContentType,Body=Encoding.UTF8.GetString(output.ToArray())};}}
    /// <summary>
    /// Accepts only a present string of 1 to max characters with no control characters. For
    /// example, a 36-character GUID passes with max 40, but a value containing a newline throws.
    /// </summary>
    internal static string RequiredText(Dictionary<string,object>data,string key,int max){object value;if(!data.TryGetValue(key,out value)||!(value is string))throw new InvalidDataException("Missing field: "+key);string text=(string)value;if(text.Length==0||text.Length>max||text.Any(c=>char.IsControl(c)))throw new InvalidDataException("Invalid field: "+key);return text;}
    /// <summary>
    /// Expands a leading %USERPROFILE% or %OneDriveCommercial% token case-insensitively, or returns
    /// a note if the variable is unset. For example, %USERPROFILE%\Docs with C:\Users\a becomes
    /// C:\Users\a\Docs. Other paths, including %CompanyRoot% ones, return unchanged.
    /// </summary>
    internal static string ResolveTemplate(string path){foreach(string root in new[]{"USERPROFILE","OneDriveCommercial"}){string token="%"+root+"%";if(path.StartsWith(token,StringComparison.OrdinalIgnoreCase)){string resolved=Environment.GetEnvironmentVariable(root);return string.IsNullOrWhiteSpace(resolved)?"Unavailable on this computer ("+token+")":resolved+path.Substring(token.Length);}}return path;}
    public static LicenseTestResult Run(){return Run(LicenseIdentity.DefaultPath,Send);}
    /// <summary>
    /// stage names the current step and goes into the report, showing where a failure stopped.
    /// result starts as a failure and is upgraded only after full validation.
    /// </summary>
    internal static LicenseTestResult Run(string identityPath,Func<string,string,string,LicenseHttpResponse>send){string stage="read installation file";StringBuilder sb=new StringBuilder();Stopwatch sw=Stopwatch.StartNew();LicenseTestResult result=new LicenseTestResult{Status="error",Summary="FAILED - License diagnostic did not complete."};
      sb.AppendLine("Magic Desk Rev 0.17 - license diagnostic");sb.AppendLine("UTC: "+DateTime.UtcNow.ToString("o"));sb.AppendLine("Server: https://license-service.example/");sb.AppendLine("HTTPS POST / TLS 1.2 set before request creation / system proxy / certificate validation enabled / redirects disabled.");sb.AppendLine("Signed license required for the main window.");sb.AppendLine("Sends Windows username during registration, installation ID and a random installation credential.");sb.AppendLine("No file contents or local search-folder list sent. Credential excluded from this report.");
      // A check is always sent first. Only a 401 triggers registration, which adds the Windows
      // username, and its reply then replaces the check reply for everything below.
      try{LicenseIdentity identity=LicenseIdentity.LoadOrCreate(identityPath);sb.AppendLine("Installation ID: "+identity.Id);sb.AppendLine("Windows username: "+Environment.UserName);var ser=Serializer();string body=ser.Serialize(new Dictionary<string,object>{{"installationId",identity.Id}});stage="HTTPS license check";LicenseHttpResponse res=send("api/check",body,identity.Token);sb.AppendLine("Check HTTP status: "+res.Code);if(res.Code==401){body=ser.Serialize(new Dictionary<string,object>{{"installationId",identity.Id},{"username",Environment.UserName}});stage="HTTPS installation registration";res=send("api/register",body,identity.Token);sb.AppendLine("Registration HTTP status: "+res.Code);}
      // Any status other than 200 ends here without parsing the body. A 401 at this point can only
      // come from the registration attempt.
      if(res.Code!=200){sb.AppendLine("Response content type: "+res.ContentType);result.Summary=res.Code==429?"FAILED - Too many requests. Please try again later.":res.Code==401?"FAILED - Installation authentication rejected. Keep the report for diagnosis.":"FAILED - Server or proxy returned HTTP "+res.Code+".";}
      else{stage="validate server response";if(res.Body==null||res.Body.Length>1048576||res.ContentType==null||!res.ContentType.StartsWith("application/json",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Unexpected response format.");var value=ser.DeserializeObject(res.Body) as Dictionary<string,object>;if(value==null)throw new InvalidDataException("Invalid JSON response.");if(RequiredText(value,"mode",30)!="diagnostic"||RequiredText(value,"installationId",40)!=identity.Id)throw new InvalidDataException("Unexpected diagnostic response.");string state=RequiredText(value,"status",20);if(new[]{"pending","active","disabled","rejected","revoked"}.Contains(state)==false)throw new InvalidDataException("Unexpected status.");object rawFolders;if(!value.TryGetValue("folders",out rawFolders)||!(rawFolders is object[]))throw new InvalidDataException("Missing folder list.");object[] folders=(object[])rawFolders;if(folders.Length>50||(state!="active"&&folders.Length!=0))throw new InvalidDataException("Unexpected folder list.");StringBuilder folderText=new StringBuilder();
        // Only an active license must carry a GUID licenseId, a username and an int configVersion
        // of at least 1. A version sent as a string or fraction does not deserialize to int and is
        // rejected.
        if(state=="active"){Guid licenseId;if(!Guid.TryParse(RequiredText(value,"licenseId",40),out licenseId))throw new InvalidDataException("Invalid license ID.");folderText.AppendLine("Licensed username: "+RequiredText(value,"username",80));if(!value.TryGetValue("configVersion",out rawFolders)||!(rawFolders is int)||(int)rawFolders<1)throw new InvalidDataException("Invalid configuration version.");folderText.AppendLine("Configuration version: "+rawFolders);}
        // Each template must start with a drive root, a UNC server and share, or one of three
        // tokens followed by a slash. D:\Shared and \\srv\team pass, but Shared\Docs throws and
        // fails the whole reply.
        folderText.AppendLine("Assigned folders: "+folders.Length);foreach(object item in folders){var folder=item as Dictionary<string,object>;if(folder==null)throw new InvalidDataException("Invalid folder.");string name=RequiredText(folder,"name",40),template=RequiredText(folder,"pathTemplate",2048);if(!Regex.IsMatch(template,@"^(?:[A-Za-z]:[\\/]|\\\\[^\\]+\\[^\\]+|%(?:USERPROFILE|ONEDRIVECOMMERCIAL|CompanyRoot)%[\\/])",RegexOptions.IgnoreCase))throw new InvalidDataException("Invalid folder path.");folderText.AppendLine("- "+name);folderText.AppendLine("  Template: "+template);folderText.AppendLine("  This computer: "+ResolveTemplate(template));}
        // All five states count as success because the reply was valid, so the summary text is
        // what tells the user the license outcome.
        sb.AppendLine("Server status: "+state);sb.Append(folderText);stage="response accepted";result.Success=true;result.Status=state;result.Raw=res.Body;switch(state){case "pending":result.Summary="PENDING - Installation registered. Approve its ID in the admin panel, then run this test again.";break;case "active":result.Summary="ACTIVE - License and folder list received.";break;case "disabled":result.Summary="DISABLED - Server reports a disabled license. ";break;case "revoked":result.Summary="REVOKED - This installation was revoked. ";break;default:result.Summary="REJECTED - Activation request rejected. ";break;}}}
      catch(WebException ex){sb.AppendLine("Network error: "+ex.Status);sb.AppendLine(StartupDiagnostics.Describe(ex));result.Summary="FAILED - Network request failed ("+ex.Status+").";}
      catch(Exception ex){sb.AppendLine("Error: "+StartupDiagnostics.Describe(ex));result.Summary="FAILED - Cannot read the installation file or validate the server response. See the report.";}
      // The footer is appended on both the success and the failure paths, so the report always
      // ends with the last stage, the duration and the summary.
      sb.AppendLine("Stage: "+stage);sb.AppendLine("Duration: "+sw.ElapsedMilliseconds+" ms");sb.AppendLine("Result: "+result.Summary);sb.AppendLine("A network failure alone does not identify the firewall as its cause.");result.Report=sb.ToString();return result;
    }
  }
  public sealed class LicenseTestForm:Form{
  readonly Label summary=new Label();readonly TextBox report=new TextBox();readonly Button run=new ThemeButton{Text="Register / check"},save=new ThemeButton{Text="Save report..."},close=new ThemeButton{Text="Close"};
    /// <summary>
    /// running blocks overlapping runs and is cleared only inside the UI-thread callback.
    /// </summary>
    readonly Func<LicenseTestResult>runner;bool running;
    public LicenseTestForm():this(StartupDiagnostics.Run){}
    /// <summary>
    /// Save stays disabled until a run completes. Reports are written as UTF-8 with a BOM, and a
    /// write failure shows a message instead of throwing. Esc triggers Close through CancelButton.
    /// </summary>
    internal LicenseTestForm(Func<LicenseTestResult>test){runner=test;Text="Magic Desk - License diagnostic";ClientSize=new Size(800,530);MinimumSize=new Size(720,470);StartPosition=FormStartPosition.CenterParent;Font=new Font("Segoe UI",10);MinimizeBox=false;summary.Text="Run the test to register this Windows user or check its license. The main window still requires a valid license.";summary.SetBounds(18,16,764,64);summary.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;report.Multiline=true;report.ReadOnly=true;report.ScrollBars=ScrollBars.Both;report.WordWrap=false;report.SetBounds(18,85,764,368);report.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;report.Text="Server: https://license-service.example/"+Environment.NewLine+Environment.NewLine+"Register / check sends your Windows username, installation ID and a random credential to your license server."+Environment.NewLine+"The credential is stored locally, protected for this Windows account."+Environment.NewLine+"No files or local search-folder list are uploaded. Folder access is applied by Magic Desk."+Environment.NewLine+Environment.NewLine+"Reports contain your username, installation ID and assigned folder paths, but no credential.";run.SetBounds(18,477,175,34);save.SetBounds(205,477,160,34);close.SetBounds(657,477,125,34);run.Anchor=save.Anchor=AnchorStyles.Bottom|AnchorStyles.Left;close.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;save.Enabled=false;close.DialogResult=DialogResult.Cancel;Controls.AddRange(new Control[]{summary,report,run,save,close});AcceptButton=run;CancelButton=close;run.Click+=(s,e)=>StartTest();save.Click+=(s,e)=>{using(SaveFileDialog dialog=new SaveFileDialog{Filter="Text report (*.txt)|*.txt",FileName="MagicFinder-license-test.txt",OverwritePrompt=true}){if(dialog.ShowDialog(this)==DialogResult.OK)try{File.WriteAllText(dialog.FileName,report.Text,new UTF8Encoding(true));}catch(Exception){MessageBox.Show(this,"Unable to save the report. Choose another folder.","Magic Desk");}}};}
    /// <summary>
    /// A runner exception becomes a generic failed result. The update is posted only if the handle
    /// exists, and catching InvalidOperationException covers the handle being destroyed between
    /// that check and BeginInvoke.
    /// </summary>
    void StartTest(){if(running)return;running=true;run.Enabled=false;save.Enabled=false;summary.Text="Contacting license server... Please wait.";ThreadPool.QueueUserWorkItem(_=>{LicenseTestResult result;try{result=runner();}catch(Exception){result=new LicenseTestResult{Summary="FAILED - Unexpected diagnostic error.",Report="The diagnostic could not complete."};}try{if(!IsDisposed&&IsHandleCreated)BeginInvoke((Action)(()=>{if(IsDisposed||Disposing)return;summary.Text=result.Summary;report.Text=result.Report;running=false;run.Enabled=true;save.Enabled=true;}));}catch(InvalidOperationException){}});}
  }
}
