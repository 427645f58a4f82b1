/*
 * Shows one of four views in a single panel: an about page, a release notice with a further news
 * layer, a rewards preview, and a font license text. The flags Release, News, Promo, FromPromo,
 * License and Feedback choose the view. Button handlers and Escape change these flags, then call
 * Update to refill the three text blocks and host.Relayout so that Arrange sets visibility and
 * bounds. For the release notice, OnPaint or VisibleChanged posts MarkShown, which tries to store
 * a seen marker; markAttempted blocks repeat tries until Retry or ResetRelease clears it. Failures
 * to save or to open a link go into NoticeError, which Update shows.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
namespace CynoRen.MemGuard {
internal sealed class ExplanationPanel:BodyPanel{
/// <summary>
/// Heading, main text and a third block; depending on the mode, the third block holds notes, an
/// error or the feedback line.
/// </summary>
private readonly DLabel[] blocks=new DLabel[3];
/// <summary>
/// markAttempted limits the marker save to one try per reset, painted records that a release page
/// was really painted, and markQueued stops repeated paints from posting more than one pending
/// MarkShown.
/// </summary>
private readonly DButton ok;readonly DButton license,back,newView,retry,exchange,app;internal bool Release,News,Feedback,Promo,FromPromo;internal string NoticeError="";private bool markAttempted,painted,markQueued;
private readonly TextBox ofl=new TextBox();private readonly DLabel licenseTitle;public bool License;
/// <summary>
/// Returns to the first release page and clears the save-tracking flags, so the next visible paint
/// tries the marker again.
/// </summary>
internal void ResetRelease(){Promo=FromPromo=false;Release=true;News=false;License=false;markAttempted=false;painted=false;markQueued=false;NoticeError="";}
// Устанавливает условный маркер только после заметного завершения окна заметки.
internal void MarkShown(){if(!Release||News||!painted||!Visible||FindForm()==null||!FindForm().Visible||FindForm().WindowState==FormWindowState.Minimized||markAttempted)return;markAttempted=true;if(!UserState.TrySet("ReleaseNoticeSeen","0.26.0"))NoticeError=UiText.T("Не удалось сохранить показ уведомления. Настройки не изменены.","Could not save the notice state. Your settings have not changed.");else NoticeError="";Update(host.Snap,host.Details);host.Relayout("notice:save-result");}
public ExplanationPanel(DHost host):base(host,"explanation"){
for(int i=0;i<3;i++)blocks[i]=Label("explain-"+i,f=>f.Body,t=>t.Text,true);
ok=Button("explain-ok",DButton.Kind.Primary,()=>host.CloseExplanation("user:explain-ok"));
// From the preview this opens the news layer and sets FromPromo so that Back returns to the
// preview. On a release page it opens news. Otherwise it opens the license view and focuses the
// text box.
license=Button("explain-license",DButton.Kind.Secondary,()=>{if(Promo){Promo=false;Release=true;News=true;FromPromo=true;Update(host.Snap,host.Details);host.Relayout("user:release-news");back.Focus();return;}if(Release){News=true;Update(host.Snap,host.Details);host.Relayout("user:release-news");back.Focus();return;}License=true;host.Relayout("user:license");ofl.Focus();});
// News reached from the preview goes back to the preview. In feedback mode outside the license
// view the panel closes. Otherwise the license view closes and News takes the value of Feedback.
back=Button("license-back",DButton.Kind.Ghost,()=>{if(FromPromo&&News){FromPromo=false;News=false;Release=false;Promo=true;Update(host.Snap,host.Details);host.Relayout("user:promo-back");license.Focus();return;}if(Feedback&&!License){host.CloseExplanation("user:info-back");return;}License=false;News=Feedback;Update(host.Snap,host.Details);host.Relayout("user:layer-back");license.Focus();});
licenseTitle=Label("license-title",f=>f.Section,t=>t.Text,false);
// If the action is null or returns false, the panel stays open with an error. Update and Relayout
// run in either case.
newView=Button("release-new-view",DButton.Kind.Primary,()=>{if(host.OpenNewViewAction==null||!host.OpenNewViewAction()){NoticeError=UiText.T("Не удалось сохранить новый вид. Попробуйте ещё раз.","Could not save the new view. Try again.");}else host.CloseExplanation("user:new-view");Update(host.Snap,host.Details);host.Relayout("user:new-view");});
// Clearing markAttempted lets MarkShown try again, but its visibility and paint checks still
// apply.
retry=Button("release-retry",DButton.Kind.Ghost,()=>{markAttempted=false;MarkShown();});
// Builds the exchange address from the ticket read at its store path.
exchange=Button("promo-exchange",DButton.Kind.Primary,()=>OpenLink(ProductLinks.ExchangeFor(ReferralTicket.Read(ReferralTicket.StorePath()))));
app=Button("promo-app",DButton.Kind.Ghost,()=>OpenLink("https://downloads.example/app"));
// BeginInvoke needs a created handle and runs MarkShown after the current visibility change
// completes.
VisibleChanged+=(_,__)=>{if(Visible&&Release&&IsHandleCreated)BeginInvoke(new Action(MarkShown));};
ofl.Name="license-text";ofl.Multiline=true;ofl.ReadOnly=true;ofl.ScrollBars=ScrollBars.Vertical;ofl.BorderStyle=BorderStyle.None;ofl.WordWrap=true;ofl.AccessibleName="SIL Open Font License 1.1";Controls.Add(ofl);
}
/// <summary>
/// Any exception from starting the shell is turned into NoticeError with the address appended, so
/// the user still sees it. A success clears any earlier error.
/// </summary>
private void OpenLink(string url){try{Process.Start(new ProcessStartInfo(url){UseShellExecute=true});NoticeError="";}catch(Exception){NoticeError=UiText.T("Не удалось открыть браузер. Адрес: ","Could not open the browser. Address: ")+url;}Update(host.Snap,host.Details);host.Relayout("user:promo-link");}
/// <summary>
/// Always returns true, so the key counts as handled. Order: news from the preview goes back to the
/// preview, then license or news goes back to the base page, and otherwise the panel closes.
/// </summary>
public override bool Escape(){if(FromPromo&&News){FromPromo=false;News=false;Release=false;Promo=true;Update(host.Snap,host.Details);host.Relayout("user:escape");license.Focus();return true;}if(License||News){License=false;News=false;Update(host.Snap,host.Details);host.Relayout("user:escape");license.Focus();return true;}host.CloseExplanation("user:escape");return true;}
/// <summary>
/// Visibility is set before bounds. In Simple mode, newView is hidden when the stored Section is
/// "3", which is also its default. Retry shows only when there is an error, and it is disabled
/// while user state reports a read error.
/// </summary>
public override void Arrange(Graphics g){int p=D(16),w=Width-p*2,h=Height;foreach(var b in blocks)b.Visible=!License;ok.Visible=license.Visible=!License&&!News;ofl.Visible=licenseTitle.Visible=License;back.Visible=License||News;newView.Visible=Release&&!News&&(!host.Simple||UserState.Get("Section","3")!="3");exchange.Visible=app.Visible=Promo&&!License;if(Promo&&!License)back.Visible=true;retry.Visible=Release&&!News&&NoticeError.Length>0;retry.Enabled=UserState.ReadQuality!=UserStateReadQuality.ReadError;
// The text box fills the space between the title and one Back row, with a minimum of D(40); for
// example, at scale 1 with height 400 it gets 400-38-16-52 = 294.
if(License){licenseTitle.Bounds=new Rectangle(p,D(10),w,D(24));ofl.Bounds=new Rectangle(p,D(38),w,Math.Max(D(40),h-D(38)-p-D(52)));ofl.Font=host.Fk.Caption;ofl.BackColor=host.Th.Card;ofl.ForeColor=host.Th.Text;Row(g,p,h-p-D(44),back);return;}
int y=D(12);
// Each block is measured at a width of at least D(80), plus D(8) padding. Empty blocks get zero
// height, so only filled blocks stack.
foreach(var b in blocks){int height=string.IsNullOrEmpty(b.Text)?0:(int)Math.Ceiling(g.MeasureString(b.Text,host.Fk.Body,Math.Max(D(80),w)).Height)+D(8);b.Bounds=new Rectangle(p,y,w,height);y+=height;}
// Rows are placed from the bottom up: the lower row at h-p-D(44) and the upper row D(48) above it.
if(Promo){Row(g,p,h-p-D(44),back,license);Row(g,p,h-p-D(92),exchange,app);return;}
if(News){Row(g,p,h-p-D(44),back);return;}
Row(g,p,h-p-D(44),ok,license);if(Release)Row(g,p,h-p-D(92),newView,retry);
}
public override void Update(DashboardSnapshot s,DHostDetails d){
// The heading is "what's new" in news, the updated-to line on the first release page, and
// otherwise the about line with the release header.
blocks[0].Text=Release?(News?UiText.T("Что нового","What’s new"):UiText.T("Обновлено до ","Updated to ")+"0.26.0"):UiText.T("О программе","About")+" · "+ReleaseInfo.HeaderText(UiText.English?"en":"ru");
blocks[1].Text=UiText.T("Кольца сверху показывают память, процессор, видеокарту, диск, сеть и температуру. Нажмите на кольцо: ниже появятся график и список программ. Нажмите на программу: увидите, что это такое, и сможете снять задачу.","The rings at the top show memory, CPU, graphics, disk, network and temperature. Click a ring to see its graph and the list of programs below. Click a program to see what it is and end the task if you want.");
blocks[2].Text=UiText.T("Сам MemGuard только очищает кэш Windows, когда памяти мало, и только если вы это включили. Программы снимаются лишь по вашему выбору и после подтверждения, а то, без чего Windows не работает, снять нельзя.","On its own MemGuard only clears the Windows cache when memory runs low, and only if you turned this on. Programs are ended only by your choice and after confirmation; what Windows cannot run without cannot be ended.");
// On the first release page, block 1 shows the notes and block 2 shows any NoticeError. In news,
// block 1 shows version and date and block 2 the notes. A read error overrides block 2 in both.
if(Release){blocks[1].Text=News?UiText.T("Установлена версия ","Version ")+"0.26.0"+UiText.T(""," is installed")+"\n"+UiText.T("Дата выпуска: ","Release date: ")+ReleaseInfo.DateText(UiText.English?"en":"ru"):ReleaseInfo.NotesText(UiText.English);blocks[2].Text=News?ReleaseInfo.NotesText(UiText.English):NoticeError;if(UserState.ReadQuality==UserStateReadQuality.ReadError)blocks[2].Text=DHost.ReadErrorText;}if(Feedback&&!License)blocks[2].Text+="\n\nfeedback@support.example";
// The preview replaces all three blocks, and any error is added before the feedback line.
if(Promo&&!License){blocks[0].Text=UiText.T("MemGuard by CynoRen · Награды PNODE — скоро","MemGuard by CynoRen · PNODE rewards are coming soon");blocks[1].Text=UiText.T("Скоро: пользуйтесь MemGuard — и получайте награду каждый день. Чем дольше пользуетесь, тем она больше: от 0,5 PNODE в первый день до 50 PNODE в день через 225 дней. Перерыв больше недели немного снижает ставку, но всё заработанное остаётся вашим. Подключите аккаунт — и накопленное придёт на биржу.","Coming soon: use MemGuard and receive a reward every day. The longer you use it, the bigger it gets: from 0.5 PNODE on your first day to 50 PNODE per day after 225 days. A break of more than a week lowers the rate a little, but everything you have earned remains yours. Connect your account and your accumulated rewards will arrive on the exchange.");blocks[2].Text=UiText.T("Сейчас награды ещё не начисляются. Когда начисления начнутся, здесь появятся заработанная сумма и стаж.","Rewards are not being credited yet. Once they start, your earnings and your days of use will appear here.")+(NoticeError.Length>0?"\n"+NoticeError:"")+"\n\n"+UiText.T("Обратная связь: ","Feedback: ")+"feedback@support.example";}
// The secondary button opens news in release and preview modes, and the license otherwise.
ok.Text=UiText.T("Понятно","Got it");license.Text=(Release||Promo)?UiText.T("Что нового","What’s new"):UiText.T("Шрифт и лицензия","Font and license");back.Text=UiText.T("Назад","Back");
exchange.Text=UiText.T("Открыть биржу","Open the exchange");app.Text=UiText.T("Приложение CynoRen","CynoRen app");
newView.Text=UiText.T("Открыть новый вид","Open the new view");retry.Text=UiText.T("Повторить","Retry");licenseTitle.Text=UiText.T("Шрифт Brygada 1918 — лицензия SIL OFL 1.1 (оригинальный текст)","Brygada 1918 font — SIL OFL 1.1 license (original text)");
// Line endings are first reduced to LF so that existing CRLF is not doubled, then widened to CRLF
// for the multiline TextBox. The text is assigned only when it differs.
string fl=BrandFonts.OflText.Replace("\r\n","\n").Replace("\n","\r\n");if(ofl.Text!=fl)ofl.Text=fl;
}
/// <summary>
/// Only on a visible first release page not yet tried or queued. markQueued is cleared inside the
/// posted call before MarkShown runs.
/// </summary>
protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);if(!Release||News||markAttempted||markQueued||FindForm()==null||!FindForm().Visible)return;painted=true;markQueued=true;BeginInvoke(new Action(()=>{markQueued=false;MarkShown();}));}
/// <summary>
/// Base height adds 104 for the two button rows of a first release page or the rewards preview, or 52 for one row; for
/// example, at scale 1 that is 132 or 80 plus the measured blocks.
/// </summary>
internal override int PreferredHeight(Graphics g,int width){int h=D(28+((Release&&!News)||Promo?104:52));foreach(var b in blocks)h+=string.IsNullOrEmpty(b.Text)?0:(int)Math.Ceiling(g.MeasureString(b.Text,host.Fk.Body,Math.Max(D(80),width)).Height)+D(8);return h;}
/// <summary>
/// Gives other code access to the license text box.
/// </summary>
internal TextBox LicenseBox{get{return ofl;}}
}
}
