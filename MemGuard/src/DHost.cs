/*
 * Hosts the MemGuard dashboard and an indicator presentation, and routes every layout, paint, key
 * and navigation call to the indicator path whenever Indicator is non-null. Snapshots and details
 * arrive through Apply and ApplyDetails, which refresh tiles and texts. Relayout then builds the
 * header, tile grid, accordion rows and open body from the scale factor K and the client size. The
 * fields Open, ExplainOpen, CurrentMetric and indicatorExternal decide which panel is visible.
 * Opening a metric page or the explanation saves the earlier state, so back and escape can restore
 * it. In indicator mode one host can be the controller for others: it builds manual plans on the
 * thread pool, confirms them in a dialog and matches results by intent id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
 /// <summary>
 /// Custom-painted control that draws the header itself and hosts every other part as child
 /// controls.
 /// </summary>
 internal sealed class DHost : Control
 {
  /// <summary>
  /// K is the scale factor that D applies to every dip constant; Simple mirrors the stored view
  /// mode read in ModeChanged.
  /// </summary>
  public float K = 1f; public bool Simple = true;
  public DHostDetails Details = new DHostDetails();
  public DTile[] Tiles = DTiles.From(null);
  /// <summary>
  /// Open is the expanded accordion section, or None, and is restored from saved state by the back
  /// and close methods.
  /// </summary>
  public SectionId Open = SectionId.None;
  SectionId savedOpen = SectionId.None;
  public Theme Th;
  public FontKit Fk;
  public DashboardSnapshot Snap;
  public IDHostActions Actions;
  /// <summary>
  /// ExplainOpen shows the explanation in place of the open body; UsageExplain toggles the rewards
  /// strip text; UserChose records that the user opened something.
  /// </summary>
  public bool ExplainOpen, UsageExplain, UserChose;
  /// <summary>
  /// Sizes in device-independent units. Every use goes through D, so at K=1.5 PadDip becomes 24
  /// pixels and HeaderDip 66.
  /// </summary>
  public const int PadDip = 16, HeaderDip = 44, RewardsDip = 32, TilesDip = 84,
   GapDip = 8, RowDip = 44, RowGapDip = 4, MinBodyDip = 120;
  /// <summary>
  /// Tile bounds in host coordinates. DoLayout fills them, and mouse hit testing and tile
  /// accessibility bounds read them.
  /// </summary>
  public Rectangle[] TileRects = new Rectangle[6];
  public Rectangle HeaderRect, RewardsRect, TilesRect, RegionRect;
  /// <summary>
  /// contentPreferredHeight keeps the open body's preferred height from the last arrangement, so
  /// UpdateTexts relays out only when that height changes.
  /// </summary>
  public int BodyHeight; int contentPreferredHeight;
  const TextFormatFlags TipFlags =
   TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
  /// <summary>
  /// A one-pixel bitmap shared by all hosts as a surface for measuring text outside paint events.
  /// </summary>
  static readonly Bitmap measureSurface = new Bitmap(1, 1);
  static readonly StringFormat Line = new StringFormat(StringFormat.GenericTypographic)
  {LineAlignment=StringAlignment.Center, FormatFlags=StringFormatFlags.NoWrap,
   Trimming=StringTrimming.EllipsisCharacter};
  /// <summary>
  /// region is the scrolling viewport of the accordion; content is the taller panel inside it that
  /// holds the rows, bodies, explanation, warning and rewards strip.
  /// </summary>
  readonly Panel region = new Panel(), content = new Panel();
  readonly NativeScrollbarTheme regionScrollTheme;
  /// <summary>
  /// rows has one SectionRow for each of the first six SectionId values; bodies is indexed by
  /// SectionId and also holds bodies that are added without a row.
  /// </summary>
  readonly SectionRow[] rows = new SectionRow[6];
  readonly BodyPanel[] bodies = new BodyPanel[9];
  readonly ExplanationPanel explanation;
  readonly DLabel profileWarning;
  readonly ToolTip tip = new ToolTip { OwnerDraw=true };
  /// <summary>
  /// Index of the tile under the mouse, or -1 for none; OnMouseMove changes cursor and tooltip only
  /// when this differs.
  /// </summary>
  int hoverTile = -1;
  /// <summary>
  /// Text of the profile read-error warning, used both when measuring the warning in ArrangeRegion
  /// and when setting its text.
  /// </summary>
  internal static string ReadErrorText { get { return UiText.T("Не удалось прочитать настройки. Изменения не сохранятся до перезапуска программы.","Settings could not be read. Changes will not be saved until the program restarts."); } }
  public Func<bool> OpenNewViewAction;
  readonly DButton explain;
  /// <summary>
  /// Returns a new empty list when Details is null, so callers can iterate without a null check.
  /// </summary>
  public List<DFamily> Families
   { get { return Details == null ? new List<DFamily>() : Details.Families; } }
  readonly DButton rewardsMore;
  bool tipsDisposed;
  readonly DHost.TilePanel tileViewport = new TilePanel(), tileContent = new TilePanel();
  readonly Panel rewardsCard = new Panel();
  readonly MetricTileButton[] tileButtons = new MetricTileButton[6];
  readonly MetricPage metricPage;
  readonly DLabel smallWarning;
  Rectangle versionRect, stateRect, reasonRect;
  public MetricPageId CurrentMetric = MetricPageId.None;
  /// <summary>
  /// MetricOpened fires on entering the first metric page, MetricCancelled when HomeFromMetric or
  /// OpenSection leaves it, and MetricReturn can take over focus on back.
  /// </summary>
  public Action MetricOpened, MetricCancelled;
  public Func<bool> MetricReturn;
  /// <summary>
  /// Origin fields capture the dashboard state on the first OpenMetric, so BackMetric and
  /// HomeFromMetric can restore it.
  /// </summary>
  SectionId originOpen;
  Point originScroll;
  Control originFocus;
  bool originExplain, originRelease, originNews, originLicense;
  string originNoticeError = "";
  /// <summary>
  /// Whether the last ArrangeRegion reserved space for the read-error warning; UpdateTexts compares
  /// it with the current read quality.
  /// </summary>
  bool profileWarningWanted;
  /// <summary>
  /// False only when the compact layout fits but the region below the tiles is shorter than one
  /// row; the indicator layout always sets it to true.
  /// </summary>
  public bool SupportedLayoutFits = true;
  /// <summary>
  /// The host that owns indicator actions and recovery; null when this host is its own controller.
  /// </summary>
  readonly DHost indicatorController;
  /// <summary>
  /// Exposes the panel's child controls, in Controls order, as its accessible children, so the tile
  /// buttons appear under it.
  /// </summary>
  sealed class TilePanel : Panel
  {
   protected override AccessibleObject CreateAccessibilityInstance()
    { return new TilePanelAccessible(this); }
   sealed class TilePanelAccessible : ControlAccessibleObject
   {
    readonly TilePanel panel;
    public TilePanelAccessible(TilePanel panel) : base(panel) { this.panel = panel; }
    public override int GetChildCount() { return panel.Controls.Count; }
    public override AccessibleObject GetChild(int index)
    {
     // Out-of-range indices return null rather than throwing.
     if (index < 0 || index >= panel.Controls.Count) return null;
     return panel.Controls[index].AccessibilityObject;
    }
   }
  }
  protected override AccessibleObject CreateAccessibilityInstance()
  { return new PageAccessible(this); }
  /// <summary>
  /// Lists the host's direct child controls as accessible children, in Controls order.
  /// </summary>
  sealed class PageAccessible : ControlAccessibleObject
  {
   readonly DHost page;
   public PageAccessible(DHost page) : base(page) { this.page = page; }
   public override int GetChildCount() { return page.Controls.Count; }
   public override AccessibleObject GetChild(int index)
   {
    if (index < 0) return null;
    return index < page.Controls.Count ? page.Controls[index].AccessibilityObject : null;
   }
  }
  /// <summary>
  /// Returns the accessible object of tile button i, or null outside 0 to 5.
  /// </summary>
  internal AccessibleObject TileObject(int i) { return i >= 0 && i < 6 ? tileButtons[i].AccessibilityObject : null; }
  /// <summary>
  /// Describes one painted tile as read-only static text. Its name, bounds and default action come
  /// from Tiles and TileRects at the given index.
  /// </summary>
  sealed class TileAccessible : AccessibleObject
  {
   readonly DHost page; readonly int index;
   public TileAccessible(DHost page,int index){this.page=page;this.index=index;}
   public override string Name { get { return page.Tiles[index].Accessible; } }
   public override AccessibleRole Role { get { return AccessibleRole.StaticText; } }
   public override AccessibleStates State { get { return AccessibleStates.ReadOnly; } }
   public override AccessibleObject Parent { get { return page.AccessibilityObject; } }
   /// <summary>
   /// Converting to screen coordinates needs a window handle; before one exists the tile reports an
   /// empty rectangle.
   /// </summary>
   public override Rectangle Bounds { get { return page.IsHandleCreated ? page.RectangleToScreen(page.TileRects[index]) : Rectangle.Empty; } }
   public override string DefaultAction { get { return UiText.T("Открыть раздел","Open section"); } }
   public override void DoDefaultAction() { page.OpenSection(page.Tiles[index].Section, "user:accessible"); }
  }
  /// <summary>
  /// Scales a dip value by K and rounds to the nearest pixel; with K=1.25, D(16)=20 and D(44)=55.
  /// </summary>
  public int D(float v) { return (int)Math.Round(v * K); }
  internal static Graphics Measure()
  {
   bool taken = false;
   // The monitor guards creating a Graphics from the shared bitmap; callers dispose the result, as
   // every use in this class does with using.
   try { Monitor.Enter(measureSurface, ref taken); return Graphics.FromImage(measureSurface); }
   finally { if (taken) Monitor.Exit(measureSurface); }
  }
  public DHost(Theme th, float k,IDHostActions actions):this(th,k,actions,null){}
  /// <summary>
  /// Builds all child controls once, then sets tab order, the default section, the indicator, the
  /// theme and the texts, in that order. UpdateTexts comes last because it updates every body and
  /// row created above.
  /// </summary>
  internal DHost(Theme th,float k,IDHostActions actions,DHost controller)
  {
   // controller is non-null only for a secondary host that shares another host's indicator state
   // and manual actions.
   indicatorController=controller;
   Name="dhost"; Th=th; K=k; Actions=actions; Fk=new FontKit(k);
   tip.Popup += TextTipPopup; tip.Draw += TextTipDraw;
   // Owner painting with double buffering; ResizeRedraw repaints the whole control on every
   // resize.
   SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
   AccessibleRole=AccessibleRole.Pane;
   explain = new DButton(this, "explain", DButton.Kind.Secondary);
   explain.Click += delegate { ShowExplanation("user:explain"); };
   rewardsMore = new DButton(this, "rewards-more", DButton.Kind.Link);
   rewardsMore.Surface = delegate(Theme t) { return t.Nav; };
   rewardsMore.Click += delegate { UsageExplain = !UsageExplain; Invalidate(); };
   Controls.Add(explain); Controls.Add(rewardsMore);
   region.Name = "accordion"; content.Name = "accordion-content";
   regionScrollTheme = new NativeScrollbarTheme(region, delegate { return Th.Dark; });
   region.Controls.Add(content); Controls.Add(region);
   explanation = new ExplanationPanel(this); content.Controls.Add(explanation);
   metricPage = new MetricPage(this, delegate { BackMetric(); }); Controls.Add(metricPage);
   smallWarning = new DLabel(this, "small-window-warning")
   { Wrap = true, FontOf = f => f.Body, ColorOf = t => t.WarnText };
   Controls.Add(smallWarning);
   tileViewport.Name = "all-counters"; tileContent.Name = "counter-content";
   tileViewport.TabIndex = 2;
   tileViewport.Controls.Add(tileContent); Controls.Add(tileViewport);
   for (int i = 0; i < 6; i++)
   {
    tileButtons[i] = new MetricTileButton(this, i);
    tileContent.Controls.Add(tileButtons[i]);
   }
   rewardsCard.Name = "rewards-strip"; rewardsCard.Paint += delegate(object sender, PaintEventArgs e) { PaintRewards(e.Graphics); };
   // rewardsMore was added to the host above and is moved here into the rewards strip; adding a
   // control to another collection takes it out of its old parent.
   content.Controls.Add(rewardsCard); rewardsCard.Controls.Add(rewardsMore);
   profileWarning = new DLabel(this, "profile-read-error"){ Wrap=true, ColorOf=t=>t.WarnText };
   content.Controls.Add(profileWarning);
   bodies[(int)SectionId.Memory]=new MemoryBody(this);
   bodies[(int)SectionId.Why]=new WhyBody(this);
   bodies[(int)SectionId.Temperature]=new TemperatureBody(this);
   bodies[(int)SectionId.Timeline]=new TimelineBody(this);
   bodies[(int)SectionId.Updates]=new UpdatesBody(this);
   bodies[(int)SectionId.Settings]=new SettingsBody(this);
   bodies[(int)SectionId.Battery]=new BatteryBody(this);
   content.Controls.Add(bodies[(int)SectionId.Battery]); bodies[(int)SectionId.Battery].TabIndex=26;
   bodies[(int)SectionId.Computer]=new PcBody(this);
   content.Controls.Add(bodies[(int)SectionId.Computer]); bodies[(int)SectionId.Computer].TabIndex=27;
   bodies[(int)SectionId.Startup]=new StartupBody(this);
   content.Controls.Add(bodies[(int)SectionId.Startup]); bodies[(int)SectionId.Startup].TabIndex=28;
   // Rows and bodies are interleaved in content, with row i at tab index 10+i and body i at 20+i,
   // so tabbing reaches every row header before any body.
   for (int i = 0; i < 6; i++)
   {
    rows[i] = new SectionRow(this, (SectionId)i) { TabIndex = 10 + i };
    content.Controls.Add(rows[i]); content.Controls.Add(bodies[i]); bodies[i].TabIndex = 20 + i;
   }
   explain.TabIndex=0; region.TabIndex=5; content.TabIndex=0; explanation.TabIndex=1;
   rewardsMore.TabIndex=40;
   // Memory starts as the expanded section.
   Open=SectionId.Memory;
   InitIndicator();
   ApplyTheme(th);
   UpdateTexts();
  }
  /// <summary>
  /// Relays out only when the memory body reports a change in its cleanup area and the memory
  /// section is the one open.
  /// </summary>
  internal void CleanupChanged() { if (((MemoryBody)bodies[(int)SectionId.Memory]).RefreshCleanup() && Open==SectionId.Memory) Relayout("cleanup:state"); }
  /// <summary>
  /// Pushes theme colors to every panel and to the indicator, which also gets the high-contrast
  /// flag, then repaints the whole control tree.
  /// </summary>
  public void ApplyTheme(Theme th)
  {
   Th=th; BackColor=th.Bg; region.BackColor=th.Bg; content.BackColor=th.Bg;
   if (Indicator!=null) Indicator.SetTheme(th,SystemInformation.HighContrast);
   foreach (BodyPanel b in bodies) b.BackColor=th.Card;
   regionScrollTheme.Apply();
   ((MemoryBody)bodies[(int)SectionId.Memory]).ApplyScrollbarTheme();
   explanation.BackColor=th.Card; tileViewport.BackColor=tileContent.BackColor=th.Bg;
   rewardsCard.BackColor=th.Nav;
   metricPage.BackColor=th.Card;
   InvalidateAll();
  }
  void InvalidateAll() { Invalidate(true); }

  /// <summary>
  /// Scale changes below 0.001 are ignored once fonts exist. Otherwise new fonts are built and the
  /// layout is redone with them; the previous FontKit is disposed only after that relayout.
  /// </summary>
  public void SetScale(float k)
  {
   if (Math.Abs(k-K)<0.001f && Fk!=null) return;
   FontKit old=Fk; K=k; Fk=new FontKit(k);
   if (Indicator!=null) Indicator.SetScale(k);
   Relayout("dpi");
   if (old!=null) old.Dispose();
  }

  protected override void OnSizeChanged(EventArgs e)
  { base.OnSizeChanged(e); if (Fk!=null) Relayout(LayoutTrace.Cause=="sample"?"sample":"user:resize"); }

  /// <summary>
  /// In indicator mode only the indicator is laid out, and only the header strip and the indicator
  /// are repainted. Otherwise the cause is recorded in LayoutTrace while DoLayout runs and restored
  /// afterwards, with an outgoing init cause replaced by idle.
  /// </summary>
  public void Relayout(string cause)
  {
   if (Indicator!=null)
   {
    LayoutIndicator(); Invalidate(new Rectangle(0,0,Width,D(HeaderDip))); Indicator.Invalidate(); return;
   }
   string previous=LayoutTrace.Cause; LayoutTrace.Cause=cause; try { DoLayout(); } finally { LayoutTrace.Cause=previous=="init"?"idle":previous; } Invalidate(true);
  }

  void DoLayout()
  {
   if (Indicator!=null) { LayoutIndicator(); return; }
   int W=ClientSize.Width, H=ClientSize.Height; int pad=D(PadDip), gap=D(GapDip);
   // A zero or negative client size leaves the previous layout untouched.
   if (W<=0 || H<=0) return;
   using (var g=Measure())
   {
    int cw=Math.Max(1,W-2*pad);
    int actionWidth=explain.Preferred(g);
    // line is one body-font line plus D(4); reason reserves two lines for the wrapped reason text.
    int header1=D(HeaderDip), line=(int)Math.Ceiling(Fk.Body.GetHeight(g))+D(4);
    int reason=(int)Math.Ceiling(Fk.Body.GetHeight(g)*2)+D(4);
    // Version and status widths are measured on fixed samples in both languages, so the header
    // layout does not shift when the language or status changes.
    string[] stateSamples={"Версия 0.26.0 · 31.12.2099","Version 0.26.0 · 31 Dec 2099",ReleaseInfo.HeaderText("ru"),ReleaseInfo.HeaderText("en")};
    float stateWidth=stateSamples.Max(s=>g.MeasureString(s,Fk.Body).Width);
    string[] levelSamples={"Всё в порядке","Есть что улучшить","Нужна ваша помощь","Проверяем состояние","Everything is fine","Something can be improved","Your attention is needed","Checking your computer"};
    float level=levelSamples.Max(s=>g.MeasureString(s,Fk.Body).Width);
    // Version and status share a line only if the widest of each, plus D(28), fits the content
    // width. Otherwise status moves below version and stateHeight becomes two lines plus D(3).
    bool sameLine=stateWidth+level+D(28)<=cw;
    int stateHeight=sameLine?line:line*2+D(3);
    HeaderRect=new Rectangle(pad,pad,cw,header1+D(4)+stateHeight+D(3)+reason);
    // The explain button is right-aligned in the header, never starts left of the padding and is
    // never wider than the content.
    explain.Bounds=new Rectangle(Math.Max(pad,W-pad-actionWidth), pad, Math.Min(actionWidth,cw), header1);
    versionRect=new Rectangle(pad,pad+header1+D(4),sameLine?(int)Math.Ceiling(stateWidth):cw,line);
    stateRect=new Rectangle(sameLine?versionRect.Right+D(16):pad,sameLine?versionRect.Top:versionRect.Bottom+D(3),sameLine?Math.Max(1,W-pad-versionRect.Right-D(16)):cw,line);
    reasonRect=new Rectangle(pad,pad+header1+D(4)+stateHeight+D(3),cw,reason);
    // With a metric page open, tiles and rewards are hidden. The area under the header goes to the
    // metric page, or to the accordion region while the explanation is shown over it.
    bool metricOpen=CurrentMetric!=MetricPageId.None;
    smallWarning.Visible=false;
    tileViewport.Visible=!metricOpen; rewardsCard.Visible=!metricOpen;
    metricPage.Visible=metricOpen && !ExplainOpen;
    region.Visible=!metricOpen || ExplainOpen;
    if (metricOpen)
    {
     RegionRect=new Rectangle(0,HeaderRect.Bottom+gap,W,Math.Max(1,H-HeaderRect.Bottom-gap-pad));
     if (ExplainOpen) { region.Bounds=RegionRect; ArrangeRegion(g); }
     else { metricPage.Bounds=RegionRect; metricPage.Arrange(g); }
     return;
    }

    // The compact layout needs at least 520 by 640 dips; at K=1.5 that is 780 by 960 pixels.
    bool compactFits = W>=D(520) && H>=D(640);
    // Three tile columns when TilePainter reports that they fit, else two; row heights come from
    // the same inputs.
    int columns = TilePainter.CanThree(g,cw,gap,Fk,K)?3:2;
    int[] heights = TilePainter.RowHeights(g,cw,columns,gap,Fk,K);
    int gridHeight=heights.Sum()+(heights.Length-1)*gap;
    int y=HeaderRect.Bottom+gap;
    // In a too-small window a wrapped warning goes above the tiles, and y moves down by its height
    // plus a gap.
    if (!compactFits)
    {
     smallWarning.Text=UiText.T("Окно меньше, чем нужно, чтобы видеть все счётчики сразу. Разверните окно или уменьшите масштаб в настройках Windows.",
      "The window is smaller than needed to show all counters at once. Maximise the window or reduce the display scale in Windows settings.");
     int warningHeight=(int)Math.Ceiling(g.MeasureString(smallWarning.Text,Fk.Body,cw).Height)+D(8);
     smallWarning.Visible=true; smallWarning.Bounds=new Rectangle(pad,y,cw,warningHeight);
     y+=warningHeight+gap;
    }
    int naturalHeight=gridHeight;
    // Only in the too-small case is the tile viewport capped: it gets what is left above a D(60)
    // reserve, at least D(32). At K=1, H=600 and y=200 give min(natural, 340).
    int viewportHeight=!compactFits?Math.Min(naturalHeight,Math.Max(D(32),H-y-D(60))):naturalHeight;
    TilesRect=new Rectangle(pad,y,cw,viewportHeight);
    tileViewport.Bounds=TilesRect; tileViewport.AutoScroll=!compactFits && viewportHeight<naturalHeight;
    // When the viewport scrolls, its vertical scrollbar narrows the grid, so row heights are
    // measured again at that width before the tiles are placed.
    int contentWidth=cw-(tileViewport.AutoScroll?SystemInformation.VerticalScrollBarWidth:0);
    heights=TilePainter.RowHeights(g,contentWidth,columns,gap,Fk,K);
    gridHeight=heights.Sum()+(heights.Length-1)*gap;
    tileContent.Size=new Size(contentWidth,gridHeight);
    // LayoutRows returns tile rectangles relative to tileContent, one per tile index.
    Rectangle[] layout=TilePainter.LayoutRows(new Rectangle(0,0,contentWidth,gridHeight),columns,gap,heights);
    for (int i=0;i<6;i++)
    {
     tileButtons[i].Bounds=layout[i];
     // Tile rects are shifted by pad and y into host coordinates for hit testing in OnMouseClick
     // and OnMouseMove.
     TileRects[i]=new Rectangle(layout[i].X+pad,layout[i].Y+y,layout[i].Width,layout[i].Height);
    }
    // The accordion region takes the full width and the height left below the tiles, at least one
    // pixel.
    RegionRect=new Rectangle(0,TilesRect.Bottom+gap,W,Math.Max(1,H-TilesRect.Bottom-gap-pad));
    SupportedLayoutFits=!compactFits || RegionRect.Height>=D(RowDip);
    region.Bounds=RegionRect;
    ArrangeRegion(g);
   }
  }

  void ArrangeRegion(Graphics g)
  {
   // Lays out the scrolling content top to bottom: the optional read-error warning, the
   // explanation, the six rows with the open body under its row, then the rewards strip.
   int pad=D(PadDip), row=D(RowDip), d=D(RowGapDip), min=D(MinBodyDip);
   bool metricOpen=CurrentMetric!=MetricPageId.None;
   profileWarningWanted=UserState.ReadQuality==UserStateReadQuality.ReadError;
   // The warning height is measured at the width left after padding and a scrollbar, plus D(12);
   // it is zero when there is no read error.
   int warningHeight=profileWarningWanted ? (int)Math.Ceiling(g.MeasureString(ReadErrorText,Fk.Body,Math.Max(1,RegionRect.Width-2*pad-SystemInformation.VerticalScrollBarWidth)).Height)+D(12) : 0;
   // Space for six rows and the five gaps between them, 6*44+5*4=284 at K=1. With a metric page
   // open the rows are hidden, so nothing is reserved.
   int topInset=metricOpen ? 0 : 6*row+5*d;
   bool accordionOpen=ExplainOpen || Open!=SectionId.None;
   int usableWidth=Math.Max(1,RegionRect.Width-2*pad-SystemInformation.VerticalScrollBarWidth);
   int preferredBody=ExplainOpen ? Math.Max(min, explanation.PreferredHeight(g,usableWidth))
    : Open!=SectionId.None ? Math.Max(min, bodies[(int)Open].PreferredHeight(g,usableWidth)) : min;
   contentPreferredHeight=preferredBody;
   // The body is at least its preferred height. Beyond that it stretches to fill what the region
   // has left after the rows, warning, one gap and the D(128) rewards allowance.
   int bodyH=Math.Max(preferredBody, RegionRect.Height-topInset-warningHeight-d - (metricOpen?0:D(4*RewardsDip)));
   BodyHeight=bodyH;
   int inner=warningHeight+topInset+(accordionOpen ? d+bodyH : 0)+(metricOpen ? 0 : D(4*RewardsDip));
   // The region scrolls only if the stacked content is taller than it. Content then keeps its
   // scrolled offset through AutoScrollPosition.Y, which is zero or negative.
   bool scroll=inner>RegionRect.Height;
   region.AutoScroll=scroll;
   int scrollbar=scroll?SystemInformation.VerticalScrollBarWidth:0;
   int innerW=Math.Max(1,RegionRect.Width-scrollbar);
   content.Bounds=new Rectangle(0,scroll?region.AutoScrollPosition.Y:0,innerW,Math.Max(inner,RegionRect.Height));
   int w=Math.Max(1,innerW-2*pad);
   int heightY=warningHeight;
   // Recomputed at the final width, which is wider when no scrollbar appears, so UpdateTexts
   // compares against the width actually used.
   if (!ExplainOpen && Open!=SectionId.None) contentPreferredHeight=Math.Max(min,bodies[(int)Open].PreferredHeight(g,w));
   profileWarning.Visible=profileWarningWanted;
   profileWarning.Text=ReadErrorText;
   profileWarning.Bounds=new Rectangle(pad,0,w,Math.Max(0,warningHeight-d));
   explanation.Visible=ExplainOpen;
   if (ExplainOpen)
   {
    explanation.Bounds=new Rectangle(pad,heightY,w,bodyH);
    explanation.Arrange(g);
    heightY += bodyH+d;
   }
   for (int i=0;i<6;i++)
   {
    rows[i].Visible=!metricOpen;
    // A row is open only when no metric page or explanation is showing and its id matches Open;
    // its body's visibility follows the same flag.
    rows[i].Open=!metricOpen && !ExplainOpen && Open==(SectionId)i;
    rows[i].Bounds=new Rectangle(pad,heightY,w,row);
    rows[i].Describe();
    if (!metricOpen) heightY+=row;
    bodies[i].Visible=rows[i].Open;
    if (rows[i].Open)
    {
     bodies[i].Bounds=new Rectangle(pad,heightY+d,w,bodyH);
     bodies[i].Arrange(g);
     heightY+=d+bodyH;
    }
    if (!metricOpen) heightY+=d;
   }
   rewardsCard.Visible=!metricOpen;
   // The rewards strip sits one gap below the last row with a fixed D(120) height; its details
   // link is placed at the strip's top right.
   RewardsRect=new Rectangle(pad,heightY+d,w,D(120));
   rewardsCard.Bounds=RewardsRect;
   int detailsWidth=rewardsMore.Preferred(g);
   rewardsMore.Bounds=new Rectangle(Math.Max(0,w-detailsWidth-D(8)),D(8),Math.Min(detailsWidth,w),D(44));
  }
  /// <summary>
  /// Lets a visible, sized memory or timeline body place its buttons with a measuring Graphics;
  /// other body types do nothing.
  /// </summary>
  internal void ArrangeButtons(BodyPanel body)
  {
   if (!body.Visible || body.Width<=0) return;
   using (Graphics g=Measure())
   {
    MemoryBody memory=body as MemoryBody; if (memory!=null) memory.PlaceButtons(g);
    TimelineBody timeline=body as TimelineBody; if (timeline!=null) timeline.PlaceButtons(g);
   }
  }

  public void Apply(DashboardSnapshot s)
  {
   // The cause is set to sample while the snapshot is applied, so any resize triggered here is
   // traced as such.
   string previous=LayoutTrace.Cause; LayoutTrace.Cause="sample";
   try
  {
   Snap = s;
   if (s!=null) LayoutTrace.Sequence=s.Sequence;
   if (Indicator!=null) Indicator.Apply(s);
   // In indicator mode with no section or explanation shown, only the tiles are refreshed; texts,
   // accessible name and repaint are skipped.
   if (Indicator!=null && !indicatorExternal && !ExplainOpen)
    { Tiles=DTiles.From(s); return; }
   Tiles = DTiles.From(s);
   UpdateTexts();
   // The accessible name carries the overall state, or Collecting without a snapshot; the
   // description joins every tile's accessible text with semicolons.
   AccessibleName = "MemGuard · " + UiText.Overall(s == null ? OverallState.Collecting : s.Overall);
   AccessibleDescription = string.Join("; ",Tiles.Select(t => t.Accessible));
   Invalidate(true);
  }
  finally { LayoutTrace.Cause=previous; }
  }
  /// <summary>
  /// A null argument is replaced by an empty DHostDetails. In indicator mode the details also go to
  /// every DetailsPublished subscriber, which is how secondary hosts receive them.
  /// </summary>
  public void ApplyDetails(DHostDetails d)
  {
   if (Indicator!=null)
   {
    Details = d ?? new DHostDetails();
    if (indicatorExternal || ExplainOpen) UpdateTexts();
    Indicator.Apply(Indicator.DisplayedSnapshot??Snap);
    Action<DHostDetails> published=detailsPublished;
    if (published!=null) published(Details);
    return;
   }
   string previous=LayoutTrace.Cause; LayoutTrace.Cause="sample";
   try
  {
   Details = d ?? new DHostDetails(); UpdateTexts(); Invalidate(true);
  }
  finally { LayoutTrace.Cause=previous; }
  }
  /// <summary>
  /// Raises DetailsRequested; a secondary host points it at the controller's RequestDetails in
  /// InitIndicator.
  /// </summary>
  public void RequestDetails() { if (DetailsRequested!=null) DetailsRequested(); }
  public Action DetailsRequested;
  void ControllerDetailsPublished(DHostDetails details) { ApplyDetails(details); }

  /// <summary>
  /// Refreshes button texts, bodies, explanation, metric page, tiles and row summaries from Snap
  /// and Details. It relays out when the profile warning or the open body's height no longer
  /// matches the last layout.
  /// </summary>
  void UpdateTexts()
  {
   explain.Text=UiText.Explain;
   rewardsMore.Text=UiText.Details;
   foreach (BodyPanel b in bodies) b.Update(Snap,Details);
   explanation.Update(Snap,Details);
   if (CurrentMetric!=MetricPageId.None) metricPage.Update(Snap,Details);
   foreach (MetricTileButton button in tileButtons) button.Describe();
   if (profileWarningWanted!=(UserState.ReadQuality==UserStateReadQuality.ReadError))
    Relayout("profile:quality");
   DashboardSnapshot s=Snap; DHostDetails d=Details;
   // The memory row shows the used percent rounded to a whole number in the current culture, so
   // 63.4 becomes 63%, or nothing when there is no number.
   rows[0].Summary = s!=null && s.Memory.UsedPct.HasNumber ? UiText.T("Занято ", "") + Math.Round(s.Memory.UsedPct.Value).ToString("0", System.Globalization.CultureInfo.CurrentCulture) + "%" + UiText.T("", " in use") : "";
   // The why row falls back to a collecting message while details are absent, pending or unknown,
   // and to a no-problems message when nothing was found.
   rows[1].Summary=d==null || d.WhyPending || !d.WhyKnown? UiText.T("Собираем данные","Collecting data") : d.WhyCalm? UiText.T("Проблем не видно","No problems") : d.WhySummary;
   rows[1].Attention=s!=null && (s.Overall==OverallState.Improve || s.Overall==OverallState.Critical);
   // The temperature row reuses tile 4, preferring its number, then its text.
   rows[2].Summary = Tiles[4].Number ?? Tiles[4].Text ?? "";
   rows[3].Summary = d!=null && d.Timeline!=null ? UiText.T("Событий: ", "Events: ") + d.Timeline.Count.ToString(System.Globalization.CultureInfo.CurrentCulture) : "";
   // The version row uses the details version and falls back to a built-in string when details are
   // missing or their version is empty.
   rows[4].Summary=d==null || d.Version.Length==0 ? "0.26.0" : d.Version;
   rows[5].Summary = Simple ? UiText.T("Простой вид","Simple view") : UiText.T("Подробный вид","Detailed view");
   foreach (SectionRow r in rows) r.Describe();
   // Runs only when the open body already has a width; its preferred height, floored at
   // MinBodyDip, is compared with the value stored by the last arrangement.
   if (!ExplainOpen && Open!=SectionId.None && bodies[(int)Open].Width>0)
    using (Graphics g=Measure()) if (Math.Max(D(MinBodyDip),bodies[(int)Open].PreferredHeight(g,bodies[(int)Open].Width))!=contentPreferredHeight) Relayout("content:height");
  }

  /// <summary>
  /// In indicator mode the metric id is mapped to a resource and all section state is cleared. On
  /// the dashboard, the first open saves section, scroll, focus and explanation flags; moving from
  /// one metric to another keeps that first saved state.
  /// </summary>
  public void OpenMetric(MetricPageId id,string cause)
  {
   if (Indicator!=null)
   {
    // Ram, Cpu and Disk map to their own resources, both GPU ids map to Graphics, and any other id
    // maps to Temperature.
    ResourceKey key=id==MetricPageId.Ram?ResourceKey.Memory:id==MetricPageId.Cpu?ResourceKey.Cpu:id==MetricPageId.Disk?ResourceKey.Disk:(id==MetricPageId.Gpu1 || id==MetricPageId.Gpu2)?ResourceKey.Graphics:ResourceKey.Temperature;
    indicatorExternal=false; ExplainOpen=false; Open=SectionId.None; CurrentMetric=MetricPageId.None; Indicator.RestoreResource(key); Relayout(cause); return;
   }
   // On the dashboard, metric ids below zero or greater than Disk are ignored.
   if (id<0 || id>MetricPageId.Disk) return;
   bool restoreFocus=ContainsFocus;
   if (CurrentMetric==MetricPageId.None)
   {
    originOpen=Open; originScroll=region.AutoScrollPosition;
    // When nothing inside has focus, the tile button for this metric is remembered instead.
    originFocus=FocusedChild(this) ?? (Control)tileButtons[(int)id];
    originExplain=ExplainOpen; originRelease=explanation.Release; originNews=explanation.News; originLicense=explanation.License;
    originNoticeError=explanation.NoticeError;
    if (MetricOpened!=null) MetricOpened();
   }
   CurrentMetric=id; ExplainOpen=false; UserChose=true;
   metricPage.Open(id); LayoutTrace.OpenSection="metric:"+MetricRoutes.Key(id);
   Relayout(cause); RequestDetails();
   // Focus moves into the metric page only if the host held focus before the switch.
   if (restoreFocus) metricPage.FocusBack();
  }

  /// <summary>
  /// Depth-first search for the focused control that follows only children containing focus;
  /// returns null when focus is elsewhere.
  /// </summary>
  static Control FocusedChild(Control c)
  { if (c.Focused) return c; foreach (Control x in c.Controls) if (x.ContainsFocus) { Control f=FocusedChild(x); if (f!=null) return f; } return null; }
  public void FocusMetric() { if (CurrentMetric!=MetricPageId.None && !ExplainOpen) metricPage.FocusBack(); }

  /// <summary>
  /// Escape on the explanation is passed to it. Otherwise the saved dashboard state is restored and
  /// laid out, then the scroll is set. MetricReturn may take focus; if not, focus goes to the saved
  /// control, or to the metric's tile when that control is gone or cannot focus.
  /// </summary>
  public bool BackMetric()
  {
   if (ExplainOpen) return explanation.Escape();
   if (CurrentMetric==MetricPageId.None) return false;
   int index=(int)CurrentMetric;
   CurrentMetric=MetricPageId.None; Open=originOpen; ExplainOpen=originExplain;
   explanation.Release=originRelease; explanation.News=originNews; explanation.License=originLicense;
   explanation.NoticeError=originNoticeError;
   // AutoScrollPosition reads back as negative offsets but is set with positive ones, hence the
   // sign flip; it follows Relayout so the content is already sized.
   Relayout("user:metric-back"); region.AutoScrollPosition=new Point(-originScroll.X,-originScroll.Y);
   if (MetricReturn!=null && MetricReturn()) return true;
   if (originFocus!=null && !originFocus.IsDisposed && originFocus.CanFocus) originFocus.Focus(); else tileButtons[index].Focus();
   return true;
  }

  /// <summary>
  /// Restores the same saved state as BackMetric, but raises MetricCancelled and leaves scroll and
  /// focus as they are.
  /// </summary>
  public void HomeFromMetric()
  {
   if (CurrentMetric==MetricPageId.None) return;
   CurrentMetric=MetricPageId.None; Open=originOpen; ExplainOpen=originExplain;
   explanation.Release=originRelease; explanation.News=originNews; explanation.License=originLicense;
   explanation.NoticeError=originNoticeError;
   if (MetricCancelled!=null) MetricCancelled();
   Relayout("user:home");
  }

  /// <summary>
  /// Shows the tooltip under the control for five seconds, only while tips are not disposed and the
  /// control has a handle and is visible.
  /// </summary>
  internal void ShowTextTip(Control c,string text)
  { if (!tipsDisposed && c.IsHandleCreated && c.Visible) tip.Show(text,c,new Point(0,c.Height),5000); }
  internal void HideTextTip(Control c) { if (!tipsDisposed) tip.Hide(c); }

  /// <summary>
  /// Activating the open section closes it, unless the explanation covers it; in that case the
  /// section is opened again.
  /// </summary>
  public void ToggleSection(SectionId id)
  { OpenSection(Open==id && !ExplainOpen ? SectionId.None : id, "user:open"); }

  public void OpenSection(SectionId id, string cause)
  {
   // Battery falls back to no section when there is no snapshot or no battery is present.
   if (id==SectionId.Battery && (Snap==null || !BatteryText.Present(Snap.Battery))) id=SectionId.None;
   // Computer and startup bodies are started when they are opened.
   if (id==SectionId.Computer) ((PcBody)bodies[(int)SectionId.Computer]).EnsureStarted();
   if (id==SectionId.Startup) ((StartupBody)bodies[(int)SectionId.Startup]).EnsureStarted();
   if (Indicator!=null)
   {
    indicatorExternal=id!=SectionId.None; ExplainOpen=false; Open=id; CurrentMetric=MetricPageId.None; UserChose=true;
    if (indicatorExternal) UpdateTexts();
    Relayout(cause); return;
   }
   // On the dashboard, opening a section cancels any metric page, closes the explanation, and
   // scrolls the body into view when the region scrolls.
   if (CurrentMetric!=MetricPageId.None)
   { CurrentMetric=MetricPageId.None; if (MetricCancelled!=null) MetricCancelled(); }
   if (ExplainOpen) { ExplainOpen=false; explanation.License=false; }
   Open=id; UserChose=true; LayoutTrace.OpenSection=id.ToString();
   Relayout(cause);
   if (id!=SectionId.None && region.AutoScroll)
    region.ScrollControlIntoView(bodies[(int)id]);
  }

  public void OpenMemoryOffer()
  {
   // The memory body enters pick mode before OpenSection runs its layout.
   var memory=(MemoryBody)bodies[(int)SectionId.Memory]; memory.BeginPick();
   OpenSection(SectionId.Memory,"user:memory-offer");
  }

  /// <summary>
  /// Skipped in indicator mode or when the explanation is already up. The open section is saved for
  /// CloseExplanation, and MarkShown is posted to run after the current message, once the notice is
  /// laid out.
  /// </summary>
  public void ShowReleaseNotice()
  {
   if (Indicator!=null) return;
   if (ExplainOpen) return;
   savedOpen=Open; ExplainOpen=true; explanation.ResetRelease(); explanation.Update(Snap,Details);
   Relayout("release:shown");
   if (IsHandleCreated) BeginInvoke(new Action(explanation.MarkShown));
  }

  /// <summary>
  /// In indicator mode this opens the about view instead. savedOpen is captured only on the first
  /// show, so repeated calls keep the section to return to.
  /// </summary>
  public void ShowExplanation(string cause)
  {
   if (Indicator!=null) { OpenIndicatorAbout(); return; }
   explanation.Release=false; explanation.News=false;
   if (!ExplainOpen) savedOpen=Open; ExplainOpen=true; explanation.License=false;
   LayoutTrace.OpenSection="Explanation";
   Relayout(cause);
   if (Actions!=null) Actions.ExplanationShown();
  }

  /// <summary>
  /// ShowExplanation clears License, so License is set afterwards and the layout is run again.
  /// </summary>
  public void ShowLicense() { ShowExplanation("user:license"); explanation.License=true; Relayout("user:license"); }

  /// <summary>
  /// In indicator mode all explanation flags are cleared. If info was entered from a section, that
  /// section and its scroll return; otherwise focus goes to the indicator. On the dashboard the
  /// saved section reopens and focus returns to the explain button.
  /// </summary>
  public void CloseExplanation(string cause)
  {
   if (Indicator!=null)
   {
    ExplainOpen=indicatorExternal=false; explanation.Promo=explanation.FromPromo=explanation.Feedback=explanation.News=explanation.License=explanation.Release=false;
    SectionId next=infoExternal ? savedOpen : SectionId.None; savedOpen=SectionId.None; infoExternal=false;
    Open=next; indicatorExternal=next!=SectionId.None; Relayout(cause);
    if (indicatorExternal) region.AutoScrollPosition=new Point(-infoScroll.X,-infoScroll.Y);
    else Indicator.Focus();
    return;
   }
   ExplainOpen=false; explanation.License=false; explanation.Release=false; explanation.News=false;
   Open=savedOpen;
   LayoutTrace.OpenSection=Open.ToString();
   Relayout(cause);
   explain.Focus();
  }

  /// <summary>
  /// Handles Escape from the innermost view outward: explanation, then metric page, then the open
  /// body, which may consume it, then closing the section and focusing its row. Returns false when
  /// nothing was closed.
  /// </summary>
  public bool Escape()
  {
   if (Indicator!=null)
   {
    // In indicator mode the feedback info view closes directly; other explanation views handle
    // Escape themselves.
    if (ExplainOpen && explanation.Feedback && !explanation.License) { CloseExplanation("user:info-escape"); return true; }
    if (ExplainOpen) return explanation.Escape();
    if (indicatorExternal) { OpenSection(SectionId.None,"user:escape"); Indicator.Focus(); return true; }
    return false;
   }
   if (ExplainOpen) return explanation.Escape();
   if (CurrentMetric!=MetricPageId.None) return BackMetric();
   if (Open!=SectionId.None)
   {
    if (bodies[(int)Open].Escape()) return true;
    int index=(int)Open; OpenSection(SectionId.None,"user:escape"); rows[index].Focus(); return true;
   }
   return false;
  }

  /// <summary>
  /// The view is simple unless the stored mode is full; an unset value defaults to compact.
  /// </summary>
  public void ModeChanged() { Simple = UserState.Get("WindowViewV2", "compact") != "full"; if (Indicator!=null) Indicator.SetCompact(Simple); UpdateTexts(); Relayout("user:mode"); }
  public void LanguageChanged() { UpdateTexts(); Relayout("user:language"); }

  /// <summary>
  /// Returns true when the key was handled.
  /// </summary>
  public bool HandleKey(Keys keys)
  {
   if (Indicator!=null)
   {
    Keys key=keys&Keys.KeyCode;
    // Only Ctrl with no other modifier, plus 1 to 6, goes to indicator navigation.
    if ((keys&Keys.Modifiers)==Keys.Control && key>=Keys.D1 && key<=Keys.D6)
    { Indicator.HandleNavigation(keys); Indicator.Focus(); return true; }
    if (keys==Keys.F1) { OpenIndicatorInfo(); return true; }
    if (keys==Keys.Escape) return Escape();
    if (keys==(Keys.Alt | Keys.Left)
     || keys==Keys.BrowserBack) return IndicatorBack();
    return Indicator.ContainsFocus && Indicator.HandleNavigation(keys);
   }
   if (keys==(Keys.Alt | Keys.Left) && CurrentMetric!=MetricPageId.None)
   { BackMetric(); return true; }
   // Ctrl plus 1 to 6 opens the section whose index is the key minus D1, so Ctrl+3 opens section
   // 2. Other modifiers held together with Ctrl are accepted here.
   if ((keys & Keys.Control)==Keys.Control && ((int)keys & 0xffff)>=(int)Keys.D1 && ((int)keys & 0xffff)<=(int)Keys.D6)
   {
    OpenSection((SectionId)(((int)keys & 0xffff)-(int)Keys.D1), "user:hotkey");
    rows[(int)Open].Focus();
    return true;
   }
   if (keys==Keys.F1) { ShowExplanation("user:f1"); return true; }
   return keys==Keys.Escape && Escape();
  }
  public IEnumerable<Control> AllControls() { return All(this); }
  /// <summary>
  /// Yields the control itself, then every descendant depth-first in Controls order.
  /// </summary>
  static IEnumerable<Control> All(Control c)
   { yield return c; foreach (Control x in c.Controls) foreach (Control y in All(x)) yield return y; }

  internal void SetTextTip(Control control,string text) { if (!tipsDisposed) tip.SetToolTip(control,text); }
  internal IndicatorView Indicator;
  DButton indicatorFold,indicatorClose,indicatorBack;
  Action<DHostDetails> detailsPublished;
  internal Action FoldOverride,CloseOverride;
  /// <summary>
  /// True while a section or the about view is shown below the indicator header.
  /// </summary>
  bool indicatorExternal;
  ManualBatchReceiver indicatorManual;
  bool recoveryStarted;
  /// <summary>
  /// Intent id of the last confirmed or recovered manual action; results for other intents are
  /// dropped.
  /// </summary>
  string currentIndicatorIntent="";
  /// <summary>
  /// Explicit accessors combine and remove handlers on the private detailsPublished field that
  /// ApplyDetails invokes.
  /// </summary>
  internal event Action<DHostDetails> DetailsPublished
   {add{detailsPublished=(Action<DHostDetails>)Delegate.Combine(detailsPublished,value);}remove{detailsPublished=(Action<DHostDetails>)Delegate.Remove(detailsPublished,value);}}
  /// <summary>
  /// Measures wrapped text within maxWidth minus the padding, then adds the padding back and caps
  /// the width. With maxWidth 420 and pad 8, text measuring 300 by 40 gives 316 by 56.
  /// </summary>
  internal static Size TextTipSize(string text,Font font,int maxWidth,int pad)
  {
   Size material=TextRenderer.MeasureText(text??"",font,new Size(Math.Max(1,maxWidth-2*pad),0),TipFlags);
   return new Size(Math.Min(maxWidth,material.Width+2*pad),material.Height+2*pad);
  }
  void TextTipPopup(object sender,PopupEventArgs e)
  {
   Control control=e.AssociatedControl; DLabel label=control as DLabel;
   // Tooltips on labels whose text already fits are cancelled, so they appear only for trimmed
   // text.
   if (label!=null && label.TextFits()) { e.Cancel=true; return; }
   string text=control==null?"":tip.GetToolTip(control); if (text.Length==0) return;
   // Tip width stays between D(120) and D(420), and within the screen's working width less D(24).
   int maxWidth=Math.Max(D(120),Math.Min(D(420),Screen.FromControl(control).WorkingArea.Width-D(24)));
   e.ToolTipSize=TextTipSize(text,Fk.Body,maxWidth,D(8));
  }
  void TextTipDraw(object sender,DrawToolTipEventArgs e)
  {
   // High contrast uses the system info colors and window text for the border; otherwise the
   // theme's card, text and line colors.
   bool hc=SystemInformation.HighContrast; Color bg=hc?SystemColors.Info:Th.Card; Color fg=hc?SystemColors.InfoText:Th.Text;
   e.Graphics.Clear(bg); TextRenderer.DrawText(e.Graphics,e.ToolTipText,Fk.Body,Rectangle.Inflate(e.Bounds,-D(8),-D(8)),fg,TipFlags);
   using (Pen pen=new Pen(hc?SystemColors.WindowText:Th.Line)) e.Graphics.DrawRectangle(pen,0,0,e.Bounds.Width-1,e.Bounds.Height-1);
  }
  internal string TextTip(Control control) { return tipsDisposed?"":tip.GetToolTip(control); }
  protected override void OnMouseClick(MouseEventArgs e)
  {
   // A click in a tile rectangle opens the metric with that tile's index, but only while no metric
   // page is open; in indicator mode clicks are ignored here.
   base.OnMouseClick(e); if (Indicator!=null) return;
   for (int i = 0; i < TileRects.Length; i++)
    if (CurrentMetric==MetricPageId.None && TileRects[i].Contains(e.Location)) { OpenMetric((MetricPageId)i, "user:tile"); return; }
  }
  protected override void OnMouseMove(MouseEventArgs e)
  {
   // Hit testing keeps the last matching tile, and cursor and tooltip change only when the hovered
   // tile changes. Tiles 1 and 5 show the unit tip, the others their accessible text; empty space
   // clears the tip.
   base.OnMouseMove(e); if (Indicator!=null) {tip.Hide(this); return;}
   int hit = -1;
   for (int i = 0; i < TileRects.Length; i++)
    if (TileRects[i].Contains(e.Location)) hit = i;
   if (hit == hoverTile) return;
   hoverTile = hit;
   Cursor = hit >= 0 ? Cursors.Hand : Cursors.Default;
   tip.SetToolTip(this, (hit==1 || hit==5) ? Units.Tip : hit < 0 ? "" : Tiles[hit].Accessible);
  }

  protected override void OnPaint(PaintEventArgs e)
  {
   // The cause is set to paint during painting and restored afterwards, even if painting throws.
   string previous=LayoutTrace.Cause; LayoutTrace.Cause="paint";
   try
  {
   LayoutTrace.Record(this,"paint");
   Graphics g = e.Graphics;
   g.Clear(Th.Bg); g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
   PaintHeader(g);
  }
  finally { LayoutTrace.Cause=previous; }
  }

  /// <summary>
  /// Draws the title, version, a colored state dot with the overall label, and the muted reason
  /// into rectangles prepared by DoLayout.
  /// </summary>
  void PaintHeader(Graphics g)
  {
   if (Indicator!=null) { PaintIndicatorHeader(g); return; }
   using (var f = new StringFormat(StringFormat.GenericTypographic) { Trimming = StringTrimming.None })
   {
   // The title can use the width up to the explain button, less D(8).
   int lw=Math.Max(1,explain.Left-HeaderRect.Left-D(8));
   using (var b=new SolidBrush(Th.Text)) g.DrawString("MemGuard", Fk.Title, b, new RectangleF(HeaderRect.X, HeaderRect.Y, lw, D(44)), f);
   string version=ReleaseInfo.HeaderText(UiText.English?"en":"ru");
   using (var b=new SolidBrush(Th.Text)) g.DrawString(version, Fk.Body, b, versionRect, f);
   OverallState level=Snap==null?OverallState.Collecting:Snap.Overall;
   // Critical maps to tone 2, Improve to 1, Ok to 0, and anything else, including collecting, to
   // -1.
   int tone=level==OverallState.Critical?2:level==OverallState.Improve?1:level==OverallState.Ok?0:-1;
   Color text=TilePainter.TileText(Th,tone); float dot=D(8);
   // The D(8) dot is centred vertically in stateRect, and the label starts D(14) to its right.
   using (var b=new SolidBrush(text)) g.FillEllipse(b,stateRect.X,stateRect.Y+(stateRect.Height-dot)/2,dot,dot);
   using (var b=new SolidBrush(text)) g.DrawString(UiText.Overall(level),Fk.Body,b,new RectangleF(stateRect.X+D(14),stateRect.Y,Math.Max(1,stateRect.Width-D(14)),stateRect.Height),f);
   string reason=Snap==null?"":UiText.Reason(Snap.Reason);
   TilePainter.Text(g,reason,Fk.Body,Th.Muted,reasonRect,f,true,"header:reason",Th.Muted);
   }
  }

  /// <summary>
  /// Paints the rewards strip: the upper text in muted color when quiet and accent color otherwise,
  /// with the usage day count near the bottom.
  /// </summary>
  void PaintRewards(Graphics g)
  {
   var rect=new Rectangle(0,0,rewardsCard.Width,rewardsCard.Height);
   g.Clear(Th.Nav);
   string count,left; bool quiet; RewardsTexts(out count,out left,out quiet);
   // The upper text ends at the details link, less two paddings.
   int pad=D(12); int leftWidth=Math.Max(1,rewardsMore.Left-2*pad);
   using (var f=new StringFormat(StringFormat.GenericTypographic){Trimming=StringTrimming.None})
   {
   using (var b=new SolidBrush(quiet?Th.Muted:Th.AccentText)) g.DrawString(left,Fk.Body,b,new RectangleF(pad,D(8),leftWidth,D(82)),f);
   using (var b=new SolidBrush(Th.Text)) g.DrawString(count,Fk.Body,b,new RectangleF(pad,D(92),Math.Max(1,rect.Width-2*pad),D(24)),f);
   }
  }
  /// <summary>
  /// Builds the day-count line and, when usage health reports a problem, a second line that
  /// describes it; unknown or negative days show a dash.
  /// </summary>
  internal static string LocalUsageText(DHostDetails d)
  {
   string days=d==null || !d.UsageKnown || d.UsageDays<0 ? UiText.T("Дней с MemGuard: —","Days with MemGuard: —") : UiText.T("Дней с MemGuard: ","Days with MemGuard: ")+d.UsageDays.ToString(System.Globalization.CultureInfo.CurrentCulture);
   // Save errors, recovery, a clock moved back, read failures, and read-only identity or schema
   // states each get a message; other health values get none.
   string problem=d==null ? "" : d.UsageHealth==UsageDays.Health.SaveError ? UiText.T("Не удалось сохранить день использования","Could not save this usage day") :
    d.UsageHealth==UsageDays.Health.Recovered ? UiText.T("Восстанавливаем историю использования","Recovering usage history") :
    d.UsageHealth==UsageDays.Health.ClockBack ? UiText.T("Дата компьютера изменилась. Прежняя история сохранена","The computer date changed. Your earlier history is kept") :
    d.UsageHealth==UsageDays.Health.Unreadable || d.UsageHealth==UsageDays.Health.ReadError ? UiText.T("Историю пока не удалось прочитать","Could not read the history yet") :
    d.UsageHealth==UsageDays.Health.IdentityUnknown || d.UsageHealth==UsageDays.Health.IdentityMismatch || d.UsageHealth==UsageDays.Health.ReadOnlySchema ? UiText.T("История использования только для просмотра","Usage history is view-only") : "";
   return days+(problem.Length==0?"":"\n"+problem);
  }

  /// <summary>
  /// count is the usage day line. left shows the rewards explanation when toggled, else a health
  /// problem, else a coming-soon line. quiet is set in the first two cases.
  /// </summary>
  void RewardsTexts(out string count,out string left,out bool quiet)
  {
   DHostDetails d=Details;
   count=d==null || !d.UsageKnown || d.UsageDays<0 ? UiText.T("Дней с MemGuard: —","Days with MemGuard: —") :
    UiText.T("Дней с MemGuard: ","Days with MemGuard: ")+d.UsageDays.ToString(System.Globalization.CultureInfo.CurrentCulture);
   string problem=d==null ? "" : d.UsageHealth==UsageDays.Health.SaveError ? UiText.T("Не удалось сохранить день использования","Could not save this usage day") :
    d.UsageHealth==UsageDays.Health.Recovered ? UiText.T("Восстанавливаем историю использования","Recovering usage history") :
    d.UsageHealth==UsageDays.Health.ClockBack ? UiText.T("Дата компьютера изменилась. Прежняя история сохранена","The computer date changed. Your earlier history is kept") :
    d.UsageHealth==UsageDays.Health.Unreadable || d.UsageHealth==UsageDays.Health.ReadError ? UiText.T("Историю пока не удалось прочитать","Could not read the history yet") :
    d.UsageHealth==UsageDays.Health.IdentityUnknown || d.UsageHealth==UsageDays.Health.IdentityMismatch || d.UsageHealth==UsageDays.Health.ReadOnlySchema ? UiText.T("История использования только для просмотра","Usage history is view-only") : "";
   left=UsageExplain ? UiText.T("Пока сохраняем локальную историю использования. Награды будут доступны после запуска функции",
    "For now, we save your usage history on this computer. Rewards will be available when the feature launches") : (problem.Length==0 ? UiText.T("Награды скоро появятся","Rewards are coming soon") : problem);
   quiet=UsageExplain || problem.Length>0;
  }

  /// <summary>
  /// Collects the strings a user can currently see: header, rewards, tiles, row titles and
  /// summaries, visible control texts and visible list items, with empty ones removed.
  /// </summary>
  internal List<string> VisibleTexts()
  {
   var text = new List<string>();
   text.Add("MemGuard");
   if (Indicator!=null) text.AddRange(Indicator.VisibleTexts());
   else
   {
   text.Add(UiText.Overall(Snap == null ? OverallState.Collecting : Snap.Overall));
   if (Snap != null && Snap.Reason.Length > 0) text.Add(UiText.Reason(Snap.Reason));
   string rewards,rewardsDetail; bool quiet; RewardsTexts(out rewards,out rewardsDetail,out quiet);
   text.Add(rewards); text.Add(rewardsDetail);
   foreach (DTile tile in Tiles) { text.Add(tile.Caption); if (tile.Number!=null) text.Add(tile.Number); if (tile.Text!=null) text.Add(tile.Text); text.Add(tile.Sub); }
   foreach (SectionRow row in rows) { text.Add(UiText.SectionTitle(row.Id)); text.Add(row.Summary); }
   }
   // Text boxes and section rows are skipped; rows were already added by title and summary.
   foreach (Control c in AllControls()) if (c!=this && c.Visible && !(c is TextBox) && !(c is SectionRow))
    text.Add(c.Text);
   foreach (Control c in AllControls())
   {
    ListBox list=c as ListBox; if (list==null || !list.Visible) continue;
    foreach (object item in list.Items)
     text.Add(Convert.ToString(item,System.Globalization.CultureInfo.CurrentCulture));
   }
   return text.Where(x => !string.IsNullOrEmpty(x)).ToList();
  }
  /// <summary>
  /// Unsubscribes from the controller so it no longer calls into this host. Tips are marked
  /// disposed before the tooltip is disposed, so tip helpers become no-ops; then the fonts are
  /// released.
  /// </summary>
  protected override void Dispose(bool disposing)
  {
   if (disposing)
   {
    if (indicatorController!=null) indicatorController.DetailsPublished-=ControllerDetailsPublished;
    tipsDisposed=true; tip.Dispose();
    if (Fk != null) { Fk.Dispose(); Fk=null; }
   }
   base.Dispose(disposing);
  }

  /// <summary>
  /// Creates the handle if needed so DrawToBitmap can render; ChildPainter then draws over the
  /// bitmap when it reports that it is needed.
  /// </summary>
  public void RenderTo(Bitmap bitmap)
  {
   if (!IsHandleCreated) { Visible = true; CreateControl(); }
   DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
   if (ChildPainter.Needed) ChildPainter.Draw(this, bitmap, Point.Empty, new Rectangle(0, 0, Width, Height));
  }

  /// <summary>
  /// Creates the indicator and wires it to the controller, which is this host unless one was passed
  /// in. A secondary host shares the controller's presentation and details, forwards detail
  /// requests and receives published details, while reads, plans and recovery run on the
  /// controller.
  /// </summary>
  void InitIndicator()
  {
   Indicator=new IndicatorView(Th,K) { Name="shared-indicator" };
   DHost controller=indicatorController==null?this:indicatorController;
   if (indicatorController!=null)
   {
    Indicator.SharePresentationFrom(indicatorController.Indicator);
    Details=indicatorController.Details;
    DetailsRequested=indicatorController.RequestDetails;
    indicatorController.DetailsPublished+=ControllerDetailsPublished;
   }
   Indicator.CleanupText=IndicatorCleanupText;
   Indicator.Cooling=delegate { return Details==null?CoolingView.None:Details.Cooling; };
   Indicator.ResourceChanged+=delegate(ResourceKey key){ indicatorExternal=false; ExplainOpen=false; Open=SectionId.None; CurrentMetric=MetricPageId.None; Relayout("user:resource"); };
   Indicator.InfoRequested+=OpenIndicatorInfo; Indicator.NavRequested+=IndicatorNav;
   Indicator.ReadRequested+=controller.ReadIndicatorResult;
   // Names of the selected processes are frozen on the controller when the close request is made,
   // for use in the confirmation dialog.
   Indicator.FreezeCloseRequest=delegate(ResourceKey key,IReadOnlyList<string> rows,IReadOnlyList<ProcessKey> keys)
   { controller.currentIndicatorNames=Indicator.CopySelectedNames(keys); return new CloseRequest(key,rows,keys); };
   var receiver=Actions as IIndicatorHostActions;
   indicatorManual=receiver==null?null:receiver.IndicatorManual;
   // Manual actions are wired only when Actions also implements IIndicatorHostActions and supplies
   // a receiver.
   if (indicatorManual!=null)
   {
    Indicator.CanPlanFree=delegate { return indicatorManual.RecoveryReady; };
    Indicator.ManualRecoveryReady=delegate { return indicatorManual.RecoveryReady; };
    Indicator.IsManualBlocked=delegate(ProcessKey key) { return indicatorManual.IsUnknownBlocked(key); };
    Indicator.CloseRequested+=delegate(CloseRequest request) { controller.PlanIndicatorManual(delegate { return indicatorManual.PlanEnd(request); },FindForm()); };
    // Free actions clear the frozen names, so the dialog falls back to target names.
    Indicator.FreeRequested+=delegate { controller.currentIndicatorNames=new System.Collections.ObjectModel.ReadOnlyDictionary<ProcessKey,string>(new Dictionary<ProcessKey,string>()); controller.PlanIndicatorManual(delegate { return indicatorManual.PlanFree(); },FindForm()); };
    // Only the controller listens for completed results, so each result is handled once.
    if (indicatorController==null) indicatorManual.Completed+=IndicatorResult;
    // Recovery starts on the controller once this host has a window handle.
    HandleCreated+=delegate { controller.EnsureIndicatorRecovery(); };
   }
   Controls.Add(Indicator);
   indicatorFold=new DButton(this,"indicator-fold",DButton.Kind.Secondary)
    {
     Text=UiText.T("Свернуть в плашку","Collapse to bar"),NeutralText=true,Surface=delegate(Theme theme) { return theme.Nav; },
    };
   // FoldOverride runs if set. Otherwise, when the mini bar is off and turning it on fails, an
   // unsaved state is shown; in every other case the form is hidden.
   indicatorFold.Click+=delegate {
    if (FoldOverride!=null) FoldOverride();
    else if (Actions!=null && !Actions.MiniOn && !Actions.ToggleMini()) Indicator.SetActionState(false,UiText.Unsaved,false);
    else { Form window=FindForm(); if (window!=null) window.Hide(); }
   };
   indicatorClose=new DButton(this,"indicator-close",DButton.Kind.Secondary)
    {
     Text="×",AccessibleName=UiText.T("Закрыть","Close"),NeutralText=true,Borderless=true,Surface=delegate(Theme theme) { return theme.Nav; },
    };
   // CloseOverride runs if set; otherwise the parent form is closed.
   indicatorClose.Click+=delegate { if (CloseOverride!=null) CloseOverride(); else { Form window=FindForm(); if (window!=null) window.Close(); } };
   Controls.Add(indicatorFold); Controls.Add(indicatorClose);
   indicatorBack=new DButton(this,"indicator-back",DButton.Kind.Secondary)
    {Text=UiText.T("← Назад","← Back"),NeutralText=true,Borderless=true,Visible=false};
   indicatorBack.Click+=delegate { IndicatorBack(); };
   Controls.Add(indicatorBack);
  }
  /// <summary>
  /// Returns false unless a section or the explanation is shown. The explanation goes through
  /// Escape; a section closes and focus returns to the indicator.
  /// </summary>
  public bool IndicatorBack()
  {
   if (Indicator==null || (!indicatorExternal && !ExplainOpen)) return false;
   if (ExplainOpen) return Escape();
   OpenSection(SectionId.None,"user:back"); Indicator.Focus(); return true;
  }
  internal bool BackVisible { get { return indicatorBack!=null && indicatorBack.Visible; } }
  public void ShowResource(ResourceKey key,string cause)
  {
   if (Indicator==null) return;
   indicatorExternal=ExplainOpen=false; Open=SectionId.None; CurrentMetric=MetricPageId.None;
   Indicator.RestoreResource(key); Relayout(cause);
  }
  internal void NameIndicatorClose(string name) { if (indicatorClose!=null) indicatorClose.AccessibleName=name; }
  /// <summary>
  /// Asks the controller whether manual recovery is ready.
  /// </summary>
  internal bool TrialRecoveryReady { get{ DHost c=indicatorController==null?this:indicatorController; return c.indicatorManual!=null && c.indicatorManual.RecoveryReady; } }
  /// <summary>
  /// Clears the started flag on the controller and runs recovery again.
  /// </summary>
  internal void RepeatRecoveryAfterTrial()
  { DHost c=indicatorController==null?this:indicatorController; if (!ReferenceEquals(c,this)) { c.RepeatRecoveryAfterTrial(); return; } recoveryStarted=false; EnsureIndicatorRecovery(); }
  /// <summary>
  /// Runs only on the controller and only while the started flag is clear. Reading Handle creates
  /// the handle, which raises HandleCreated and can reenter this method through the handler from
  /// InitIndicator, so the flag is checked again before it is set.
  /// </summary>
  internal void EnsureIndicatorRecovery()
  {
   DHost c=indicatorController==null?this:indicatorController;
   if (!ReferenceEquals(c,this)) { c.EnsureIndicatorRecovery(); return; }
   if (recoveryStarted || indicatorManual==null) return;
   if (!IsHandleCreated) { IntPtr ignored=Handle; }
   if (recoveryStarted) return;
   recoveryStarted=true;
   // The callback replays each recovered result under its own intent id so IndicatorResult accepts
   // it, shows a failed state if recovery is still not ready, and refreshes the indicator.
   indicatorManual.Restore(delegate
   {
    if (IsDisposed) return;
    foreach (ManualResult recovered in indicatorManual.TakeRecoveredResults()) { currentIndicatorIntent=recovered.IntentId; IndicatorResult(recovered); }
    if (!indicatorManual.RecoveryReady) Indicator.SetActionState(false,new ManualResult{Code="failed"}.Text(),false);
    Indicator.Apply(Indicator.DisplayedSnapshot??Snap);
   });
  }
  /// <summary>
  /// Removing the handler before adding it keeps at most one of this host's handlers on
  /// FullRequested; a null action leaves it unsubscribed.
  /// </summary>
  internal void BindIndicatorFull(Action action)
   { IndicatorFullWindowRequested=action; Indicator.FullRequested-=RequestIndicatorFull;
     if (action!=null) Indicator.FullRequested+=RequestIndicatorFull;
     Indicator.Apply(Indicator.DisplayedSnapshot??Snap); }
  internal Action IndicatorFullWindowRequested;
  void RequestIndicatorFull() { if (IndicatorFullWindowRequested!=null) IndicatorFullWindowRequested(); }
  /// <summary>
  /// Returns a no-data line when details or purge state are missing; scheduled and off get fixed
  /// lines, and other states use their own text.
  /// </summary>
  string IndicatorCleanupText()
  {
   if (Details==null || Details.Purge==null) return UiText.T("Нет данных о плановой очистке","No scheduled cleanup data");
   if (Details.Purge.State==PurgeView.Scheduled) return UiText.T("Очистка по расписанию: включена","Scheduled cleanup: on");
   if (Details.Purge.State==PurgeView.Off) return UiText.T("Очистка по расписанию: выключена","Scheduled cleanup: off");
   return Details.Purge.Text();
  }
  /// <summary>
  /// Appends the release date, formatted for the current language, when the fixed date string
  /// parses.
  /// </summary>
  string IndicatorVersion()
  {
   DateTime at;
   return "0.26.0"+(DateTime.TryParseExact("2026-11-13","yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out at)?" · "+at.ToString(UiText.English?"d MMM yyyy":"dd.MM.yyyy",System.Globalization.CultureInfo.GetCultureInfo(UiText.English?"en-US":"ru-RU")):"");
  }
  /// <summary>
  /// Indicator layout: a header strip with fold and close buttons and the indicator below it. When
  /// a section or the explanation is shown, the indicator shrinks to its header, a back button
  /// appears and the scrolling region fills the rest.
  /// </summary>
  void LayoutIndicator()
  {
   int w=ClientSize.Width,h=ClientSize.Height;
   if (w<=0 || h<=0) return;
   HeaderRect=new Rectangle(0,0,w,D(HeaderDip));
   explain.Visible=tileViewport.Visible=metricPage.Visible=smallWarning.Visible=rewardsCard.Visible=false;
   rewardsMore.Visible=false;
   Indicator.SetHeaderOnly(indicatorExternal || ExplainOpen);
   // With a section shown the indicator keeps only its header height; otherwise it takes
   // everything below the window header, at least D(32).
   int bodyHeight=indicatorExternal || ExplainOpen ? Indicator.HeaderHeight : Math.Max(D(32),h-D(HeaderDip));
   Indicator.Bounds=new Rectangle(0,D(HeaderDip),w,Math.Max(D(32),bodyHeight));
   int bodyTop=D(HeaderDip)+Indicator.HeaderHeight;
   bool section=indicatorExternal || ExplainOpen;
   if (indicatorBack!=null)
   {
    indicatorBack.Visible=section; indicatorBack.Text=UiText.T("← Назад","← Back");
    if (section)
    {
     using (Graphics g=Measure())
      indicatorBack.Bounds=new Rectangle(D(8),bodyTop+D(4),Math.Min(Math.Max(D(32),w-D(16)),Math.Max(D(96),indicatorBack.Preferred(g))),D(32));
     indicatorBack.BringToFront();
     bodyTop+=D(40);
    }
   }
   if (section)
   {
    region.Visible=true;
    RegionRect=new Rectangle(0,bodyTop,w,Math.Max(D(32),h-bodyTop));
    region.Bounds=RegionRect;
    using (Graphics g=Measure()) ArrangeIndicatorExternal(g);
    region.BringToFront();
   }
   else region.Visible=false;
   indicatorFold.Text=UiText.T("Свернуть в плашку","Collapse to bar"); indicatorFold.Visible=indicatorClose.Visible=true;
   using (Graphics g=Measure())
   {
    // Close is a D(32) square at the right edge. Fold sits D(4) to its left, with its preferred
    // width less D(8) and at least D(32).
    int closeSize=D(32), foldWidth=Math.Max(D(32),indicatorFold.Preferred(g)-D(8));
    indicatorClose.Bounds=new Rectangle(Math.Max(0,w-D(8)-closeSize),D(6),closeSize,D(32));
    indicatorFold.Bounds=new Rectangle(Math.Max(0,indicatorClose.Left-D(4)-foldWidth),D(4),foldWidth,D(36));
   }
   indicatorFold.BringToFront(); indicatorClose.BringToFront(); SupportedLayoutFits=true;
  }
  /// <summary>
  /// Shows only the body in use, either the explanation or the open section. Content is sized to
  /// that body's preferred height plus D(16) or to the region, whichever is taller, and scrolls
  /// when taller.
  /// </summary>
  void ArrangeIndicatorExternal(Graphics graphics)
  {
   foreach (SectionRow row in rows) row.Visible=false;
   rewardsCard.Visible=rewardsMore.Visible=false; profileWarning.Visible=false;
   BodyPanel body=ExplainOpen ? explanation : (Open!=SectionId.None ? bodies[(int)Open] : null);
   foreach (BodyPanel item in bodies) item.Visible=object.ReferenceEquals(item,body);
   explanation.Visible=object.ReferenceEquals(explanation,body);
   int scrollbar=SystemInformation.VerticalScrollBarWidth;
   int pad=D(16);
   int innerW=Math.Max(1,RegionRect.Width-D(32)-scrollbar);
   int preferredHeight=body==null?D(32):body.PreferredHeight(graphics,innerW);
   contentPreferredHeight=Math.Max(D(MinBodyDip),preferredHeight);
   int innerH=Math.Max(RegionRect.Height,preferredHeight+D(16));
   region.AutoScroll=innerH>RegionRect.Height;
   content.Bounds=new Rectangle(0,region.AutoScroll?region.AutoScrollPosition.Y:0,Math.Max(1,RegionRect.Width-(region.AutoScroll?scrollbar:0)),innerH);
   if (body!=null)
   {
    body.Bounds=new Rectangle(pad,D(4),Math.Max(1,content.Width-D(32)),Math.Max(D(32),innerH-D(8)));
    body.Arrange(graphics);
   }
  }

  /// <summary>
  /// Fills the header with the nav color and draws the title, then the muted version text right
  /// after it, up to the fold button.
  /// </summary>
  void PaintIndicatorHeader(Graphics graphics)
  {
   using (var brush=new SolidBrush(Th.Nav)) graphics.FillRectangle(brush,HeaderRect);
   using (var format=new StringFormat(StringFormat.GenericTypographic){FormatFlags=StringFormatFlags.NoWrap,Trimming=StringTrimming.None,LineAlignment=StringAlignment.Center})
   {
   float titleWidth=graphics.MeasureString("MemGuard",Fk.Title,PointF.Empty,format).Width;
   using (var brush=new SolidBrush(Th.Text)) graphics.DrawString("MemGuard",Fk.Title,brush,new RectangleF(D(8),0,titleWidth+D(2),D(44)),format);
   using (var brush=new SolidBrush(Th.Muted)) graphics.DrawString(IndicatorVersion(),Fk.Body,brush,new RectangleF(D(12)+titleWidth,0,Math.Max(1,indicatorFold.Left-D(16)-titleWidth),D(44)),format);
   }
  }
  internal void OpenInfoForRender() { OpenIndicatorInfo(); }
  /// <summary>
  /// infoExternal and infoScroll record whether a section was shown, and its scroll, when info or
  /// about was entered; CloseExplanation uses them.
  /// </summary>
  bool infoExternal; Point infoScroll;
  /// <summary>
  /// Opens the about view. The previous state is saved only if the explanation was not already
  /// open, and all explanation modes are cleared.
  /// </summary>
  void OpenIndicatorAbout()
  {
   if (!ExplainOpen) { infoExternal=indicatorExternal; savedOpen=Open; infoScroll=region.AutoScrollPosition; }
   indicatorExternal=true; Open=SectionId.None; ExplainOpen=true;
   explanation.Release=false; explanation.News=false; explanation.Feedback=false; explanation.License=false; explanation.Promo=false; explanation.FromPromo=false;
   explanation.NoticeError=""; explanation.Update(Snap,Details);
   Relayout("user:explain");
  }
  /// <summary>
  /// Known ids open their sections; any unrecognised id opens Settings.
  /// </summary>
  void IndicatorNav(string id)
  {
   if (id=="explain") { ShowExplanation("user:explain"); return; }
   OpenSection(id=="history"?SectionId.Timeline:id=="updates"?SectionId.Updates:id=="battery"?SectionId.Battery:id=="pc"?SectionId.Computer:id=="startup"?SectionId.Startup:SectionId.Settings,"user:nav");
  }
  /// <summary>
  /// Like the about view, but with the feedback and promo modes turned on.
  /// </summary>
  void OpenIndicatorInfo()
  {
   if (!ExplainOpen) { infoExternal=indicatorExternal; savedOpen=Open; infoScroll=region.AutoScrollPosition; }
   indicatorExternal=true; Open=SectionId.None; ExplainOpen=true;
   explanation.Release=false; explanation.News=false; explanation.Feedback=true; explanation.License=false; explanation.Promo=true; explanation.FromPromo=false;
   explanation.NoticeError=""; explanation.Update(Snap,Details);
   Relayout("user:info");
  }
  /// <summary>
  /// Marshals an action to the UI thread unless the host is disposed, and checks disposal again
  /// when the action runs. InvalidOperationException from BeginInvoke, as when the handle is
  /// destroyed in between, is ignored.
  /// </summary>
  void PostIndicator(Action action)
  {
   try {
    if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(delegate { if (!IsDisposed) action(); }));
   } catch (InvalidOperationException) { }
  }
  /// <summary>
  /// Builds the plan on a thread pool thread. Any exception leaves it null, which
  /// ConfirmIndicatorPlan shows as a failure.
  /// </summary>
  void PlanIndicatorManual(Func<ManualPlan> plan,IWin32Window dialogOwner=null)
  {
   System.Threading.ThreadPool.QueueUserWorkItem(delegate
   {
    ManualPlan result=null;
    try { result=plan(); } catch (Exception) { }
    PostIndicator(delegate { ConfirmIndicatorPlan(result,dialogOwner); });
   });
  }
  /// <summary>
  /// Display names frozen at the last close request, looked up by process key when building dialog
  /// texts.
  /// </summary>
  IReadOnlyDictionary<ProcessKey,string> currentIndicatorNames=new System.Collections.ObjectModel.ReadOnlyDictionary<ProcessKey,string>(new Dictionary<ProcessKey,string>());
  /// <summary>
  /// Returns title, message, confirm label and cancel label. Targets without a skip reason are
  /// listed by frozen name when known, without duplicates. Skipped targets are grouped
  /// case-insensitively by family, or by name when family is empty, with one line per group listing
  /// its distinct reasons.
  /// </summary>
  internal static string[] IndicatorDialogTexts(ManualPlan plan,IReadOnlyDictionary<ProcessKey,string> frozenNames)
  {
   Func<ManualPlanTarget,string> nameOf=delegate(ManualPlanTarget target)
   { string name; return frozenNames!=null && frozenNames.TryGetValue(target.Key,out name)?name:target.Name; };
    var names=plan.Targets.Where(t=>string.IsNullOrEmpty(t.SkipReason)).Select(nameOf).Distinct(StringComparer.Ordinal).ToList();
    string nameList=string.Join(", ",names);
    string skipped=string.Join("\n",plan.Targets.Where(t=>!string.IsNullOrEmpty(t.SkipReason)).GroupBy(t=>string.IsNullOrEmpty(t.Family)?t.Name:t.Family,StringComparer.OrdinalIgnoreCase).Select(group=>nameOf(group.First())+" — "+string.Join("; ",group.Select(t=>UiText.SkipReason(t.SkipReason)).Distinct(StringComparer.Ordinal))));
   if (plan.Kind==ManualKind.Force)
   {
    string details=UiText.T("Сначала MemGuard попросит программу закрыться сама. Если за 10 секунд она не закроется, MemGuard снимет её принудительно. Несохранённая работа может пропасть.",
     "MemGuard first asks the program to close on its own. If it has not closed within 10 seconds, MemGuard ends it by force. Unsaved work may be lost.");
    // Force plans also warn about families from Config.NeverTouch among the targets that will be
    // ended.
    List<string> risky=plan.Targets.Where(t=>string.IsNullOrEmpty(t.SkipReason) && Config.NeverTouch.Contains(t.Family??"")).Select(t=>t.Family).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    if (risky.Count>0) details+="\n\n"+UiText.T("Внимание: ","Note: ")+string.Join(", ",risky)+UiText.T(" может быть нужна другим программам. Снимайте, если уверены."," may be needed by other programs. End it only if you are sure.");
    // With no targets to end, the message holds only the skipped lines.
    string message=(names.Count==0?"":UiText.T("Будет снято: ","To be ended: ")+nameList+"\n\n"+details)+(skipped.Length>0?(names.Count==0?"":"\n\n")+skipped:"");
    return new[]{names.Count==1?UiText.T("Снять задачу?","End this task?"):UiText.T("Снять выбранное?","End the selected tasks?"),message,UiText.T("Снять","End task"),UiText.T("Отмена","Cancel")};
   }
    // Soft plans warn about unsaved work; any other kind reaching this point is worded as freeing
    // memory.
    string body=(plan.Kind==ManualKind.Soft?UiText.T("Закроются: ","These will close: ")+nameList+UiText.T(". Если в них есть несохранённая работа, она может пропасть. Сначала MemGuard попросит программы закрыться сами.",". Unsaved work in them may be lost. MemGuard first asks them to close on their own."):UiText.T("Освободить память","Free up memory")+"\n"+nameList);
    if (skipped.Length>0) body+="\n\n"+skipped;
    return new[]{plan.Kind==ManualKind.Soft?UiText.T("Закрыть выбранное?","Close the selected programs?"):UiText.T("Освободить память","Free up memory"),body,plan.Kind==ManualKind.Soft?UiText.T("Закрыть","Close"):UiText.T("Освободить память","Free up memory"),UiText.T("Отмена","Cancel")};
  }
  void ConfirmIndicatorPlan(ManualPlan plan,IWin32Window dialogOwner)
  {
   // A null plan shows the failed state without opening a dialog.
   if (plan==null) { Indicator.SetActionState(false,new ManualResult{Code="failed"}.Text(),false); return; }
   // The intent id is stored before the dialog, so later results can be matched against it.
   currentIndicatorIntent=plan.IntentId;
   string[] text=IndicatorDialogTexts(plan,currentIndicatorNames);
   // Fixed-size dialog at the scaled size; the confirm button is disabled when the plan cannot
   // run.
   using (Form dialog=new Form{Text=text[0],FormBorderStyle=FormBorderStyle.FixedDialog,MinimizeBox=false,MaximizeBox=false,ShowInTaskbar=false,StartPosition=FormStartPosition.CenterParent,AutoScaleMode=AutoScaleMode.None,BackColor=Th.Card,ForeColor=Th.Text,Font=Fk.Body,ClientSize=new Size(D(480),D(300))})
   using (TextBox body=new TextBox{Text=text[1],Multiline=true,ReadOnly=true,WordWrap=true,ScrollBars=ScrollBars.Vertical,BorderStyle=BorderStyle.None,Bounds=new Rectangle(D(16),D(16),D(448),D(212)),BackColor=Th.Card,ForeColor=Th.Text,TabStop=false})
   using (Button confirm=new Button{Text=text[2],DialogResult=DialogResult.OK,Enabled=plan.CanRun,Bounds=new Rectangle(D(16),D(244),D(216),D(40)),BackColor=Th.PrimaryFill,ForeColor=Th.OnPrimary,FlatStyle=FlatStyle.Flat})
   using (Button cancel=new Button{Text=text[3],DialogResult=DialogResult.Cancel,Bounds=new Rectangle(D(248),D(244),D(216),D(40)),FlatStyle=FlatStyle.Flat})
   {
    cancel.TabIndex=0; confirm.TabIndex=1;
    dialog.Controls.Add(body); dialog.Controls.Add(confirm); dialog.Controls.Add(cancel);
    // Cancel is both the accept and the cancel button and gets focus when the dialog is shown, so
    // Enter and Esc both cancel and confirming needs the confirm button.
    dialog.AcceptButton=cancel; dialog.CancelButton=cancel; dialog.Shown+=delegate { cancel.Focus(); };
    // Any result other than OK clears the action state and runs nothing.
    if (dialog.ShowDialog(dialogOwner ?? FindForm())!=DialogResult.OK) { Indicator.SetActionState(false,"",false); return; }
   }
   // The indicator shows a busy state while the chosen run proceeds.
   Indicator.SetActionState(true,UiText.T("Проверяем, чем закончилось действие","Checking the result of your action"),false);
   // Run is chosen by plan kind. Anything other than Trim (free memory) and Force takes the soft close path.
   if (plan.Kind==ManualKind.Trim) indicatorManual.RunFree(plan);
   else if (plan.Kind==ManualKind.Force) indicatorManual.RunEnd(plan);
   else indicatorManual.RunClose(plan);
  }
  /// <summary>
  /// Ignores results after disposal, null results, and results for any intent other than the
  /// current one; an unknown code is flagged to the indicator.
  /// </summary>
  void IndicatorResult(ManualResult result)
  {
   if (IsDisposed || result==null || result.IntentId!=currentIndicatorIntent) return;
   bool unknown=result.Code=="unknown";
   Indicator.SetActionState(false,result.Text(),unknown);
   Indicator.Apply(Indicator.DisplayedSnapshot??Snap);
  }
  /// <summary>
  /// Reads the current intent's result on the thread pool. A failed or empty read becomes an
  /// unknown result with the same id, so it still passes the intent check.
  /// </summary>
  void ReadIndicatorResult()
  {
   if (indicatorManual==null || currentIndicatorIntent.Length==0) return;
   string id=currentIndicatorIntent;
   System.Threading.ThreadPool.QueueUserWorkItem(delegate
   {
    ManualResult result=null;
    try { result=indicatorManual.Read(id); } catch (Exception) { }
    if (result==null) result=new ManualResult{IntentId=id,Code="unknown"};
    ManualResult captured=result;
    PostIndicator(delegate { IndicatorResult(captured); });
   });
  }
 }
}
