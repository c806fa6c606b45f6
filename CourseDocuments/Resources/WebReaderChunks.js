(function(){
// Lays the document out as one box per chunk of window.__vaultChunkConfig, in #vault-chunks or
// else the body. Chunk i spans the fractions from chunks[i-1].to to chunks[i].to of the whole
// document. A box whose data has not arrived is a placeholder sized from the chunks shown so far;
// it is asked for through chunkRequests and filled by the chunk command. A chunk is
// {index, html}; its pictures are <img data-asset="n"> and load from the asset route.
var V=window.__vaultReader=window.__vaultReader||{},c=window.__vaultChunkConfig,list=c.chunks||[],boxes=[],wants={};
function from(i){return i>0?+list[i-1].to:0;}
function span(i){return Math.max(1e-6,+list[i].to-from(i));}
V.size=size;
function size(){
  var h=0,s=0;
  boxes.forEach(function(b,i){if(b.done){h+=b.offsetHeight;s+=span(i);}});
  var per=h>0?h/s:innerHeight*Math.max(1,c.totalPages);
  boxes.forEach(function(b,i){if(!b.done)b.style.height=Math.max(1,Math.round(span(i)*per))+'px';});
}
// The box holding document offset y, with its top and height; offsets past the last box fall in
// it.
function at(y){
  for(var i=0;i<boxes.length;i++){
    var r=boxes[i].getBoundingClientRect();
    if(y<r.bottom+scrollY||i===boxes.length-1)return {i:i,top:r.top+scrollY,h:r.height};
  }
}
V.fOf=function(y){
  if(!boxes.length)return 0;
  var b=at(y);
  return Math.max(0,Math.min(1,from(b.i)+span(b.i)*Math.max(0,Math.min(1,(y-b.top)/(b.h||1)))));
};
V.yOf=function(f){
  if(!boxes.length)return 0;
  var i=0;while(i<list.length-1&&f>=+list[i].to)i++;
  var r=boxes[i].getBoundingClientRect();
  return r.top+scrollY+(f-from(i))/span(i)*r.height;
};
V.loadedAt=function(y){return !boxes.length||!!boxes[at(y).i].done;};
V.atEnd=function(){return !boxes.length||!!boxes[boxes.length-1].done;};
// Asks for the chunk listing an element id; true while that chunk is still missing.
V.want=function(id){
  for(var i=0;i<list.length;i++)
    if((list[i].ids||[]).indexOf(id)>=0){if(!boxes[i].done)wants[i]=1;return !boxes[i].done;}
  return false;
};
V.render=function(d){
  var i=d&&d.index,b=boxes[i];
  if(!b||b.done)return;
  b.innerHTML=typeof d.html==='string'?d.html:'';
  b.querySelectorAll('img[data-asset]').forEach(function(m){
    m.src='https://reader.vault.invalid/asset/'+c.sessionToken+'/'+i+'/'+m.getAttribute('data-asset');
  });
  b.style.height='';b.done=true;delete wants[i];
  size();
};
// Placeholders are sized again first, as widths, text size and pictures change what is shown.
// Boxes on screen or asked for by a scroll are requested first, then those within one view
// above or below as prefetch; chunks shown on screen are reported in chunkVisible.
V.scanChunks=function(){
  var H=innerHeight,now=[],later=[],seen=V.state.chunkVisible;
  size();
  boxes.forEach(function(b,i){
    var r=b.getBoundingClientRect(),on=r.bottom>0&&r.top<H;
    if(b.done){if(on&&seen.indexOf(i)<0)seen.push(i);}
    else if(on||wants[i])now.push({index:i,prefetch:false});
    else if(r.bottom>-H&&r.top<2*H)later.push({index:i,prefetch:true});
  });
  V.state.chunkRequests=now.concat(later);
};
V.setupChunks=function(){
  var host=document.getElementById('vault-chunks')||document.body;
  list.forEach(function(_,i){
    var b=document.createElement('div');
    b.setAttribute('data-vault-chunk',i);
    host.appendChild(b);boxes.push(b);
  });
  (c.initial||[]).forEach(V.render);
  size();
  (c.scripts||[]).forEach(function(s){
    if(typeof s!=='string')return;
    var e=document.createElement('script');
    if(/^data:/.test(s))e.src=s;else e.text=s;
    document.head.appendChild(e);
  });
  if(c.firstIndex>0&&boxes[c.firstIndex])scrollTo(0,boxes[c.firstIndex].getBoundingClientRect().top+scrollY);
};
})();
