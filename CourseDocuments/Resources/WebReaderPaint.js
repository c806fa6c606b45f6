(function(){
// Draws the learning overlay over the document: mark outlines and badges, the resume badge, the
// scroll highlight and the selection rectangle. It lives in one fixed layer beside the body, so
// the page's styles and the text size leave it alone. Positions come from the bridge (V.rect).
var V=window.__vaultReader=window.__vaultReader||{},layer=null,lit=null,litTimer=0;
var colors={blue:'#388bdc',green:'#399e71',orange:'#e48a3a',purple:'#936ccb'};
V.marks=[];V.resume=null;V.selection=null;V.selecting=false;
function box(x,y,w,h,css){
  var e=document.createElement('div');
  e.style.cssText='position:absolute;box-sizing:border-box;left:'+Math.round(x)+'px;top:'+Math.round(y)+'px;width:'+Math.round(w)+'px;height:'+Math.round(h)+'px;'+css;
  layer.appendChild(e);return e;
}
function within(r,x,y){return x>=r.x&&x<=r.x+r.w&&y>=r.y&&y<=r.y+r.h;}
// Badges whose anchors are within 12 px share a row: mark badges go right to left in 24 px slots,
// leaving one for the resume badge on that row, as the paged reader lays them out.
V.badges=function(){
  var W=document.documentElement.clientWidth,ry=V.resume?V.rect(V.resume).y:null;
  var rows=V.marks.map(function(m){return {id:m.id,mark:m,y:V.rect(m.anchor).y};});
  var list=rows.map(function(r){
    var same=rows.filter(function(o){return Math.abs(o.y-r.y)<12;}),extra=ry!==null&&Math.abs(ry-r.y)<12?1:0;
    return {id:r.id,mark:r.mark,x:Math.min(W-50,W-6-(same.length+extra)*24)+same.indexOf(r)*24,y:r.y-10,w:20,h:20};
  });
  var resume=ry===null?null:{x:Math.min(W-24,W-50+rows.filter(function(o){return Math.abs(o.y-ry)<12;}).length*24),y:ry-11,w:22,h:22};
  return {list:list,resume:resume};
};
// What a click at a view point lands on: {resume}, {id} of a mark, or null. Point marks are hit
// within a 20 px square; line marks only through their badge.
V.hit=function(x,y){
  var b=V.badges();
  if(b.resume&&within(b.resume,x,y))return {resume:true};
  for(var i=0;i<b.list.length;i++){
    var k=b.list[i],a=k.mark.anchor,r=V.rect(a);
    if(within(k,x,y)||!a.line&&within(r.w>0?r:{x:r.x-10,y:r.y-10,w:20,h:20},x,y))return {id:k.id};
  }
  return null;
};
V.highlight=function(anchor){
  lit=anchor;clearTimeout(litTimer);
  litTimer=setTimeout(function(){lit=null;V.paint();},2500);
};
V.font=function(percent){document.body.style.zoom=percent/100;};
V.paint=function(){
  if(!layer){
    layer=document.createElement('div');
    layer.style.cssText='position:fixed;left:0;top:0;width:0;height:0;overflow:visible;z-index:2147483646;pointer-events:none';
    document.documentElement.appendChild(layer);
  }
  layer.textContent='';
  var W=document.documentElement.clientWidth,b=V.badges();
  b.list.forEach(function(k){
    var a=k.mark.anchor,r=V.rect(a),color=colors[k.mark.color]||'#d5af3a';
    if(!a.line){
      if(r.w>0)box(r.x,r.y,r.w,r.h,'border:1.5px solid '+color);
      else box(r.x-5,r.y-5,10,10,'border:1.5px solid '+color+';border-radius:50%');
    }
    box(k.x,k.y,20,20,'background:#fff;cursor:pointer;pointer-events:auto').appendChild(document.createElement('div')).style.cssText=
      'position:absolute;inset:0;background:'+color+';clip-path:polygon(5px 3px,15px 3px,15px 17px,10px 13px,5px 17px)';
  });
  if(b.resume){
    var r=b.resume;
    box(r.x,r.y,22,22,'background:#fff;border-radius:50%;cursor:pointer;pointer-events:auto');
    box(r.x+5,r.y+3,12,12,'border:1.6px solid #168f88;border-radius:50% 50% 50% 0;transform:rotate(-45deg)');
    box(r.x+9,r.y+7,4,4,'border:1.6px solid #168f88;border-radius:50%');
  }
  if(lit){
    var h=V.rect(lit);
    if(lit.line)h={x:W-54,y:h.y-12,w:52,h:24};
    else if(h.w===0)h={x:h.x-13,y:h.y-13,w:26,h:26};
    box(h.x,h.y,h.w,h.h,'background:rgba(22,141,221,.125);border:3px solid #168ddd');
  }
  if(V.selecting)box(0,0,innerWidth,innerHeight,'cursor:crosshair;pointer-events:auto');
  var s=V.selection;
  if(s)box(s.x,s.y,s.w,s.h,'background:rgba(22,141,221,.125);border:3px solid #168ddd');
};
})();
