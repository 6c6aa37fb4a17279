/*
 * Runs the search side of the main window. The source panel lets the user pick the database or one
 * or more folders, and the two are kept mutually exclusive. The file type popup is persisted to
 * Pref.FileTypes after every edit. StartSearch hands the chosen sources, term and patterns to a
 * Scan on a pool thread, and Drain moves queued results into Rows and the grid in batches until
 * the scan reports done. The file also has clipboard and open actions for selected rows, cached
 * extension badges and the theme colours that ApplyTheme pushes through a control tree.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MagicFinder {
    public partial class FinderForm : Form {
        /// <summary>
        /// Rebuilds the source checkboxes, re-checking folders whose path is in selected (a null
        /// set checks none). While switching is true, the CheckedChanged events raised here only
        /// restyle. The database can be checked only when Managed and a database path exists, and
        /// only if no folder is checked. Without a database, the first folder is forced on so some
        /// source stays selected. Type checks are reloaded only once the type list is filled and
        /// the database mode has changed.
        /// </summary>
        void RebuildSources(HashSet<string> selected){
            switching=true;sourcePanel.Controls.Clear();foreach(CheckBox c in folderChecks)c.Dispose();folderChecks.Clear();sourcePanel.Controls.Add(database);
            foreach(FolderSource f in EffectiveFolders()){CheckBox c=new CheckBox{Text=f.Name,AutoSize=true,Margin=new Padding(0,5,22,5),Tag=f,Checked=selected!=null&&selected.Contains(f.Path)};StyleSource(c);c.CheckedChanged+=delegate{SelectSource(c);};folderChecks.Add(c);sourcePanel.Controls.Add(c);}            database.Enabled=Managed&&!String.IsNullOrEmpty(EffectiveDatabase());database.Checked=database.Enabled&&!folderChecks.Any(c=>c.Checked);if(!database.Enabled&&folderChecks.Count>0){if(!folderChecks.Any(c=>c.Checked)){folderChecks[0].Checked=true;}}switching=false;LayoutSources();if(types.Items.Count>0&&lastDatabase!=database.Checked){SetSourceTypes();}
        }
        /// <summary>
        /// The layingOutSources guard stops this from running again while it is already running.
        /// </summary>
        void LayoutSources(){
            if(layingOutSources)return;
            layingOutSources=true;
            try{
                sourcePanel.SuspendLayout();
                // Scrolling back to the top makes the SetBounds coordinates below count from the
                // panel's top, not from the scrolled view.
                sourcePanel.AutoScrollPosition=Point.Empty;
                // Sources flow left to right and wrap into rows 38 px apart. For example, with
                // maxWidth 300 and 120 px items, the second starts at x=142 (142+120 ≤ 276) and
                // the third wraps to y=43.
                int maxWidth=Math.Max(100,sourcePanel.ClientSize.Width),x=0,y=5,width;
                foreach(Control control in sourcePanel.Controls){
                    if(control is CheckBox)StyleSource((CheckBox)control);
                    Size text=TextRenderer.MeasureText(control.Text,control.Font);
                    width=Math.Min(text.Width+32,maxWidth-24);
                    if(x>0&&x+width>maxWidth-24){x=0;y+=38;}
                    control.AutoSize=false;
                    control.SetBounds(x,y,width,32);
                    x+=width+22;
                }
                // A scroll height is set only when the last row's bottom passes the visible
                // height; otherwise 0 turns scrolling off.
                sourcePanel.AutoScrollMinSize=new Size(0,y+38>sourcePanel.ClientSize.Height?y+38:0);
            }finally{sourcePanel.ResumeLayout();layingOutSources=false;}
        }
        /// <summary>
        /// Enforces the exclusivity rule after any click. Checking the database clears every
        /// folder, and checking a folder clears the database. If the database is enabled and
        /// nothing is left checked, it is re-checked. The cascaded changes run under switching, so
        /// they return after restyling.
        /// </summary>
        void SelectSource(CheckBox changed){
            StyleSource(changed);
            if(switching)return;
            bool before=lastDatabase;switching=true;
            if(changed==database&&changed.Checked)foreach(CheckBox c in folderChecks)c.Checked=false;
            else if(changed!=database&&changed.Checked)database.Checked=false;
            if(database.Enabled&&!database.Checked&&!folderChecks.Any(c=>c.Checked))database.Checked=true;
            // Type checks are reloaded only when the database state actually flipped. The
            // selection is then saved and the panel restyled and laid out again.
            switching=false;if(before!=database.Checked)SetSourceTypes();SaveSourceSelection();foreach(CheckBox c in sourcePanel.Controls.OfType<CheckBox>())StyleSource(c);LayoutSources();
        }
        void SetSourceTypes(){
            // Re-checks each list item from the Selected flag of the preference with the same
            // pattern, ignoring case. If "*" ends up checked, every other item is cleared so "all
            // types" stands alone. editingTypes keeps the ItemCheck handler from reacting.
            lastDatabase=database.Checked;editingTypes=true;for(int i=0;i<types.Items.Count;i++)types.SetItemChecked(i,Pref.FileTypes.Any(t=>t.Selected&&String.Equals(t.Pattern,(string)types.Items[i],StringComparison.OrdinalIgnoreCase)));if(types.CheckedItems.Contains("*")){for(int i=0;i<types.Items.Count;i++)if((string)types.Items[i]!="*")types.SetItemChecked(i,false);}
            editingTypes=false;UpdateTypes(-1,false);
        }
        /// <summary>
        /// Rewrites the whole preference list in display order. ItemCheck fires before the list
        /// records the new state, so the changing item's value comes in through pendingIndex and
        /// pendingValue. A failed save is logged and shown, not thrown.
        /// </summary>
        void PersistTypes(int pendingIndex=-1,bool pendingValue=false){Pref.FileTypes=new List<Preferences.FileType>();for(int i=0;i<types.Items.Count;i++)Pref.FileTypes.Add(new Preferences.FileType((string)types.Items[i],i==pendingIndex?pendingValue:types.GetItemChecked(i)));try{Pref.Save();}catch(Exception ex){DiagnosticLog.Error("file_types",ex);status.Text="Unable to save file types.";}}
        /// <summary>
        /// Moving past either end does nothing (for example, index 0 with delta -1 gives j=-1).
        /// Remove and insert lose the check state, so it is copied across.
        /// </summary>
        void MoveType(int delta){int i=types.SelectedIndex,j=i+delta;if(i<0||j<0||j>=types.Items.Count)return;editingTypes=true;string value=(string)types.Items[i];bool check=types.GetItemChecked(i);types.Items.RemoveAt(i);types.Items.Insert(j,value);types.SetItemChecked(j,check);types.SelectedIndex=j;editingTypes=false;UpdateTypes(-1,false);PersistTypes();}
        /// <summary>
        /// After removal the selection stays at the same index, or falls back to the new last item.
        /// </summary>
        void RemoveType(){int i=types.SelectedIndex;if(i<0)return;editingTypes=true;types.Items.RemoveAt(i);if(types.Items.Count>0)types.SelectedIndex=Math.Min(i,types.Items.Count-1);editingTypes=false;UpdateTypes(-1,false);PersistTypes();}
        void BuildTypes(){
            // The list, the input box and the buttons sit at fixed positions inside a 370×380
            // panel that the popup hosts.
            typePanel.Size=new Size(370,380);types.CheckOnClick=true;types.BorderStyle=BorderStyle.None;types.SetBounds(12,12,346,225);foreach(Preferences.FileType type in Pref.FileTypes)types.Items.Add(type.Pattern,type.Selected);
            TextBox custom=new TextBox();custom.SetBounds(12,249,220,26);
            Button add=new ThemeButton{Text="Add type"};add.SetBounds(244,246,114,32);Button remove=new ThemeButton{Text="Remove type"};remove.SetBounds(12,291,114,32);Button up=new ThemeButton{Text="Move up"};up.SetBounds(134,291,108,32);Button down=new ThemeButton{Text="Move down"};down.SetBounds(250,291,108,32);Button done=new ThemeButton{Text="Done"};done.SetBounds(244,336,114,32);
            remove.Click+=delegate{RemoveType();};up.Click+=delegate{MoveType(-1);};down.Click+=delegate{MoveType(1);};typePanel.Controls.AddRange(new Control[]{types,custom,add,remove,up,down,done});
            ToolStripControlHost host=new ToolStripControlHost(typePanel){Margin=Padding.Empty,Padding=Padding.Empty};popup.Padding=Padding.Empty;popup.Items.Add(host);
            // Checking "*" unchecks every other item, and checking any other item unchecks "*".
            // The label and preferences then use the incoming state of the clicked item.
            types.ItemCheck+=delegate(object s,ItemCheckEventArgs e){if(editingTypes)return;if(e.NewValue==CheckState.Checked){editingTypes=true;for(int i=0;i<types.Items.Count;i++)if(i!=e.Index&&((string)types.Items[e.Index]=="*"||(string)types.Items[i]=="*"))types.SetItemChecked(i,false);editingTypes=false;}UpdateTypes(e.Index,e.NewValue==CheckState.Checked);PersistTypes(e.Index,e.NewValue==CheckState.Checked);};
            UpdateTypes(-1,false);
            // The theme is reapplied each time the popup opens, and the popup drops just below the
            // button.
            typesButton.Click+=delegate{ApplyTheme(typePanel);popup.Show(typesButton,new Point(0,typesButton.Height));};done.Click+=delegate{popup.Close();};
            add.Click+=delegate{
                // Input is normalised before it is accepted. "STP" becomes "stp" and then "*.stp",
                // ".step" becomes "*.step", and "*.*" becomes "*". Anything other than "*" or
                // "*.letters-digits", such as "a.b", is rejected with a hint.
                string pattern=custom.Text.Trim().ToLowerInvariant();if(pattern=="*.*")pattern="*";if(Regex.IsMatch(pattern,@"^\.?[a-z0-9]+$"))pattern="*."+pattern.TrimStart('.');if(!Regex.IsMatch(pattern,@"^(\*|\*\.[a-z0-9]+)$")){status.Text="Enter a file type such as *.step.";return;}
                // A pattern already in the list is reused rather than added twice. Checking it
                // runs the ItemCheck handler, which also clears "*" when needed.
                int i=types.Items.IndexOf(pattern);if(i<0)i=types.Items.Add(pattern);types.SetItemChecked(i,true);types.SelectedIndex=i;PersistTypes();custom.Clear();
            };
        }
        void UpdateTypes(int index,bool check){
            // The index and check pair stand in for the item whose ItemCheck has not yet been
            // applied.
            List<string> selected=new List<string>();for(int i=0;i<types.Items.Count;i++)if(i==index?check:types.GetItemChecked(i))selected.Add((string)types.Items[i]);
            // Labels the button. "*" gives "All file types", and one or two patterns show their
            // extensions, so "*.step" and "*.dxf" give "STEP, DXF". Three or more show a count,
            // such as "3 file types".
            typesButton.Text=(selected.Contains("*")?"All file types":selected.Count==0?"Select file types":selected.Count<=2?String.Join(", ",selected.Select(s=>s.Substring(2).ToUpperInvariant()).ToArray()):selected.Count+" file types")+"  ▾";
        }
        /// <summary>
        /// Searching is allowed only on page 0, when managed and when the snapshot permits search.
        /// While a scan is running the button acts as Cancel and stays disabled until Drain
        /// finishes the scan.
        /// </summary>
        void StartSearch(){if(page!=0||!Managed||!snapshot.desk.search)return;if(scan!=null){scan.Cancel=true;search.Enabled=false;status.Text="Cancelling...";return;}
            string[] selected=types.CheckedItems.Cast<string>().ToArray();if(selected.Length==0){status.Text="Select at least one file type.";return;}
            // Database mode searches the single database path; otherwise every checked folder's
            // path is searched.
            bool db=database.Checked;string[] sources=db?new string[]{EffectiveDatabase()}:folderChecks.Where(c=>c.Checked).Select(c=>((FolderSource)c.Tag).Path).ToArray();
            if(sources.Length==0){status.Text="Select a source.";return;}
            if(db&&!File.Exists(sources[0])){status.Text="Database unavailable. Check Settings and your connection.";return;}
            // current holds this scan, so the worker keeps its own instance even after the scan
            // field is cleared or replaced.
            DiagnosticLog.Write("search_started");popup.Close();Rows.Clear();Grid.RowCount=0;SetBusy(true);status.Text="Searching...";scan=new Scan();Scan current=scan;
            // The term and the full-path setting are read here on the UI thread, before the work
            // is queued. Drain stops the timer once the scan is done.
            string term=query.Text.Trim();bool fullPath=Pref.SearchFullPath;ThreadPool.QueueUserWorkItem(delegate{current.RunSources(sources,db,term,selected,fullPath);});timer.Start();
        }
        /// <summary>
        /// Clicking the same column flips the direction, while a new column starts ascending.
        /// </summary>
        void SortResults(int column){sortAscending=sortColumn==column?!sortAscending:true;sortColumn=column;ApplySort();}
        /// <summary>
        /// Column 1 sorts by extension, column 2 by name and any other column by path. Ties fall
        /// back to path, and descending negates the whole result. Selected rows are remembered by
        /// path and re-selected at their new indices.
        /// </summary>
        void ApplySort(){if(sortColumn<1)return;var selected=new HashSet<string>(SelectedPaths(),StringComparer.OrdinalIgnoreCase);Rows.Sort(delegate(Result a,Result b){string x=sortColumn==1?Path.GetExtension(a.Path):sortColumn==2?a.Name:a.Path,y=sortColumn==1?Path.GetExtension(b.Path):sortColumn==2?b.Name:b.Path;int result=StringComparer.OrdinalIgnoreCase.Compare(x,y);if(result==0)result=StringComparer.OrdinalIgnoreCase.Compare(a.Path,b.Path);return sortAscending?result:-result;});Grid.ClearSelection();for(int i=0;i<Rows.Count;i++)if(selected.Contains(Rows[i].Path))Grid.Rows[i].Selected=true;foreach(DataGridViewColumn column in Grid.Columns)column.HeaderCell.SortGlyphDirection=column.Index==sortColumn?(sortAscending?SortOrder.Ascending:SortOrder.Descending):SortOrder.None;Grid.Invalidate();}
        /// <summary>
        /// The search button stays enabled in both states so it can serve as Cancel while the other
        /// inputs are locked.
        /// </summary>
        void SetBusy(bool busy){settings.Enabled=sourcePanel.Enabled=query.Enabled=typesButton.Enabled=Grid.Enabled=!busy;search.Text=busy?"Cancel":"Search";search.Enabled=true;}
        /// <summary>
        /// At most 1500 results move per call, so a large scan fills the grid over several calls.
        /// After a cancel, queued results are thrown away instead.
        /// </summary>
        void Drain(){if(scan==null)return;Result row;int n=0;if(scan.Cancel)while(scan.Queue.TryDequeue(out row)){}else while(n++<1500&&scan.Queue.TryDequeue(out row))Rows.Add(row);if(Grid.RowCount!=Rows.Count)Grid.RowCount=Rows.Count;status.Text=scan.Cancel?"Cancelling...":("Searching... "+Rows.Count+" files found");
            // The scan finishes only when the worker is done and the queue is empty. The status
            // then reports cancellation and skipped entries, but any error message replaces that
            // text. Clearing scan and unlocking the inputs lets a new search start, and the
            // finished rows are sorted by the current column.
            if(scan.Done&&scan.Queue.IsEmpty){timer.Stop();status.Text=Rows.Count+" files found"+(scan.Cancel?" - cancelled; partial results":"")+(scan.Skipped>0?" - skipped entries/folders: "+scan.Skipped:"");if(scan.Error.Length>0)status.Text="Search incomplete: "+scan.Error;scan=null;SetBusy(false);ApplySort();DiagnosticLog.Write("search_finished");}
        }
        /// <summary>
        /// Paths come back in grid order. Indices at or beyond Rows.Count are dropped.
        /// </summary>
        public string[] SelectedPaths(){return Grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(r=>r.Index).Where(r=>r.Index<Rows.Count).Select(r=>Rows[r.Index].Path).ToArray();}
        /// <summary>
        /// Returns null when nothing is selected. A single missing file throws before anything is
        /// built, so no partial file list reaches the clipboard.
        /// </summary>
        public static DataObject FileData(string[] paths){if(paths.Length==0)return null;foreach(string p in paths)if(!File.Exists(p))throw new IOException("A selected file is unavailable. Search again or check your connection.");
            // The shell's "Preferred DropEffect" value 1 marks the files as copied rather than
            // moved.
            var list=new StringCollection();list.AddRange(paths);var data=new DataObject();data.SetFileDropList(list);data.SetData("Preferred DropEffect",new MemoryStream(BitConverter.GetBytes(1)));return data;}
        /// <summary>
        /// Passing true keeps the data on the clipboard after the program exits.
        /// </summary>
        void CopyFiles(){try{var data=FileData(SelectedPaths());if(data!=null){Clipboard.SetDataObject(data,true);status.Text="Files copied to clipboard.";}}catch(Exception ex){DiagnosticLog.Error("operation",ex);status.Text="Unable to copy: "+ex.Message;}}
        void CopyLinks(){try{var p=SelectedPaths();if(p.Length>0){Clipboard.SetText(String.Join(Environment.NewLine,p));status.Text="File paths copied to clipboard.";}}catch(Exception ex){DiagnosticLog.Error("operation",ex);status.Text="Unable to copy paths: "+ex.Message;}}
        /// <summary>
        /// explorer's /select argument opens the containing folder with the file highlighted, and
        /// the quotes keep paths with spaces whole.
        /// </summary>
        void OpenFolder(string path){try{if(!File.Exists(path))throw new IOException("File unavailable.");Process.Start("explorer.exe","/select,\""+path+"\"");}catch(Exception ex){DiagnosticLog.Error("operation",ex);status.Text="Unable to open folder: "+ex.Message;}}
        public static bool IsDragColumn(int column) { return column == 2 || column == 3; }
        public static ProcessStartInfo FileOpenInfo(string path) { return new ProcessStartInfo { FileName = path, UseShellExecute=true }; }
        void OpenFile(string path){try{if(!File.Exists(path))throw new IOException("File unavailable.");OpenTarget(path);}catch(Exception ex){DiagnosticLog.Error("operation",ex);status.Text="Unable to open file: "+ex.Message;}}
        /// <summary>
        /// Maps extensions to badge text, ignoring case. "part.STP" gives "3D", "a.pdf" gives
        /// "PDF", and a path without an extension gives "FILE".
        /// </summary>
        public static string BadgeKey(string path) { string ext=Path.GetExtension(path).ToLowerInvariant(); switch(ext){case ".ard":return "ard";case ".mcam":return "mcam";case ".step": case ".stp":return "3D";case ".dxf":return "DXF";case ".txt":return "TXT";default:string shown=Path.GetExtension(path).TrimStart('.').ToUpperInvariant();return shown.Length>0?shown:"FILE";} }
        /// <summary>
        /// Badges are cached in images by key, so each distinct badge is drawn once.
        /// </summary>
        Bitmap GetBadge(string path) { string key=BadgeKey(path);Bitmap image;if(!images.TryGetValue(key,out image)){image=Badge(key,Color.FromArgb(105,110,118));images[key]=image;}return image; }
        public static string BadgeDescription(string path) { string key=BadgeKey(path);switch(key){case "ard":return "Alphacam";case "mcam":return "Mastercam";case "3D":return "3D model";default:return key;} }
        /// <summary>
        /// The font starts at 9pt and shrinks by 0.25pt while the text is wider than 48 px,
        /// stopping at 5pt. Text still too wide is squeezed horizontally to 48 px and centred. For
        /// example, at width 60 the scale is 0.8 and x=(54−48)/2=3.
        /// </summary>
        static Bitmap Badge(string text,Color color){Bitmap bmp=new Bitmap(54,24);using(Graphics g=Graphics.FromImage(bmp))using(StringFormat sf=new StringFormat(StringFormat.GenericTypographic)){g.Clear(color);g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;sf.FormatFlags|=StringFormatFlags.NoWrap;sf.Alignment=StringAlignment.Near;float size=9f;Font f=new Font("Segoe UI",size,FontStyle.Bold,GraphicsUnit.Point);try{SizeF s=g.MeasureString(text,f,new SizeF(10000,100),sf);while(s.Width>48&&size>5){f.Dispose();size-=.25f;f=new Font("Segoe UI",size,FontStyle.Bold,GraphicsUnit.Point);s=g.MeasureString(text,f,new SizeF(10000,100),sf);}float x=(54-s.Width*Math.Min(1f,48/Math.Max(1,s.Width)))/2,y=(24-s.Height)/2;g.TranslateTransform(x,y);g.ScaleTransform(Math.Min(1f,48/Math.Max(1,s.Width)),1);g.DrawString(text,f,Brushes.White,0,0,sf);}finally{f.Dispose();}}return bmp;}
        /// <summary>
        /// A tab rectangle sits above a wider body rectangle.
        /// </summary>
        static Bitmap FolderIcon(){Bitmap bmp=new Bitmap(24,24);using(Graphics g=Graphics.FromImage(bmp)){g.FillRectangle(Brushes.Goldenrod,3,5,9,5);g.FillRectangle(Brushes.Goldenrod,2,9,20,12);}return bmp;}
        /// <summary>
        /// LightTheme picks which palette branch the colour properties below fall back to.
        /// </summary>
        static Color Hex(string s){return ColorTranslator.FromHtml(s);}        bool LightTheme{get{return Pref.Theme=="Light"||Pref.Theme=="Blue"||Pref.Theme=="Sepia"||Pref.Theme=="Graphite";}}
        /// <summary>
        /// Any theme not named here gets the last, dark background.
        /// </summary>
        Color Background{get{return Pref.Theme=="Sepia"?Hex("#EEE4D1"):Pref.Theme=="Blue"?Hex("#EFEFEF"):Pref.Theme=="Graphite"?Hex("#B0B0B0"):Pref.Theme=="Graphite Steel"?Hex("#272F39"):Pref.Theme=="Light"?Hex("#F0F2F5"):Hex("#1C1D20");}}
        Color Surface{get{return Pref.Theme=="Sepia"?Hex("#FAF2E1"):Pref.Theme=="Graphite"?Hex("#DDDDDD"):LightTheme?Color.White:Pref.Theme=="Graphite Steel"?Hex("#35404C"):Hex("#292B2F");}}
        Color Ink{get{return Pref.Theme=="Sepia"?Hex("#3C3024"):Pref.Theme=="Blue"?Hex("#002B56"):LightTheme?Hex("#202024"):Hex("#F2F3F5");}}
        Color SelectedColor{get{return Pref.Theme=="Sepia"?Hex("#CDB28D"):LightTheme?Hex("#9DC6F2"):Hex("#49637E");}}
        /// <summary>
        /// Places 48 points around the centre. Within each group of six, points 1–3 sit at radius
        /// 12 and the rest at 9.5, which gives eight teeth. Alternate filling turns the added
        /// circle into a hole.
        /// </summary>
        static Bitmap Gear(Color color){Bitmap bmp=new Bitmap(28,28);using(Graphics g=Graphics.FromImage(bmp))using(SolidBrush brush=new SolidBrush(color))using(GraphicsPath outer=new GraphicsPath(FillMode.Alternate)){g.SmoothingMode=SmoothingMode.AntiAlias;List<PointF> teeth=new List<PointF>();for(int i=0;i<48;i++){double a=2*Math.PI*i/48;float r=i%6>=1&&i%6<=3?12.0F:9.5F;teeth.Add(new PointF(14f+(float)Math.Cos(a)*r,14f+(float)Math.Sin(a)*r));}outer.AddPolygon(teeth.ToArray());outer.AddEllipse(9.5F,9.5F,9,9);g.FillPath(brush,outer);}return bmp;}
        /// <summary>
        /// Themes the root and then recurses into every child, so settings applied to a child after
        /// its recursive call override its defaults. Buttons are made flat. Sepia adds its own
        /// tones, including a dark "Save" button, and ThemeButton instances receive the theme
        /// flags. Source checkboxes are restyled through StyleSource.
        /// </summary>
        public void ApplyTheme(Control root){
            root.BackColor=Background;root.ForeColor=Ink;
            foreach(Control c in root.Controls){ApplyTheme(c);if(c is Panel&&Pref.Theme=="Sepia")c.BackColor=Hex("#E5D7BD");if(c is TextBox||c is ComboBox||c is NumericUpDown||c is CheckedListBox){c.BackColor=Pref.Theme=="Sepia"?Hex("#FFF8E9"):Surface;}Button b=c as Button;if(b!=null){b.FlatStyle=FlatStyle.Flat;b.FlatAppearance.BorderSize=0;b.BackColor=Surface;b.ForeColor=Ink;b.Cursor=System.Windows.Forms.Cursors.Hand;b.FlatAppearance.MouseOverBackColor=Pref.Theme=="Sepia"?Hex("#CAB18A"):SelectedColor;if(Pref.Theme=="Sepia")b.BackColor=Hex("#D9C6A4");if(b.Text=="Save"&&Pref.Theme=="Sepia"){b.BackColor=Hex("#7B4C2C");b.ForeColor=Color.White;}ThemeButton tb=b as ThemeButton;if(tb!=null){tb.Blue=Pref.Theme=="Blue";tb.Sepia=Pref.Theme=="Sepia";}if(c is Panel&&Pref.Theme=="Sepia")c.BackColor=Hex("#E5D7BD");}if(c is CheckBox&&c.Parent==sourcePanel)StyleSource((CheckBox)c);}}
    }
}
