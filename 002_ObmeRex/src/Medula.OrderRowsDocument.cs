using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Windows.Automation;
using System.Collections.Generic;

static partial class Medula
{
 /// <summary>
 /// Collects low-stock order rows from this document and its nested frames, with screen-space
 /// marker bounds; origin is the document's screen offset and k is passed to Px for scaling.
 /// </summary>
 static List<OrderDrug> OrderRowsDocumentIn(dynamic document, Point origin, Rectangle clip, int depth, double k, IntPtr host)
 {
  var result=new List<OrderDrug>(); dynamic doc=document;
  foreach(var head in OrderHeads(doc,depth==0?host:IntPtr.Zero))
  {
   dynamic anc=head.parentElement; while(anc!=null && Str(anc.tagName)!="TABLE") anc=anc.parentElement;
   if(anc==null)continue;
   object html=anc.outerHTML;
   var rows=TopRows(SliceTable(Str(html),0));
   int hi=rows.FindIndex(x=>x.Exists(c=>Key(c.T)=="barkod"));
   if(hi<0)continue;
   int bc=-1,nc=-1,qc=-1,ac=-1;bool hasVer=false;
   for(int i=0;i<rows[hi].Count;i++){string k2=Key(rows[hi][i].T);
    if(k2=="barkod")bc=i;if(k2=="adı")nc=i;if(k2.StartsWith("stk")||k2.StartsWith("stok"))qc=i;if(k2.StartsWith("adet"))ac=i;if(k2.StartsWith("verilebilece"))hasVer=true;}
   if(bc<0||nc<0||qc<0||!hasVer)continue;
   if(depth==0 && host!=IntPtr.Zero)lock(orderHeadCache)orderHeadCache[host]=(int)head.sourceIndex;
   var found=new List<OrderDrug>();var rowIndexes=new List<int>();
   for(int ri=hi+1;ri<rows.Count;ri++)
   {
    var cells=rows[ri];if(cells.Count<=Math.Max(qc,Math.Max(bc,nc)))continue;
    var m=Regex.Match(cells[qc].T??"","^\\s*(-?\\d+)(?:\\s|/|$)");
    // Only rows whose stock is 3 or less (negatives included) are kept.
    int st; if(!m.Success || !int.TryParse(m.Groups[1].Value,out st) || st>3)continue;
    string barcode=OrderCellHtml(cells[bc]), name=(cells[nc].T??"").Trim();
    if(!Regex.IsMatch(barcode,"^\\d{8,14}$") || Regex.Matches(name,@"\p{L}").Count<3)continue;
    // The quantity column is optional and defaults to 1; if present, its value must be 1 to 999 or
    // the row is dropped.
    int qty=1;if(ac>=0 && ac<cells.Count && (!int.TryParse(OrderCellHtml(cells[ac]),out qty) || qty<1 || qty>999))continue;
    found.Add(new OrderDrug{Barcode=barcode,Name=name,Quantity=qty,Stock=st});rowIndexes.Add(ri);
   }
   if(found.Count==0)continue;
   var ra=anc.getBoundingClientRect();
   int left=origin.X+Px(ra.right,k)+6;
   // The marker is at most 30 pixels and needs 22 before the clip edge, else the table is skipped.
   int size=Math.Min(30,clip.Right-left-4);
   if(size<22)continue;
   for(int ri=0;ri<found.Count;ri++)
   {
    var row=anc.rows.item(rowIndexes[ri]);var cc=row.getBoundingClientRect();
    int cTop=origin.Y+Px(cc.top,k),cBot=origin.Y+Px(cc.bottom,k);
    if(!OrderRowVisible(doc,row,cc))continue;
    // For a 20-pixel row, h is 20 and the marker is centred.
    int h=Math.Min(size,cBot-cTop);var rect=new Rectangle(left,cTop+(cBot-cTop-h)/2,h,h);
    if(!clip.Contains(rect))continue;
    found[ri].Bounds=rect;result.Add(found[ri]);
   }
  }
  if(depth<4)
   try{
    dynamic frames=doc.frames;
    for(int fi=0;fi<(int)frames.length;fi++)
     try{
      dynamic frame=frames.item(fi);var er=frame.frameElement.getBoundingClientRect();
      var next=Rectangle.FromLTRB(origin.X+Px(er.left,k),origin.Y+Px(er.top,k),origin.X+Px(er.right,k),origin.Y+Px(er.bottom,k));
      // Clipping to the outer frame keeps nested markers inside its visible area.
      result.AddRange(OrderRowsDocumentIn(frame.document,next.Location,Rectangle.Intersect(clip,next),depth+1,k,IntPtr.Zero));
     }catch{}
   }catch{}
  return result;
 }
}
