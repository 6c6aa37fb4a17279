/*
 * Handles the form's server traffic: it refreshes the desk snapshot, lists and edits shared order
 * items, sends a once-per-day activity ping, and backs up or restores personal data. Each async
 * void handler guards itself with its own busy flag so a second click is ignored while a call is
 * running. Network calls run inside Task.Run, and the form is checked for disposal before results
 * touch controls. RefreshDesk starts PingActive after a successful refresh, and ChangeOrder calls
 * ReadOrders when it finishes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace MagicFinder {
public partial class FinderForm : Form {
 /// <summary>
 /// checkedUtc keeps the gate's issue time only when the snapshot status is "active"; any other
 /// status resets it to DateTime.MinValue. A failed refresh still copies Gate.Last into lastReport.
 /// </summary>
 private async void RefreshDesk(bool manual){if(refreshing)return;refreshing=true;try{DeskSnapshot snapshot=await Task.Run(()=>Gate.Online());if(!this.IsDisposed){this.ApplySnapshot(snapshot);lastReport=Gate.Last;checkedUtc=(snapshot.status=="active"?Gate.Issued:DateTime.MinValue);status.Text="Ready";this.PingActive();}}catch(Exception ex){lastReport=Gate.Last;if(!this.IsDisposed)DiagnosticLog.Error("refresh",ex);}finally{refreshing=false;}}
 /// <summary>
 /// Each call takes a new generation number. A reply is dropped if a later call has started, so
 /// only the newest request redraws the list or clears orderBusy. The list has one header row per
 /// supplier, grouped case-insensitively. Header rows have no Tag, so selecting one counts as no
 /// selection in ChangeOrder.
 /// </summary>
 private async void ReadOrders(){if(page!=3||orderBusy||!this.Managed||!snapshot.desk.order)return;generation++;int g=generation;bool viewingHistory=history.Checked;if(viewingHistory&&!snapshot.desk.history)return;var v=new Dictionary<string,object>{{"team",snapshot.desk.team},{"op",viewingHistory?"history":"list"},{"offset",offset}};orderBusy=true;OrderButtons();try{OrderPage result=await Task.Run(()=>Gate.J().Deserialize<OrderPage>(FinderForm.OrderRequest(v)));if(this.IsDisposed||this.Disposing||g!=generation)return;orders.BeginUpdate();try{orders.Items.Clear();orders.Groups.Clear();foreach(var supplier in result.items.GroupBy(x=>x.supplier,StringComparer.OrdinalIgnoreCase)){var header=new ListViewItem(new string[]{supplier.Key,"","","","","","",""});header.Font=supplierFont;header.BackColor=SelectedColor;header.ForeColor=Ink;orders.Items.Add(header);foreach(var item in supplier){var row=new ListViewItem(new string[]{item.item,string.IsNullOrEmpty(item.link)?"":"↗",item.part_no??"",item.description,item.quantity,item.created_by,item.done_by??"",FinderForm.London(item.done_at)});row.Tag=item;orders.Items.Add(row);}}more=result.more;status.Text="Updated "+DateTime.Now.ToShortTimeString();}finally{orders.EndUpdate();}}catch(Exception ex){if(!this.IsDisposed&&!this.Disposing&&g==generation){orders.Items.Clear();orders.Groups.Clear();more=false;status.Text=ex.Message;}}finally{if(!this.IsDisposed&&g==generation){orderBusy=false;OrderButtons();}}}
 /// <summary>
 /// The selected item's id and version go with every request. If the edit dialog is cancelled, the
 /// method returns, but the finally block still runs and reloads the list. orderBusy must be
 /// cleared before ReadOrders runs, or that call would exit at once.
 /// </summary>
 private async void ChangeOrder(string op){if(orderBusy||!this.Managed||!snapshot.desk.order||page!=3)return;OrderItem o=orders.SelectedItems.Count==0?null:orders.SelectedItems[0].Tag as OrderItem;if(op!="add"&&o==null){status.Text="Select an item first.";return;}var v=new Dictionary<string,object>{{"team",snapshot.desk.team},{"op",op}};if(o!=null){v["id"]=o.id;v["version"]=o.version;}int g=++generation;orderBusy=true;OrderButtons();try{if(op=="add"||op=="edit"){await LoadSuppliers();string[] edit=EditFields(op=="add"?"New item":"Edit item",new[]{"Supplier","Item name","Part No.","Description","Quantity","Link"},op=="add"?new[]{"","","","","1",""}:new[]{o.supplier,o.item,o.part_no??"",o.description,o.quantity,o.link??""});if(edit==null)return;for(int x=0;x<6;x++)v[(new[]{"supplier","item","part_no","description","quantity","link"})[x]]=edit[x];}else if(op=="delete"&&MessageBox.Show(this,"Delete this open order?","To Order",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;await Task.Run(()=>FinderForm.OrderRequest(v));}catch(Exception ex){if(!this.IsDisposed)MessageBox.Show(this,ex.Message,"To Order");}finally{if(!this.IsDisposed&&g==generation){orderBusy=false;OrderButtons();ReadOrders();}}}
 /// <summary>
 /// The ping runs at most once per UTC day, checked against memory and against
 /// activity-attempt.txt. The attempt date is written before the request, so a failed request is
 /// not retried that day. last-active.txt is written only after the request succeeds.
 /// </summary>
 private async void PingActive(){if(pingBusy||!this.Managed)return;string path=Path.Combine(DeskFiles.Root,"activity-attempt.txt");string today=DateTime.UtcNow.ToString("yyyy-MM-dd");if(activityAttempt==today)return;try{if(File.Exists(path)&&File.ReadAllText(path)==today)return;}catch{}pingBusy=true;activityAttempt=today;try{DeskFiles.Store("activity-attempt.txt",Encoding.UTF8.GetBytes(today));await Task.Run(()=>Local.Request("api/activity",new Dictionary<string,object>()));DeskFiles.Store("last-active.txt",Encoding.UTF8.GetBytes(today));}catch(Exception ex){DiagnosticLog.Error("activity",ex);}finally{pingBusy=false;}}
 /// <summary>
 /// Notes and layouts are saved first, so the backup holds current data. The server backup is
 /// always fetched first: its version is sent as expectedVersion on upload, and its files are used
 /// for a restore.
 /// </summary>
 private async void Backup(bool restore){if(backupBusy)return;if(MessageBox.Show(this,restore?"Restore your saved personal data from the server? Current data will be replaced after a local safety copy. The application will close; start it again afterwards.":"Upload your settings, personal links and note contents to your license server? This replaces your previous server backup.",restore?"Restore":"Backup",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;backupBusy=true;try{if(!SaveNotes())throw new IOException("Save notes before backup.");SaveLayout(tasks,"tasks");SaveOrderLayout();Dictionary<string,object> response=await Task.Run(()=>Local.Request("api/backup",new Dictionary<string,object>{{"op","get"}}));if(!restore){Dictionary<string,object> files=BackupFiles();await Task.Run(()=>Local.Request("api/backup",new Dictionary<string,object>{{"op","put"},{"expectedVersion",response["version"]},{"files",files}}));RecordBackup("server");MessageBox.Show(this,"Backup saved.","Backup");}else{if(!response.ContainsKey("files")||response["files"]==null)throw new IOException("No server backup is available.");RestoreFiles((Dictionary<string,object>)response["files"]);}}catch(Exception ex){MessageBox.Show(this,ex.Message,restore?"Restore":"Backup");}finally{backupBusy=false;}}
 /// <summary>
 /// A reply without an items list leaves an empty supplier array rather than null.
 /// </summary>
 private async Task LoadSuppliers(){string json=await Task.Run(()=>SupplierListRequest());suppliers=Gate.J().Deserialize<SupplierList>(json).items??new string[0];}
}
}
