/*
 * Event handlers and small dialogs for the finder form. A reminder dialog acknowledges or snoozes
 * due tasks and saves them with SaveNotes, restoring the old attributes if the save fails. A
 * one-time upgrade turns seven-column order views into eight-column ones. A right-click menu
 * copies an order's item name or part number. Link rows are built from a saved placement plan, and
 * an Arrange dialog edits a staged copy of that plan that is only committed on Save. The remaining
 * handlers serve the virtual-mode results grid, its drag-out and copy, and form shutdown.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Linq;
using System.Xml.Linq;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Media;
using Microsoft.Win32;

namespace MagicFinder {
public partial class FinderForm:Form{
void ShowReminders(){
// Skips when deferred, already open, notes are off or failed, the form is hidden, or another form
// such as a dialog is already open.
if(DateTime.UtcNow<reminderDeferredUntil||reminderOpen||!Managed||!snapshot.desk.notes||noteError||!Visible||Application.OpenForms.Count>1)return;
// List rows are added in the same order as this array, so a checked index maps straight back to
// its task.
var pending=todos.Where(t=>ReminderDue(t,DateTime.UtcNow)).ToArray();if(pending.Length==0)return;
reminderOpen=true;
try{using(var d=new Form{Text="Task reminders",ClientSize=new Size(650,360),StartPosition=FormStartPosition.CenterParent}){
var list=new CheckedListBox{Dock=DockStyle.Fill,CheckOnClick=true};
foreach(var t in pending)list.Items.Add((string)t.Attribute("name")+" · "+(string)t.Attribute("heading")+" · "+TaskDueText(t),true);
d.Controls.Add(list);
var bar=Bar(d);bar.Height=86;
var snooze=Choice(new[]{"10 minutes","1 hour","1 day"},"10 minutes");snooze.Width=130;
// false writes ack="true"; true clears ack and pushes remind forward. If nothing is checked the
// dialog stays open. The prior ack/remind values are kept so a failed SaveNotes can undo both,
// leaving the dialog open to try again.
Action<bool> accept=again=>{
var old=new List<Tuple<XElement,string,string>>();
foreach(int i in list.CheckedIndices){var t=pending[i];old.Add(Tuple.Create(t,(string)t.Attribute("ack"),(string)t.Attribute("remind")));t.SetAttributeValue("ack",again?null:"true");
// The snooze index picks the delay: 0 gives 10 minutes, 1 gives 60, and anything else gives 1440.
// The time is written in the round-trip "o" format.
if(again)t.SetAttributeValue("remind",DateTime.UtcNow.AddMinutes(snooze.SelectedIndex==0?10:snooze.SelectedIndex==1?60:1440).ToString("o"));}
if(old.Count==0)return;noteDirty=true;
if(!SaveNotes()){foreach(var o in old){o.Item1.SetAttributeValue("ack",o.Item2);o.Item1.SetAttributeValue("remind",o.Item3);}return;}
d.Close();};
bar.Controls.Add(Btn("OK",()=>accept(false),90));bar.Controls.Add(snooze);bar.Controls.Add(Btn("Snooze",()=>accept(true),110));
bar.Controls.Add(new Label{Text="OK acknowledges reminders. Use Done in Notes to finish tasks.",AutoSize=true,Margin=new Padding(5,9,3,0)});
// The finally block runs even after an exception. It defers the next check by a minute so a
// dismissed dialog does not reopen on the next call.
ApplyTheme(d);d.ShowDialog(this);}}finally{reminderOpen=false;reminderDeferredUntil=DateTime.UtcNow.AddMinutes(1);}
}
/// <summary>
/// Only a layout with exactly seven widths and an Order that is a permutation of 0..6 is converted;
/// anything else, including an eight-column layout, comes back unchanged. Order[i] is the display
/// position of column i, and old column i becomes column map[i].
/// </summary>
internal static ColumnLayout UpgradeOrderView(ColumnLayout old){
if(old==null||old.Widths==null||old.Order==null||old.Widths.Length!=7||old.Order.Length!=7||!old.Order.OrderBy(x=>x).SequenceEqual(Enumerable.Range(0,7)))return old;
int[] map={0,1,4,3,5,6,7};var w=new int[8];
for(int i=0;i<7;i++)w[map[i]]=old.Widths[i];
// shown lists the new column numbers in display order. New column 2 goes right after column 0, or
// after column 1 when 1 directly follows 0. With identity order, shown is [0,1,4,3,5,6,7] and
// after becomes 2, giving [0,1,2,4,3,5,6,7].
w[2]=150;var shown=Enumerable.Range(0,7).OrderBy(i=>old.Order[i]).Select(i=>map[i]).ToList();
int after=shown.IndexOf(0)+1;if(after<shown.Count&&shown[after]==1)after++;
shown.Insert(after,2);
// This inverts the list back to column→position, so in the example order[4]=3 and order[3]=4.
var order=new int[8];for(int i=0;i<8;i++)order[shown[i]]=i;
return new ColumnLayout{Widths=w,Order=order};}
void MigrateOrderLayouts(){
// Only the two order views are touched, and only if they were stored.
ColumnLayout v;foreach(var scope in new[]{"orders","history"})if(Local.Options.Views.TryGetValue(scope,out v))Local.Options.Views[scope]=UpgradeOrderView(v);
}
void PrepareOrderCopy(OrderItem item,int column){
// The menu is cleared first so a click on any other column leaves it empty and OrderCopy does not
// show it.
orderCopyMenu.Items.Clear();
if(item==null||(column!=0&&column!=2))return;
var value=column==0?item.item:item.part_no;
// Column 0 copies the item name and column 2 the part number. The value is captured now, and a
// clipboard failure is shown in a message box.
var copy=orderCopyMenu.Items.Add(column==0?"Copy item name":"Copy part number",null,(_,__)=>{try{
Clipboard.SetText(value);
}catch(Exception x){MessageBox.Show(this,x.Message,"Copy");}});
copy.Enabled=!string.IsNullOrEmpty(value);}
void OrderCopy(object sender,MouseEventArgs e){
if(e.Button!=MouseButtons.Right)return;
var hit=orders.HitTest(e.Location);
if(hit.Item==null||hit.SubItem==null)return;
// The column is the clicked subitem's position in the row.
int column=hit.Item.SubItems.IndexOf(hit.SubItem);
var picked=hit.Item.Tag as OrderItem;
PrepareOrderCopy(picked,column);
if(orderCopyMenu.Items.Count==0)return;
// The clicked row becomes the only selection before the menu opens.
orders.SelectedItems.Clear();hit.Item.Selected=true;orderCopyMenu.Show(orders,e.Location);
}
/// <summary>
/// Scopes are upper-cased so layout lookups ignore the case of the scope name.
/// </summary>
static string LayoutKey(string scope){return scope.ToUpperInvariant();}
/// <summary>
/// Saved placements are kept in their saved order, with stale keys dropped and duplicates collapsed
/// to the first one's NewRow. Links with no saved placement are appended after them with no row
/// break. A missing layout therefore yields the links' own order.
/// </summary>
static List<LinkPlacement> LinkPlan(string scope,IEnumerable<DeskLink> links,Dictionary<string,List<LinkPlacement>>layouts){
var keys=links.Select(FavoriteKey).Distinct().ToArray();
List<LinkPlacement> saved;layouts.TryGetValue(LayoutKey(scope),out saved);
var plan=(saved??new List<LinkPlacement>()).Where(p=>keys.Contains(p.Key)).GroupBy(p=>p.Key)
.Select(g=>new LinkPlacement{Key=g.Key,NewRow=g.First().NewRow}).ToList();
foreach(var key in keys)if(!plan.Any(p=>p.Key==key))plan.Add(new LinkPlacement{Key=key});
return plan;}
void RenderLinkRows(string scope,IEnumerable<DeskLink> links,int indent){
var all=links.ToArray();
FlowLayoutPanel row=null;
foreach(var p in LinkPlan(scope,all,Local.Options.LinkLayouts)){
// A row starts on the first placement and at every placement marked NewRow.
if(row==null||p.NewRow)row=LinkRow(indent);
AddLinkTile(row,all.First(l=>FavoriteKey(l)==p.Key));}}
void ArrangeLinks(){
var all=AllLinks();var scopes=new List<ArrangeScope>();
// Favorites are ordered by their position in the options' favorites list.
var favorites=all.Where(Favorite).OrderBy(l=>Local.Options.Favorites.IndexOf(FavoriteKey(l))).ToArray();
if(favorites.Length>0)scopes.Add(new ArrangeScope{Key="favorites",Name="Favorites",Links=favorites});
foreach(var cat in Categories().Where(CategoryVisible)){var c=all.Where(l=>Group(l).Equals(cat,StringComparison.OrdinalIgnoreCase)).ToArray();
if(c.Length>0)scopes.Add(new ArrangeScope{Key="category:"+cat,Name=cat,Links=c});}
if(scopes.Count==0){MessageBox.Show(this,"Add a link first.","Arrange links");return;}
var staged=Gate.J().Deserialize<Dictionary<string,List<LinkPlacement>>>(Gate.J().Serialize(Local.Options.LinkLayouts));
using(var d=new Form{Text="Arrange links",Font=Font,ClientSize=new Size(760,480),MinimumSize=new Size(650,430),StartPosition=FormStartPosition.CenterParent}){
var top=new Panel{Dock=DockStyle.Top,Height=90};
var choice=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Left=14,Top=14,Width=450};
choice.Items.AddRange(scopes.ToArray());
top.Controls.Add(choice);top.Controls.Add(new Label{Text="Drag links to reorder, or use Move up / Move down. Select a link and set a row break.\r\nThis layout is personal to this PC and included in your backup.",Left=14,Top=48,Width=720,Height=40});
var list=new ListBox{Dock=DockStyle.Fill,AllowDrop=true,HorizontalScrollbar=true,IntegralHeight=false};
var bar=Bar(d);
bar.Height=95;d.Controls.Add(list);d.Controls.Add(top);list.BringToFront();
ArrangeScope current=null;
// Writes the list's current order back into staged. Placements for links not in this scope's list
// are kept after them so they survive. This must run before switching scope and before saving.
Action store=()=>{if(current==null)return;var key=LayoutKey(current.Key);List<LinkPlacement> previous;staged.TryGetValue(key,out previous);
var placements=list.Items.Cast<ArrangeItem>().Select(x=>x.Placement).ToList();
var liveKeys=new HashSet<string>(placements.Select(x=>x.Key));
staged[key]=placements.Concat((previous??new List<LinkPlacement>()).Where(p=>!liveKeys.Contains(p.Key))).ToList();};
// Rebuilds the list from the staged plan for the current scope and selects the first row.
Action fill=delegate{list.Items.Clear();if(current!=null)foreach(var p in LinkPlan(current.Key,current.Links,staged)){
list.Items.Add(new ArrangeItem{Placement=p,Link=current.Links.First(l=>FavoriteKey(l)==p.Key)});}
if(list.Items.Count>0)list.SelectedIndex=0;};
choice.SelectedIndexChanged+=delegate{store();current=(ArrangeScope)choice.SelectedItem;fill();};
// Out-of-range moves are ignored, such as Move up at index 0 (to=-1) or nothing selected
// (from=-1).
Action<int,int> move=delegate(int from,int to){if(from<0||to<0||from>=list.Items.Count||to>=list.Items.Count||from==to)return;
var picked=list.Items[from];list.Items.RemoveAt(from);list.Items.Insert(to,picked);list.SelectedIndex=to;};
Point down=Point.Empty;ArrangeItem drag=null;
list.MouseDown+=delegate(object sender,MouseEventArgs e){drag=e.Button==MouseButtons.Left&&list.IndexFromPoint(e.Location)>=0?list.Items[list.IndexFromPoint(e.Location)] as ArrangeItem:null;down=e.Location;};
list.MouseMove+=delegate(object sender,MouseEventArgs e){if(drag==null||e.Button!=MouseButtons.Left)return;
// A drag only starts once the pointer has moved half the system drag size. drag is cleared so one
// press starts at most one drag.
var size=SystemInformation.DragSize;if(Math.Abs(e.X-down.X)<size.Width/2&&Math.Abs(e.Y-down.Y)<size.Height/2)return;
var picked=drag;drag=null;list.DoDragDrop(new DataObject("MagicDesk.LinkPlacement",picked.Placement.Key),DragDropEffects.Move);};
// Only a key that is present in this list is accepted as a move.
list.DragOver+=delegate(object sender,DragEventArgs e){var key=e.Data.GetData("MagicDesk.LinkPlacement") as string;e.Effect=key!=null&&list.Items.Cast<ArrangeItem>().Any(x=>x.Placement.Key==key)?DragDropEffects.Move:DragDropEffects.None;};
list.DragDrop+=delegate(object sender,DragEventArgs e){var key=e.Data.GetData("MagicDesk.LinkPlacement") as string;
int from=list.Items.Cast<ArrangeItem>().ToList().FindIndex(x=>x.Placement.Key==key);
// A drop below the last row moves the item to the end.
int to=list.IndexFromPoint(list.PointToClient(new Point(e.X,e.Y)));if(to<0)to=list.Items.Count-1;
move(from,to);};
// Reassigning the item makes the ListBox redraw its text, so the row-break marker updates.
Action<bool> row=delegate(bool on){int i=list.SelectedIndex;if(i<0)return;var a=(ArrangeItem)list.Items[i];a.Placement.NewRow=on;list.Items[i]=a;
list.SelectedIndex=i;};
bar.Controls.Add(Btn("Move up",()=>move(list.SelectedIndex,list.SelectedIndex-1),95));
bar.Controls.Add(Btn("Move down",()=>move(list.SelectedIndex,list.SelectedIndex+1),105));
bar.Controls.Add(Btn("Start new row",()=>row(true),120));
bar.Controls.Add(Btn("Remove row break",()=>row(false),145));
// Removing the staged entry makes fill fall back to the default plan with no row breaks.
bar.Controls.Add(Btn("Reset category",delegate{if(current==null)return;staged.Remove(LayoutKey(current.Key));fill();},120));
// The flow break puts Save and Cancel on a new line of the bar.
bar.SetFlowBreak(bar.Controls[bar.Controls.Count-1],true);
// If validation, saving or reloading throws, the previous layouts are put back and the dialog
// stays open.
bar.Controls.Add(Btn("Save",delegate{store();var before=Local.Options.LinkLayouts;try{
Local.Options.LinkLayouts=staged;LinkLayouts.Validate(Local.Options);Local.Save();ReloadLinks();d.Close();
}catch(Exception x){Local.Options.LinkLayouts=before;MessageBox.Show(d,x.Message,"Arrange links");}},95));
bar.Controls.Add(Btn("Cancel",delegate{d.Close();},95));
// Setting the index raises SelectedIndexChanged. With current still null, store does nothing and
// fill loads the first scope.
choice.SelectedIndex=0;ApplyTheme(d);d.ShowDialog(this);}}
void settings_Click(object sender,EventArgs e){ShowSettings();}
void sourcePanel_Resize(object sender,EventArgs e){LayoutSources();}
void database_CheckedChanged(object sender,EventArgs e){SelectSource(database);}
void search_Click(object sender,EventArgs e){StartSearch();}
/// <summary>
/// Column 0 never sorts, and sorting waits until no scan is running.
/// </summary>
void Grid_ColumnHeaderMouseClick(object sender,DataGridViewCellMouseEventArgs e){if(e.ColumnIndex>0&&scan==null)SortResults(e.ColumnIndex);}
void Grid_CellValueNeeded(object s,DataGridViewCellValueEventArgs e){
if(e.RowIndex>=Rows.Count)return;
// In virtual mode, column 0 shows the folder image, 1 the badge, 2 the name, and any other column
// the path. The guard covers rows requested after Rows has shrunk.
var r=Rows[e.RowIndex];e.Value=e.ColumnIndex==0?images["folder"]:e.ColumnIndex==1?GetBadge(r.Path):e.ColumnIndex==2?r.Name:r.Path;}
void Grid_CellToolTipTextNeeded(object s,DataGridViewCellToolTipTextNeededEventArgs e){
if(e.RowIndex<0||e.RowIndex>=Rows.Count)return;
e.ToolTipText=e.ColumnIndex==0?"Open containing folder":e.ColumnIndex==1?BadgeDescription(Rows[e.RowIndex].Path):Rows[e.RowIndex].Path;}
void Grid_CellMouseClick(object s,DataGridViewCellMouseEventArgs e){
if(e.RowIndex<0||e.Button!=MouseButtons.Left)return;
// A left click on column 0 opens the containing folder, and a click on column 1 opens the file.
if(e.ColumnIndex==0){OpenFolder(Rows[e.RowIndex].Path);return;}
if(e.ColumnIndex==1)OpenFile(Rows[e.RowIndex].Path);}
void copyFiles_Click(object sender,EventArgs e){CopyFiles();}
void copyPaths_Click(object sender,EventArgs e){CopyLinks();}
void Grid_MouseDown(object s,MouseEventArgs e){
dragReady=false;
var hit=Grid.HitTest(e.X,e.Y);
if(hit.RowIndex<0)return;
if(e.Button==MouseButtons.Right){
// Right-clicking inside an existing selection keeps the multi-selection; otherwise only the
// clicked row is selected.
if(!Grid.Rows[hit.RowIndex].Selected){Grid.ClearSelection();Grid.Rows[hit.RowIndex].Selected=true;}
menu.Show(Grid,e.Location);
}
// A drag is armed only by a left press on a drag column; MouseUp and MouseMove disarm it.
if(e.Button==MouseButtons.Left&&IsDragColumn(hit.ColumnIndex)){dragStart=e.Location;dragReady=true;}}
void Grid_MouseUp(object sender,MouseEventArgs e){dragReady=false;}
void Grid_MouseMove(object s,MouseEventArgs e){
if(!dragReady||e.Button!=MouseButtons.Left)return;
if(Math.Abs(e.X-dragStart.X)<SystemInformation.DragSize.Width/2 && Math.Abs(e.Y-dragStart.Y)<SystemInformation.DragSize.Height/2)return;
dragReady=false;
// Failures are logged and shown in the status bar instead of being raised.
try{var data=FileData(SelectedPaths());if(data!=null)Grid.DoDragDrop(data,DragDropEffects.Copy);}
catch(Exception ex){DiagnosticLog.Error("drag",ex);status.Text=ex.Message;}
}
void Grid_KeyDown(object s,KeyEventArgs e){if(e.Control&&e.KeyCode==Keys.C){CopyFiles();e.Handled=true;}}
void timer_Tick(object sender,EventArgs e){Drain();}
void FinderForm_Shown(object sender,EventArgs e){LayoutSources();LoadDesk();}
void status_TextChanged(object sender,EventArgs e){
// Only the Sepia theme recolors: status texts that look like failures get the first color and all
// others the second.
if(Pref.Theme=="Sepia")status.ForeColor=Hex(status.Text.StartsWith("Unable")||status.Text.StartsWith("Search incomplete")||status.Text.Contains("unavailable")?"#8C4500":"#6B5A44");}
/// <summary>
/// The scan is cancelled and the timer stopped so Drain no longer runs while the form closes.
/// </summary>
void FinderForm_FormClosing(object sender,FormClosingEventArgs e){if(scan!=null)scan.Cancel=true;timer.Stop();}
static void FinderForm_FormClosed(object sender,FormClosedEventArgs e){DiagnosticLog.Write("normal_close "+e.CloseReason);}

static DeskSnapshot OnlineSnapshot(){return Gate.Online();}
static readonly string[] BackupNames={"settings.xml","ui.json","links.xml","categories.xml","notes.xml"};
static string SupplierOf(OrderItem x){return x.supplier;}
string SupplierListRequest(){return OrderRequest(new Dictionary<string,object>{{"op","suppliers"},{"team",snapshot.desk.team}});}
class ArrangeScope{
public string Key;public string Name;public DeskLink[] Links;
public override string ToString(){return Name;}}
class ArrangeItem{
public DeskLink Link;public LinkPlacement Placement;
/// <summary>
/// A row that starts a new row is prefixed with an arrow marker; other rows get matching blank
/// padding.
/// </summary>
public override string ToString(){return (Placement.NewRow?"↵  ":"     ")+Link.name+"   ·   "+Link.target;}}}
}
