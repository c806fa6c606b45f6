(function(){
// Connects the content page to the reader shell: keeps the reading state the shell hands to C#,
// runs the shell's commands, and converts between document offsets and html-v1 anchors. An
// anchor's page plus y is its fraction of the document times the page count; x and width are
// fractions of the view width, height is in pages, elementId and elementY name the element under
// the point and the fraction down it.
var V=window.__vaultReader=window.__vaultReader||{},pages=__PAGE_COUNT__,reached=-1,pending=null,start=null,picked=false,asked=null;
var S=V.state={ready:false,firstDraw:false,imagePreview:false,anchor:null,furthest:null,selected:null,clicked:null,
  context:null,badge:null,resumeClicked:false,dismissContext:0,chunkRequests:[],chunkVisible:[]};
function num(n){n=+n;return isFinite(n)?Math.max(0,Math.min(1,n)):0;}
// Without chunks the document's own height is the span of all pages.
if(!V.fOf){
  V.fOf=function(y){var h=document.documentElement.scrollHeight;return h>0?num(y/h):0;};
  V.yOf=function(f){return num(f)*document.documentElement.scrollHeight;};
}
function idAt(x,y){
  var hits=document.elementsFromPoint(Math.max(0,x),Math.max(0,Math.min(innerHeight-1,y)));
  for(var i=0;i<hits.length;i++){
    if(!document.body.contains(hits[i]))continue;
    // A wrapper of chunk boxes changes height as chunks arrive, so it names no position.
    var e=hits[i].closest('[id]');
    return e&&e!==document.body&&document.body.contains(e)&&e.id.length<=300&&!e.querySelector('[data-vault-chunk]')?e:null;
  }
  return null;
}
// The anchor at document offset y; tall is the height in pixels (0 for a point), px the view x
// used to find the element.
function anchorAt(y,x,w,tall,line,px){
  var f=V.fOf(y),page=Math.min(pages-1,Math.floor(f*pages)),fy=num(f*pages-page),el=idAt(px,y-scrollY),r=el&&el.getBoundingClientRect();
  var h=tall>0?Math.max(0,Math.min(1,(V.fOf(y+tall)-f)*pages,pages-page-fy)):0;
  x=num(x);w=Math.min(num(w),1-x);
  if(!(w>0&&h>0))w=h=0;
  return {page:page,x:x,y:fy,width:w,height:h,space:'html-v1',elementId:el?el.id:null,
    elementY:el?num((y-scrollY-r.top)/(r.height||1)):0,line:!!line};
}
V.anchorY=function(a){
  var e=a.elementId&&document.getElementById(a.elementId);
  if(e&&document.body.contains(e)){var r=e.getBoundingClientRect();if(r.height>0)return r.top+scrollY+num(a.elementY)*r.height;}
  return V.yOf((a.page+num(a.y))/pages);
};
// An anchor's box in view pixels.
V.rect=function(a){
  var f=(a.page+num(a.y))/pages,W=document.documentElement.clientWidth;
  return {x:num(a.x)*W,y:V.anchorY(a)-scrollY,w:num(a.width)*W,h:a.height>0?V.yOf(f+num(a.height)/pages)-V.yOf(f):0};
};
// The badge of mark-position: its centre as a fraction of the view, kept up to date while the
// view moves so C# can follow it. A mark not drawn sits in the first badge slot.
function badge(q){
  var k=V.badges().list.filter(function(k){return k.id===q.id;})[0];
  if(!k)k={x:document.documentElement.clientWidth-50,y:V.rect(q.anchor).y-10,w:20,h:20};
  var x=k.x+k.w/2,y=k.y+k.h/2;
  return {request:q.request,x:num(x/innerWidth),y:num(y/innerHeight),visible:y>=0&&y<=innerHeight};
}
function post(){parent.postMessage({vaultState:S},'*');}
function update(){
  if(!S.ready)return;
  var y=scrollY,end=y+innerHeight>=document.documentElement.scrollHeight-2&&(!V.atEnd||V.atEnd());
  var a=anchorAt(y,0,0,0,false,innerWidth/2),f=end?1:V.fOf(y);
  S.anchor=a;
  // Furthest only moves on; the end of the document counts as the last page read through.
  if(f>reached){
    reached=f;
    S.furthest=end?{page:pages-1,x:0,y:1,width:0,height:0,space:'html-v1',elementId:null,elementY:0,line:false}:a;
  }
  if(V.scanChunks)V.scanChunks();
  if(asked)S.badge=badge(asked);
  V.paint();post();
}
V.update=update;
// A change of view width or text size keeps the top of the view on the same text.
function keep(){
  var a=S.anchor;
  if(V.size)V.size();
  if(a)scrollTo(0,V.anchorY(a));
  update();
}
// Scrolls to an anchor, with 60 px of context above when highlighted. While the target's chunk is
// missing the scroll is kept and repeated when chunks arrive, until the reader moves the view.
function go(a,highlight){
  if(!a)return;
  var missing=!!(a.elementId&&!document.getElementById(a.elementId)&&V.want&&V.want(a.elementId)),y=V.anchorY(a);
  scrollTo(0,Math.max(0,y-(highlight?60:0)));
  pending=missing||(V.loadedAt&&!V.loadedAt(y))?{a:a,highlight:highlight}:null;
  if(highlight)V.highlight(a);
}
var run={
  select:function(){V.closePreview();V.selecting=true;S.selected=null;},
  cancel:function(){V.selecting=false;start=null;V.selection=null;S.selected=null;},
  ack:function(){S.selected=null;S.clicked=null;},
  'context-ack':function(){S.context=null;},
  'resume-ack':function(){S.resumeClicked=false;},
  scroll:function(c){go(c.anchor,c.highlight);},
  marks:function(c){V.marks=(c.marks||[]).filter(function(m){return m&&m.anchor;});V.resume=c.resume||null;},
  'mark-position':function(c){asked=c;},
  chunk:function(c){V.render&&V.render(c.data);if(pending)go(pending.a,pending.highlight);},
  'reading-font-step':function(c){V.font(c.percent);keep();},
  'image-preview-close':function(){V.closePreview();}
};
addEventListener('message',function(e){
  var c=e.source===parent&&e.data&&e.data.vault;
  if(!c||!run.hasOwnProperty(c.type))return;
  run[c.type](c);update();
});
addEventListener('scroll',update,{passive:true});
addEventListener('resize',keep);
addEventListener('wheel',function(){pending=null;},{passive:true});
addEventListener('keydown',function(){pending=null;});
// Any press but a right click closes the context menu in C# through dismissContext; in selection
// mode a drag picks a box and a press of under 5 px a point.
addEventListener('pointerdown',function(e){
  pending=null;picked=false;
  if(e.button!==2)S.dismissContext++;
  if(V.selecting&&e.button===0){e.preventDefault();start={x:e.clientX,y:e.clientY};}
  post();
},true);
addEventListener('pointermove',function(e){
  if(!start)return;
  var W=document.documentElement.clientWidth,x=Math.max(0,Math.min(W,e.clientX));
  V.selection={x:Math.min(start.x,x),y:Math.min(start.y,e.clientY),w:Math.abs(x-start.x),h:Math.abs(e.clientY-start.y)};
  V.paint();
},true);
addEventListener('pointerup',function(e){
  if(!start||e.button!==0)return;
  var W=document.documentElement.clientWidth,x=Math.max(0,Math.min(W,e.clientX));
  var l=Math.min(start.x,x),t=Math.min(start.y,e.clientY),w=Math.abs(x-start.x),h=Math.abs(e.clientY-start.y),point=w<5||h<5;
  S.selected=point?anchorAt(start.y+scrollY,start.x/W,0,0,false,start.x):anchorAt(t+scrollY,l/W,w/W,h,false,l);
  start=null;V.selection=null;V.selecting=false;picked=true;
  update();
},true);
// The click that ends a selection reaches neither marks, pictures nor the page.
addEventListener('click',function(e){
  if(V.selecting||picked){picked=false;e.preventDefault();e.stopPropagation();return;}
  var hit=S.imagePreview?null:V.hit(e.clientX,e.clientY);
  if(!hit)return;
  e.preventDefault();e.stopPropagation();
  if(hit.resume)S.resumeClicked=true;else S.clicked=hit.id;
  update();
},true);
// A right click opens the line's context menu in C#, naming the marks whose badges sit on that
// line.
addEventListener('contextmenu',function(e){
  e.preventDefault();
  if(V.selecting||S.imagePreview)return;
  var y=e.clientY;
  S.context={anchor:anchorAt(y+scrollY,0,0,0,true,e.clientX),x:num(e.clientX/innerWidth),y:num(y/innerHeight),
    ids:V.badges().list.filter(function(k){return Math.abs(k.y+10-y)<12;}).map(function(k){return k.id;})};
  update();
});
document.addEventListener('DOMContentLoaded',function(){
  if(V.setupChunks)V.setupChunks();
  S.ready=true;update();
  // Pictures, fonts and chunks change the layout after this; the state follows them.
  new ResizeObserver(function(){update();}).observe(document.body);
  requestAnimationFrame(function(){requestAnimationFrame(function(){S.firstDraw=true;update();});});
});
})();
