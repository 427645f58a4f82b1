/*
 * A hand-painted dialog that offers to install, update or uninstall the program and runs the
 * chosen job off the UI thread. The constructors fix the mode, and `Phase` then decides every
 * label, which buttons show and which input is accepted. `Begin` hands the supplied delegate to
 * the thread pool, and `Finish` comes back on the UI thread to either close the form or show a
 * message. `Arrange` is the single layout routine: it measures the window height and also paints,
 * recording hit rectangles that clicks and keys route through `Act`.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics.Eventing.Reader;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Threading;
using System.Management;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
namespace CynoRen.MemGuard {
internal sealed class InstallForm : ToolForm {
/// <summary>
/// Only Ready and Failed let `Begin` start work. Working blocks the option toggle, the close box
/// and Escape. In Refused and Warning the primary button just closes the form.
/// </summary>
internal enum Phase { Ready, Working, Failed, Refused, Warning }
private readonly SelfInstallChoice choice;
private readonly bool uninstall;
private readonly string version;
private readonly string installed;
/// <summary>
/// Receives the checkbox value and returns a warning; null or empty counts as plain success.
/// </summary>
private readonly Func<bool, string> work;
/// <summary>
/// Called with the inverse of the checkbox, so ticking "also remove settings" passes false.
/// </summary>
private readonly Action<bool> removal;
internal Phase Now;
internal string Message = "";
/// <summary>
/// For installs this starts ticked; the uninstall constructor clears it.
/// </summary>
internal bool Option = true;
/// <summary>
/// Set only when the secondary button is chosen under the plain Offer choice.
/// </summary>
internal bool RunWithoutInstall;
internal int Started;
/// <summary>
/// 0 marks the primary button as focused, 1 the secondary.
/// </summary>
private int focus;
internal InstallForm(SelfInstallChoice choice, string version, string installed, Func<bool, string> work) {
this.choice = choice;
this.version = version;
this.installed = installed;
this.work = work;
// Both refusing choices start in Refused, so `Begin` can never run for them and the primary button
// only closes.
if (choice == SelfInstallChoice.NeedsUser) {
Now = Phase.Refused;
Message = UiText.T("MemGuard ставится в вашу папку и прав администратора не требует. Запустите файл обычным двойным щелчком.", "MemGuard installs into your own folder and needs no administrator rights. Run the file with a normal double-click.");
}
if (choice == SelfInstallChoice.Damaged) {
Now = Phase.Refused;
Message = UiText.T("Файл повреждён при скачивании. Скачайте его заново: cynoren.org/memguard", "The file was damaged during download. Please download it again: cynoren.org/memguard");
}
Setup();
}
internal InstallForm(string root, Action<bool> removal) {
uninstall = true;
this.removal = removal;
Option = false;
Setup();
}
private void Setup() {
Text = uninstall
? UiText.T("Удаление MemGuard", "Uninstall MemGuard")
: UiText.T("Установка MemGuard", "Install MemGuard");
FormBorderStyle = FormBorderStyle.FixedDialog;
MaximizeBox = false;
MinimizeBox = false;
StartPosition = FormStartPosition.CenterScreen;
}
protected override void OnHandleCreated(EventArgs e) {
base.OnHandleCreated(e);
using (var g = CreateGraphics())
ClientSize = new Size(D(480), Arrange(g, D(480), false));
}
internal string Head {
get {
if (uninstall) return UiText.T("Удалить MemGuard?", "Uninstall MemGuard?");
return choice == SelfInstallChoice.OfferUpdate
? UiText.T("Обновить MemGuard до ", "Update MemGuard to ") + ReleaseVersion.Display(version) + "?"
: UiText.T("Установить MemGuard?", "Install MemGuard?");
}
}
internal string Body {
get {
if (uninstall)
return UiText.T("Программа, её ярлык и автозапуск будут сняты.", "The program, its shortcut and autostart will be removed.")
+ (SelfInstall.AdminInstallPresent()
? UiText.T(" Очистка и сторож, поставленные отдельно с правами администратора, останутся: их снимают в Планировщике заданий.", " The cleanup and guard installed separately with administrator rights stay: remove them in Task Scheduler.")
: "");
if (choice == SelfInstallChoice.OfferUpdate)
return UiText.T("Сейчас установлена версия ", "Version ") + ReleaseVersion.Display(installed)
+ UiText.T(". Настройки и история сохранятся. Если новая версия не запустится, вернётся прежняя.", " is installed now. Your settings and history stay. If the new version fails to start, the previous one comes back.");
return UiText.T("Программа поселится в вашей папке и появится в меню «Пуск». Права администратора не нужны. Скачанный файл после этого можно удалить.", "The program will live in your own folder and appear in the Start menu. No administrator rights are needed. You can delete the downloaded file afterwards.");
}
}
internal string OptionText {
get {
if (uninstall)
return UiText.T("Удалить также настройки и историю", "Also remove settings and history");
// Only the plain Offer choice has a checkbox; on an update no box is drawn and `Option` stays true
// when passed to `work`.
if (choice == SelfInstallChoice.Offer)
return UiText.T("Запускать вместе с Windows (тихо, через 30 секунд)", "Start with Windows (quietly, after 30 seconds)");
return null;
}
}
internal string PrimaryText {
get {
if (Now == Phase.Refused || Now == Phase.Warning) return UiText.T("Понятно", "OK");
if (Now == Phase.Failed) return UiText.T("Повторить", "Try again");
if (Now == Phase.Working)
return uninstall ? UiText.T("Удаляю…", "Removing…") : UiText.T("Устанавливаю…", "Installing…");
if (uninstall) return UiText.T("Удалить", "Uninstall");
return choice == SelfInstallChoice.OfferUpdate ? UiText.T("Обновить", "Update") : UiText.T("Установить", "Install");
}
}
internal string SecondaryText {
get {
if (Now == Phase.Refused || Now == Phase.Warning || Now == Phase.Working) return null;
if (uninstall) return UiText.T("Отмена", "Cancel");
if (choice == SelfInstallChoice.OfferUpdate) return UiText.T("Не сейчас", "Not now");
return UiText.T("Запустить без установки", "Run without installing");
}
}
// work happens off the UI thread; finishing comes back through BeginInvoke:
// a control may only be touched there.
internal void Begin() {
// Ignores repeated starts, for example Return pressed again while the work is running.
if (Now != Phase.Ready && Now != Phase.Failed) return;
Now = Phase.Working;
Message = "";
Started++;
Invalidate();
// Copied so the worker reads the value as it was when the job started.
bool option = Option;
ThreadPool.QueueUserWorkItem(delegate {
string warning = null;
Exception failure = null;
try {
// Removal returns nothing, so an empty warning is set to mark success and let `Finish` close the
// form.
if (uninstall) { removal(!option); warning = ""; }
else warning = work(option);
} catch (Exception ex) { failure = ex; }
try {
Action done = delegate { Finish(warning, failure); };
BeginInvoke(done);
} catch (InvalidOperationException) { /* closed meanwhile */ }
});
}
internal void Finish(string warning, Exception failure) {
if (failure != null) {
bool safe;
// A failure that `Explain` marks safe leaves only OK (Refused); any other failure offers Try again
// (Failed).
Message = SelfInstall.Explain(failure, out safe);
Now = safe ? Phase.Refused : Phase.Failed;
}
else if (!string.IsNullOrEmpty(warning)) {
Message = warning;
Now = Phase.Warning;
}
else { Now = Phase.Ready; Close(); return; }
// A new message changes the text height, so the layout is measured again at the current width.
if (IsHandleCreated)
using (var g = CreateGraphics()) ClientSize = new Size(ClientSize.Width, Arrange(g, ClientSize.Width, false));
Invalidate();
}
private void Act(string hit) {
if (hit == "option" && Now != Phase.Working) {
Option = !Option;
Invalidate();
return;
}
if (hit == "primary") {
if (Now == Phase.Refused || Now == Phase.Warning) Close();
else Begin();
return;
}
// `SecondaryText` is null in Refused, Warning and Working, so the secondary hit does nothing in
// those phases.
if (hit == "secondary" && SecondaryText != null) {
// "Not now" on an update and Cancel on uninstall only close the form; neither asks for a run
// without installing.
RunWithoutInstall = !uninstall && choice == SelfInstallChoice.Offer;
Close();
}
}
protected override void OnShown(EventArgs e) {
base.OnShown(e);
// Setting and then clearing `TopMost` brings the dialog in front once without keeping it above
// other windows.
TopMost = true; Activate(); TopMost = false;
}
// unfinished work must not be abandoned from the close box.
protected override void OnFormClosing(FormClosingEventArgs e) {
if (Now == Phase.Working && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; return; }
base.OnFormClosing(e);
}
protected override void OnMouseClick(MouseEventArgs e) {
if (e.Button == MouseButtons.Left) Act(HitAt(e.Location));
base.OnMouseClick(e);
}
protected override bool ProcessDialogKey(Keys keyData) {
switch (keyData) {
case Keys.Tab: case Keys.Left: case Keys.Right:
case Keys.Tab | Keys.Shift:
// Focus flips between 0 and 1; with a single button it stays on the primary.
if (SecondaryText != null) focus = 1 - focus;
Invalidate(); return true;
// While Working this reaches `Begin`, which returns at once.
case Keys.Return: Act(focus == 1 && SecondaryText != null ? "secondary" : "primary"); return true;
// Without a checkbox, Space falls through to the default key handling.
case Keys.Space: if (OptionText != null) { Act("option"); return true; } break;
// Escape is swallowed even while Working, but it only closes the form outside that phase.
case Keys.Escape: if (Now != Phase.Working) Close(); return true;
}
return base.ProcessDialogKey(keyData);
}
protected override void OnPaint(PaintEventArgs e) { Render(e.Graphics, ClientSize.Width); }
// one arrangement, two uses: measuring and drawing keep to one account of
// where everything goes, so the window never has to be placed by guess.
internal void Render(Graphics g, int width) {
g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
using (var fill = new SolidBrush(th.Bg))
g.FillRectangle(fill, 0, 0, width, ClientSize.Height + D(400));
// Hit rectangles are rebuilt on every paint; only the drawing pass adds them, so clicks always
// match what is on screen.
hits.Clear();
Arrange(g, width, true);
}
/// <summary>
/// Returns the total height. With `draw` false it only measures text and adds no hit areas, so it
/// can size the window before any paint.
/// </summary>
internal int Arrange(Graphics g, int width, bool draw) {
int pad = D(24), y = pad;
int textWidth = width - pad * 2;
Func<string, Font, Color, int> draw1 = delegate(string text, Font font, Color color) {
int h = draw ? PaintedForm.DrawWrapped(g, text, font, color, pad, y, textWidth)
: TextRenderer.MeasureText(g, text, font, new Size(textWidth, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
y += h;
return h;
};
// Refused replaces the title with a refusal heading, and a specific one for the administrator
// case.
draw1(Now == Phase.Refused && choice == SelfInstallChoice.NeedsUser
? UiText.T("Запустите без прав администратора", "Run without administrator rights")
: Now == Phase.Refused ? UiText.T("Установка невозможна", "Cannot install") : Head, fHead, th.Text);
y += D(10);
// A refusal shows only its heading and message, with no body text and no checkbox.
if (Now != Phase.Refused) { draw1(Body, fText, th.Muted); y += D(16); }
string option = Now != Phase.Refused ? OptionText : null;
if (option != null) {
// the box and its caption are one control: the caption is its name and
// clicking either of them means the same thing.
int box = D(18), line = Math.Max(box, PaintedForm.Measure(g, option, fText).Height);
// This area spans the box and its caption across the full text width, so a click on either toggles
// the option.
var area = new Rectangle(pad, y, textWidth, line + D(4));
if (draw) {
var sq = new Rectangle(pad, y + D(1), box, box);
using (GraphicsPath p = PaintedForm.Round(sq, D(3))) {
if (Option) using (var fill = new SolidBrush(th.PrimaryFill)) g.FillPath(fill, p);
using (var edge = new Pen(Option ? th.PrimaryFill : th.Muted, Math.Max(1f, k)))
g.DrawPath(edge, p);
}
if (Option) using (var mark = new Pen(th.OnPrimary, Math.Max(1.5f, 1.8f * k)))
g.DrawLines(mark, new[] { new Point(sq.X + D(4), sq.Y + D(9)), new Point(sq.X + D(8), sq.Y + D(13)), new Point(sq.X + D(14), sq.Y + D(5)) });
// While Working the caption is muted to show that the box cannot be toggled.
PaintedForm.DrawWrapped(g, option, fText, Now == Phase.Working ? th.Muted : th.Text,
pad + box + D(10), y, textWidth - box - D(10));
hits.Add(new KeyValuePair<Rectangle, string>(area, "option"));
}
y += area.Height + D(16);
}
if (Message.Length > 0) {
// Warnings use the warning colour; messages from either failure phase use the error colour.
draw1(Message, fText, Now == Phase.Warning ? th.WarnText : th.BadText);
y += D(16);
}
y += D(4);
if (draw) {
bool working = Now == Phase.Working;
// The primary button is disabled only while Working; focus 0 draws its focus mark.
Rectangle primary = Button(g, PrimaryText, pad, y, 1, hover == "primary", !working, focus == 0);
hits.Add(new KeyValuePair<Rectangle, string>(primary, "primary"));
if (SecondaryText != null) {
Rectangle secondary = Button(g, SecondaryText, primary.Right + D(10), y, 0,
hover == "secondary", true, focus == 1);
hits.Add(new KeyValuePair<Rectangle, string>(secondary, "secondary"));
}
}
// The button row is not drawn when measuring, so its height is reserved from bold "Ag" text plus
// padding, followed by the bottom margin.
y += PaintedForm.Measure(g, "Ag", fBold).Height + D(12) + pad;
return y;
}
}
}
