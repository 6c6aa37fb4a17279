/*
 * Builds the desk side of the finder window: theming for the results grid, four tab pages (search,
 * links, notes, orders), and editing of personal links and categories kept as XML files. A license
 * snapshot controls which tabs are allowed and supplies company folders, database, shortcuts and
 * categories. Managed is true only for an active snapshot with schema 1. ApplySnapshot checks a
 * new snapshot, stops any running scan, rebuilds the sources and then calls RepaintDesk to show
 * the allowed tabs. Personal links and extra categories are read from DeskFiles.Root at startup
 * and written back through DeskFiles.Store after each edit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;

namespace MagicFinder {
public partial class FinderForm:Form{
/// <summary>
/// The new results font is assigned before the old one is disposed, so the grid never holds a
/// disposed font. Row height is at least 34: font size 10 gives 30, so 34 is used, while size 16
/// gives 36. The gear image is replaced the same way.
/// </summary>
public void ApplyGrid(){Grid.BackgroundColor=Surface;Grid.DefaultCellStyle.BackColor=Surface;Grid.DefaultCellStyle.ForeColor=Ink;Grid.AlternatingRowsDefaultCellStyle.BackColor=Background;Grid.DefaultCellStyle.SelectionBackColor=SelectedColor;Grid.DefaultCellStyle.SelectionForeColor=Ink;Grid.ColumnHeadersDefaultCellStyle.BackColor=Pref.Theme=="Graphite"?Hex("#656565"):Pref.Theme=="Sepia"?Hex("#E5D7BD"):Background;Grid.ColumnHeadersDefaultCellStyle.ForeColor=Pref.Theme=="Graphite"?Color.White:Ink;Grid.ColumnHeadersDefaultCellStyle.Font=new Font("Segoe UI Semibold",10);Grid.GridColor=Pref.Theme=="Sepia"?Hex("#BFA47B"):Background;Grid.CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal;Font old=resultsFont;resultsFont=new Font("Segoe UI",Pref.FontSize);Grid.DefaultCellStyle.Font=resultsFont;if(old!=null)old.Dispose();Grid.RowTemplate.Height=Math.Max(34,(int)Pref.FontSize+20);menu.BackColor=Surface;menu.ForeColor=Ink;menu.RenderMode=ToolStripRenderMode.System;ApplyTheme(typePanel);LayoutSources();var oldGear=settings.Image;settings.Image=Gear(Ink);if(oldGear!=null)oldGear.Dispose();
// These theme overrides are assigned after everything else in this method, so they take the place
// of the colors set earlier.
if(Pref.Theme=="Sepia"){sourcePanel.BackColor=Hex("#E5D7BD");footer.ForeColor=status.ForeColor=Hex("#6B5A44");search.BackColor=Hex("#7B4C2C");search.ForeColor=Color.White;}if(Pref.Theme=="Blue"){title.ForeColor=Color.FromArgb(0,75,125);search.BackColor=Color.FromArgb(0,91,151);search.ForeColor=Color.White;}}
/// <summary>
/// Besides the child components, this frees the cached images and the results font that ApplyGrid
/// creates.
/// </summary>
protected override void Dispose(bool disposing){if(disposing){timer.Dispose();popup.Dispose();menu.Dispose();if(settings.Image!=null)settings.Image.Dispose();if(logo.Image!=null)logo.Image.Dispose();foreach(var image in images.Values)image.Dispose();if(resultsFont!=null)resultsFont.Dispose();}base.Dispose(disposing);}
/// <summary>
/// Every desk feature depends on this check, so any other status or schema leaves all tabs
/// disallowed.
/// </summary>
bool Managed=>snapshot!=null&&snapshot.status=="active"&&snapshot.desk!=null&&snapshot.desk.schema==1;
/// <summary>
/// Folder path templates are expanded with Local.Resolve, and a null folder list gives no folders.
/// </summary>
IEnumerable<FolderSource> EffectiveFolders()=>Managed?(snapshot.folders??new DeskFolder[0]).Select(x=>new FolderSource(x.name,Local.Resolve(x.pathTemplate))):Enumerable.Empty<FolderSource>();
string EffectiveDatabase()=>Managed?Local.Resolve(snapshot.desk.database??""):"";
/// <summary>
/// The logo is copied into a new Bitmap so that its resource stream can be closed, because an image
/// from Image.FromStream needs its stream to stay open.
/// </summary>
void InitDesk(Control[] searchable){searchControls=searchable;title.Left=76;title.Width=210;Bitmap markImage;
using(var markStream=typeof(FinderForm).Assembly.GetManifestResourceStream("MagicDesk.Mark.png"))using(var image=Image.FromStream(markStream))markImage=new Bitmap(image);
var mark=new PictureBox{Image=markImage,SizeMode=PictureBoxSizeMode.Zoom,AccessibleName="Magic Desk logo"};
// Clicking the logo while holding Shift and Control together opens diagnostics.
mark.SetBounds(22,20,43,43);mark.Click+=delegate{if((ModifierKeys&(Keys.Shift|Keys.Control))==(Keys.Shift|Keys.Control))Diagnostics();};
tabSearch.SetBounds(330,23,110,38);tabLinks.SetBounds(447,23,110,38);tabSearch.Click+=delegate{SwitchTab(false);};tabLinks.Click+=delegate{SwitchTab(true);};
linksPage.SetBounds(24,82,1052,552);linksPage.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
InitPages(mark);
// A missing links file leaves the personal list as it is. Any read error sets linksReadError,
// which later blocks every edit, so the unread file is never overwritten.
InitHandlers();string f;try{f=Path.Combine(DeskFiles.Root,"links.xml");if(File.Exists(f))personal=XElement.Load(f).Elements("link").Select(x=>new DeskLink{name=(string)x.Attribute("name"),category=(string)x.Attribute("category"),target=(string)x.Attribute("target")}).ToList();}catch{linksReadError=true;status.Text="Could not load personal links. Original file preserved.";}RepaintDesk();ApplyTheme(this);}
void SwitchTab(bool links){SelectPage(links?1:0);}
/// <summary>
/// Opening a link checks for existence only when the target passes ValidPath, so web addresses skip
/// that check. Edits work on the copy in values, and personal is replaced only after the store
/// succeeds. Company links are refused because they are not in the personal list.
/// </summary>
void LinkAction(string op,DeskLink link=null){if(page!=1||Managed&&!snapshot.desk.links)return;if(op!="Add link"&&link==null)return;try{if(op=="Open"){if(!DeskFiles.Target(link.target))throw new IOException("Invalid target.");string path=Local.Resolve(link.target);if(DeskFiles.ValidPath(link.target)&&!File.Exists(path)&&!Directory.Exists(path))throw new IOException("File or folder unavailable.");OpenTarget(path);return;}if(linksReadError)throw new IOException("Personal link storage could not be loaded.");if(op!="Add link"&&!personal.Contains(link)){MessageBox.Show(this,"Company links are managed in the license panel.","Magic Desk");return;}var values=personal.ToList();
// Remove asks for confirmation first. Add and Edit share one dialog, which Edit fills in from the
// existing link.
if(op=="Remove"){if(MessageBox.Show(this,"Remove this personal link?","Magic Desk",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;values.Remove(link);}else using(var form=new Form{Text=op,ClientSize=new Size(620,240),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false}){var name=new TextBox{Text=op=="Edit"?link.name:"",MaxLength=80};var target=new TextBox{Text=op=="Edit"?link.target:"",MaxLength=2048};
name.SetBounds(100,18,490,27);target.SetBounds(100,59,490,27);var file=new ThemeButton{Text="File..."};var folder=new ThemeButton{Text="Folder..."};var save=new ThemeButton{Text="Save"};var cancel=new ThemeButton{Text="Cancel",DialogResult=DialogResult.Cancel};
file.SetBounds(100,99,110,32);folder.SetBounds(222,99,110,32);save.SetBounds(370,194,100,32);cancel.SetBounds(484,194,106,32);
var group=new ComboBox{DropDownStyle=ComboBoxStyle.DropDown,MaxLength=100};
group.SetBounds(100,145,490,30);group.Items.AddRange(Categories().ToArray());group.Text=op=="Edit"?Group(link):"";form.Controls.Add(group);form.Controls.Add(new Label{Text="Category",Left=12,Top=149});
file.Click+=delegate{using(var dialog=new OpenFileDialog())if(dialog.ShowDialog(form)==DialogResult.OK)target.Text=dialog.FileName;};
folder.Click+=delegate{using(var dialog=new FolderBrowserDialog())if(dialog.ShowDialog(form)==DialogResult.OK)target.Text=dialog.SelectedPath;};
// If validation fails, DialogResult is left unset, so the dialog stays open for correction.
save.Click+=delegate{target.Text=NormalizeTarget(target.Text);if(name.Text.Trim().Length==0||!DeskFiles.Target(target.Text.Trim())){MessageBox.Show(form,"Enter a name and a full file path, folder path or HTTP(S) address.");return;}form.DialogResult=DialogResult.OK;};
form.Controls.AddRange(new Control[]{new Label{Text="Name",Left=12,Top=21,Width=84},new Label{Text="Location",Left=12,Top=62,Width=84},name,target,file,folder,save,cancel});form.AcceptButton=save;form.CancelButton=cancel;ApplyTheme(form);if(form.ShowDialog(this)!=DialogResult.OK)return;
// The category is checked after the dialog closes, so "A/B/C" (three parts) throws away the entry.
// Edit replaces the item at the old link's position.
if(group.Text.Split('/').Length>2){MessageBox.Show(this,"Use Category or Category/Subcategory.");return;}var item=new DeskLink{category=group.Text.Trim(),name=name.Text.Trim(),target=target.Text.Trim()};if(op=="Edit")values[values.IndexOf(link)]=item;else values.Add(item);}
// The whole file is rewritten each time, and a null category is saved as an empty attribute. Any
// failure is shown in a message box and leaves personal unchanged.
var doc=new XElement("links",values.Select(l=>new XElement("link",new XAttribute("category",l.category??""),new XAttribute("name",l.name),new XAttribute("target",l.target))));DeskFiles.Store("links.xml",Encoding.UTF8.GetBytes(doc.ToString()));personal=values;ReloadLinks();}catch(Exception error){MessageBox.Show(this,error.Message,"Magic Desk");}}
void ApplySnapshot(DeskSnapshot s)
{
// A null snapshot, or an active one without a schema 1 desk, is treated as needing a newer server.
if(s==null||s.status=="active"&&(s.desk==null||s.desk.schema!=1))throw new InvalidDataException("Server upgrade required.");
// An active snapshot needs folder and shortcut lists, at least one enabled feature, and valid
// paths and targets. Otherwise this throws before any state is changed.
if(s.status=="active"&&(s.folders==null||s.desk.shortcuts==null||(!s.desk.links&&!s.desk.search&&!s.desk.notes&&!s.desk.order)||!String.IsNullOrEmpty(s.desk.database)&&!DeskFiles.ValidPath(s.desk.database)||s.folders.Any(x=>x==null||!DeskFiles.ValidPath(x.pathTemplate))||s.desk.shortcuts.Any(x=>x==null||!DeskFiles.Target(x.target))))throw new InvalidDataException("Invalid license configuration.");
// Checked folder paths are saved case-insensitively so the user's choice survives the rebuild.
// Results and menus are cleared before the new snapshot is used.
var checkedPaths=new HashSet<String>(folderChecks.Where(c=>c.Checked).Select(c=>((FolderSource)c.Tag).Path),StringComparer.OrdinalIgnoreCase);if(scan!=null){scan.Cancel=true;scan=null;timer.Stop();SetBusy(false);}Rows.Clear();Grid.RowCount=0;popup.Close();menu.Close();snapshot=s;ResetOrders();RebuildSources(checkedPaths);RepaintDesk();}
void LoadDesk()
{
// A snapshot supplied by Gate is used directly. Otherwise the desk is refreshed.
if(Gate.Initial!=null){ApplySnapshot(Gate.Initial);checkedUtc=Gate.Issued;lastReport="Installation: "+Gate.Initial.installationId+"; status: "+Gate.Initial.status;}
else RefreshDesk(false);
RestoreSources();
// When no tab is allowed, FirstOrDefault gives 0, and SelectPage then does nothing.
SelectPage(Allowed(Local.Options.StartTab)?Local.Options.StartTab:Enumerable.Range(0,4).FirstOrDefault(Allowed));PingActive();
}
void Diagnostics(){ShowDiagnostics();}
/// <summary>
/// The Heading column is 280 wide, and every other column is 150.
/// </summary>
static ListView Table(params string[] columns){var t=new ListView{Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,MultiSelect=false,HideSelection=false,AllowColumnReorder=true};foreach(string c in columns)t.Columns.Add(c,c=="Heading"?280:150);return t;}
static Button Btn(string label,Action fn,int width=110){var b=new ThemeButton{Text=label,Width=width,Height=33};b.Click+=(s,e)=>fn();return b;}
static FlowLayoutPanel Bar(Control parent){var p=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=44};parent.Controls.Add(p);return p;}
/// <summary>
/// Index 0 is search, 1 is links, 2 is notes, and any other index is orders. All are false when the
/// desk is not managed.
/// </summary>
bool Allowed(int n)=>Managed&&(n==2?snapshot.desk.notes:n==1?snapshot.desk.links:n==0?snapshot.desk.search:snapshot.desk.order);
void InitPages(PictureBox mark)
{
// The notes and orders pages share the links page's bounds and anchoring, so they overlay it
// exactly.
var pages=new[]{notesPage,ordersPage};foreach(var p in pages){p.Bounds=linksPage.Bounds;p.Anchor=linksPage.Anchor;}
notesTab.Size=orderTab.Size=tabLinks.Size;notesTab.Click+=delegate{SelectPage(2);};orderTab.Click+=delegate{SelectPage(3);};
Controls.AddRange(new Control[]{mark,tabSearch,tabLinks,notesTab,orderTab,linksPage,notesPage,ordersPage});linksPage.Controls.Add(tiles);{
var bar=Bar(linksPage);bar.Controls.Add(Btn("Categories",()=>ManageCategories(),112));bar.Controls.Add(Btn("Arrange links",()=>ArrangeLinks(),120));bar.Controls.Add(Btn("Add link",()=>LinkAction("Add link"),110));bar.Controls.Add(Btn("Add category",delegate{
// A category may be up to 100 characters with at most one slash and no blank part. It is unhidden,
// merged case-insensitively, and kept in extraCategories only after the file is stored.
var r=EditFields("Add category",new[]{"Category"},new[]{""});if(r==null||r[0].Length==0)return;if(r[0].Length>100||r[0].Split('/').Length>2||r[0].Split('/').Any(String.IsNullOrWhiteSpace)){MessageBox.Show(this,"Use Category or Category/Subcategory (up to 100 characters).");return;}Local.Options.Hidden.Remove(r[0]);Local.Save();var names=extraCategories.Concat(r).Distinct(StringComparer.OrdinalIgnoreCase).ToList();try{DeskFiles.Store("categories.xml",Encoding.UTF8.GetBytes(new XElement("categories",names.Select(x=>new XElement("name",x))).ToString()));extraCategories=names;ReloadLinks();}catch(Exception error){MessageBox.Show(this,error.Message);}},110));
// If reading fails, the extra categories stay as they were and the status line reports the
// failure.
string p;try{p=Path.Combine(DeskFiles.Root,"categories.xml");if(File.Exists(p))extraCategories=XElement.Load(p).Elements("name").Select(x=>x.Value).ToList();}catch{status.Text="Categories could not be loaded.";}InitNotes();InitOrders();
// The autosave and poll timers are disposed when the form closes.
FormClosed+=(s,e)=>{autosave.Dispose();poll.Dispose();};}
}
/// <summary>
/// Disallowed pages are ignored. Search controls and the Enter key search are active only on page
/// 0, and the current tab is shown in bold.
/// </summary>
void SelectPage(int n){if(!Allowed(n))return;page=n;foreach(var c in searchControls)c.Visible=n==0;linksPage.Visible=n==1;notesPage.Visible=n==2;ordersPage.Visible=n==3;AcceptButton=n==0?search:null;int i=0;foreach(var t in new[]{tabSearch,tabLinks,notesTab,orderTab}){t.Enabled=true;t.Font=i++==n?sourceBold:sourceRegular;}
// Orders are read again each time their page is opened.
if(n==3)ReadOrders();}
/// <summary>
/// Visible tabs are placed from x=310 in 116-pixel steps. For example, with only links and orders
/// allowed, links sits at 310 and orders at 426. If no tab is allowed, every page is hidden and
/// page becomes -1.
/// </summary>
void RepaintDesk(){int left=310,n=0;foreach(var t in new[]{tabSearch,tabLinks,notesTab,orderTab}){t.Visible=Allowed(n++);if(t.Visible||Allowed(n-1)){t.Left=left;t.Top=23;left+=116;}}ReloadLinks();if(!Enumerable.Range(0,4).Any(Allowed)){page=-1;foreach(var c in searchControls)c.Visible=false;linksPage.Visible=ordersPage.Visible=notesPage.Visible=false;AcceptButton=null;return;}SelectPage(Allowed(page)?page:Enumerable.Range(0,4).FirstOrDefault(Allowed));}
/// <summary>
/// A blank category is derived from the target: "http…" gives Websites, "C:\Reports" (no extension)
/// gives Folders, and "C:\a.txt" gives Files.
/// </summary>
string Group(DeskLink l)=>String.IsNullOrWhiteSpace(l.category)?(l.target.StartsWith("http",StringComparison.OrdinalIgnoreCase)?"Websites":DirectoryLike(l.target)?"Folders":"Files"):l.category;static bool DirectoryLike(string p)=>p.EndsWith("\\")||string.IsNullOrEmpty(Path.GetExtension(p));
/// <summary>
/// Duplicates are removed case-insensitively, so the first spelling met wins. The three built-in
/// groups are always included.
/// </summary>
IEnumerable<string>Categories()=>Local.Options.Categories.Concat(Managed?(snapshot.desk.categories??new DeskCategory[0]).Select(c=>c.name):Enumerable.Empty<string>()).Concat(extraCategories).Concat(AllLinks().Select(Group)).Concat(new[]{"Websites","Files","Folders"}).Distinct(StringComparer.OrdinalIgnoreCase);
/// <summary>
/// Company shortcuts come first and personal links after them. Only the personal ones can be
/// edited.
/// </summary>
IEnumerable<DeskLink>AllLinks()=>(Managed?snapshot.desk.shortcuts:new DeskLink[0]).Concat(personal);
}
}
