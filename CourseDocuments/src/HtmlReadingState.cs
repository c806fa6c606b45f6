/*
 * Holds the mutable state of an HTML reading view. It covers drawing and readiness flags, the
 * current, furthest and selected positions, click and mark-context details, badge placement, font
 * scale, and the lists of requested and visible chunks.
 */
using System.Text.Json;

namespace CourseDocuments;

sealed class HtmlReadingState{
  public bool FirstDraw{get;set;}=false;
  public bool Ready{get;set;}=false;
  public bool ImagePreview{get;set;}=false;
  public PageAnchor? Anchor{get;set;}
  public PageAnchor? Furthest{get;set;}
  public PageAnchor? Selected{get;set;}
  public string? Clicked{get;set;}
  public JsonElement? Test{get;set;}
  public HtmlMarkContext? Context{get;set;}
  public HtmlBadgePosition? Badge{get;set;}
  public bool ResumeClicked{get;set;}=false;
  public int DismissContext{get;set;}=0;
  /// <summary>
  /// 100 means text at its normal size.
  /// </summary>
  public int FontPercent{get;set;}=100;
  /// <summary>
  /// Both chunk lists start empty rather than null, so entries can be added without a null check.
  /// </summary>
  public List<HtmlChunkRequest> ChunkRequests{get;set;}=[];
  public List<int> ChunkVisible{get;set;}=[];
}
sealed class HtmlChunkRequest{public int Index{get;set;}=0;public bool Prefetch{get;set;}=false;}
sealed class HtmlBadgePosition{public string Request{get;set;}="";public double X{get;set;}=0;public double Y{get;set;}=0;public bool Visible{get;set;}=false;}
sealed class HtmlMarkContext{public PageAnchor? Anchor{get;set;}public double X{get;set;}=0;public double Y{get;set;}=0;public List<string> Ids{get;set;}=[];}
