(function(){
// A click on a picture of the document shows it across the view until it is clicked, Escape is
// pressed or the image-preview-close command arrives; imagePreview tells C# it is open.
var V=window.__vaultReader=window.__vaultReader||{},box=null;
V.closePreview=function(){
  if(!box)return;
  box.remove();box=null;V.state.imagePreview=false;
};
document.addEventListener('click',function(e){
  var t=e.target;
  if(box||V.selecting||!t||t.tagName!=='IMG'||!document.body.contains(t))return;
  e.preventDefault();
  box=document.createElement('div');
  box.style.cssText='position:fixed;left:0;top:0;right:0;bottom:0;z-index:2147483647;display:flex;align-items:center;justify-content:center;background:rgba(17,24,39,.86);cursor:zoom-out';
  var picture=document.createElement('img');
  picture.src=t.currentSrc||t.src;
  picture.style.cssText='max-width:94vw;max-height:94vh;object-fit:contain;background:#fff';
  box.appendChild(picture);
  box.onclick=function(){V.closePreview();V.update();};
  document.documentElement.appendChild(box);
  V.state.imagePreview=true;V.update();
});
document.addEventListener('keydown',function(e){
  if(e.key==='Escape'&&box){V.closePreview();V.update();}
});
})();
