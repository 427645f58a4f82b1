/*
 * Shows a scrollable help window that Render paints entirely: a title, a subtitle and each
 * heading/body pair in Sections, over a fixed footer with a close pill. Render also records
 * contentHeight and closeRect, which the wheel, hover and click handlers read, so scrolling and
 * the close button only respond after at least one paint. ShowNear places the window beside its
 * owner and shows it. Escape, Enter, the footer button and a user close all hide the form instead
 * of disposing it, so the same instance can be shown again.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace CynoRen.MemGuard {
internal sealed class HelpForm : PaintedForm {
 private readonly Config cfg;
 /// <summary>
 /// scrollY is how far the content has been scrolled up. contentHeight is the unscrolled content
 /// height measured by the last Render, and it stays 0 until the first paint.
 /// </summary>
 private int scrollY, contentHeight;
 /// <summary>
 /// Set by Render from the value Pill returns. It stays an empty rectangle until the first paint,
 /// so hover and click tests fail before then.
 /// </summary>
 private Rectangle closeRect;
 private bool closeHover;

 public HelpForm(Config cfg){
  this.cfg=cfg;
  Text="Что такое MemGuard";
  FormBorderStyle=FormBorderStyle.Sizable;
  MaximizeBox=false; MinimizeBox=false; ShowInTaskbar=false;
  StartPosition=FormStartPosition.Manual;
  // Turns the title-bar close into a hide; see HideOnUserClose.
  FormClosing+=HideOnUserClose;
 }
 protected override void OnHandleCreated(EventArgs e){
  base.OnHandleCreated(e);
  // These sizes are applied once the handle exists. ShowNear forces handle creation first, so it
  // reads these sizes rather than the defaults.
  ClientSize=new Size(D(520f),D(640f));
  MinimumSize=new Size(D(380f),D(360f));
 }
 public void ShowNear(Form owner){
  Rectangle area=Screen.FromControl(owner).WorkingArea;
  // Without a handle, Width and Height below would not yet reflect the ClientSize set in
  // OnHandleCreated.
  if(!IsHandleCreated) CreateHandle();
  // Keeps a margin inside the screen's working area when the window would be taller than it.
  if(Height>area.Height-D(16f)) Height=area.Height-D(16f);
  // Prefers a spot just left of the owner with a small gap.
  int x=owner.Left-Width-D(10f);
  // If that spills past the screen's left edge, the window is centred horizontally over the owner
  // and clamped to the edge. Example: owner at Left 300 and Width 800, form Width 540, gap 10: x =
  // 300-540-10 = -250 < 0, so x = max(0, 300+(800-540)/2) = 430.
  if(x<area.Left) x=Math.Max(area.Left,owner.Left+(owner.Width-Width)/2);
  // Top-aligns with the owner but clamps between the working area's top and the lowest position
  // where the whole window still fits.
  Location=new Point(x,Math.Max(area.Top,Math.Min(area.Bottom-Height,owner.Top)));
  if(!Visible) Show(owner);
  Activate();
 }
 protected override void OnKeyDown(KeyEventArgs e){
  if(e.KeyCode==Keys.Escape||e.KeyCode==Keys.Return){ Hide(); e.Handled=true; }
  base.OnKeyDown(e);
 }
 protected override void OnMouseWheel(MouseEventArgs e){
  // The visible text area is the client height minus the footer. Example: contentHeight 1000 and a
  // visible height of 600 give maxScroll 400; before any paint contentHeight is 0, so maxScroll is
  // 0.
  int maxScroll=Math.Max(0,contentHeight-(ClientSize.Height-D(64f)));
  // Math.Sign moves one fixed step per wheel event whatever the delta's size. A positive delta
  // (wheel away from the user) lowers scrollY, and the result is clamped to 0..maxScroll.
  scrollY=Math.Max(0,Math.Min(maxScroll,scrollY-Math.Sign(e.Delta)*D(48f)));
  Invalidate();
  base.OnMouseWheel(e);
 }
 protected override void OnMouseMove(MouseEventArgs e){
  bool hover=closeRect.Contains(e.Location);
  Cursor=hover?Cursors.Hand:Cursors.Default;
  // Repaints only when the hover state flips, not on every mouse move.
  if(hover!=closeHover){ closeHover=hover; Invalidate(); }
  base.OnMouseMove(e);
 }
 protected override void OnMouseClick(MouseEventArgs e){
  if(closeRect.Contains(e.Location)) Hide();
  base.OnMouseClick(e);
 }
 protected override void OnPaint(PaintEventArgs e){ Render(e.Graphics,ClientSize.Width,ClientSize.Height); }
 /// <summary>
 /// Render takes explicit dimensions and a Graphics, so it can draw onto surfaces other than this
 /// form. It reads th and the fonts that PrepareRender sets.
 /// </summary>
 public void Render(Graphics g,int width,int height){
  g.SmoothingMode=SmoothingMode.AntiAlias;
  g.TextRenderingHint=TextRenderingHint.ClearTypeGridFit;
  using(var bg=new SolidBrush(th.Bg)) g.FillRectangle(bg,0,0,width,height);
  // The footer strip height is reserved at the bottom, and text wraps within the width left after
  // padding on both sides.
  int pad=D(20f), left=pad, textWidth=width-2*pad, footer=D(64f);
  // Clipping keeps scrolled text out of the footer strip, which is painted after the clip is
  // reset.
  g.SetClip(new Rectangle(0,0,width,height-footer));
  // Subtracting scrollY shifts all content up. Lines scrolled above the top are drawn at negative
  // y and clipped away.
  int y=pad-scrollY;
  PaintedForm.DrawText(g,"Что такое MemGuard",fHead,th.Text,left,y);
  y+=D(34f);
  // DrawWrapped's return value is added to y, so it serves as the height the wrapped text used;
  // the extra amount is the gap before the next block.
  y+=PaintedForm.DrawWrapped(g,"Сторож памяти этого компьютера. Версия 0.26.0, решение Next 653.",fSmall,th.Muted,left,y,textWidth)+D(16f);
  // Only elements 0 (heading) and 1 (body) of each section are read. Body text may hold
  // newline-separated bullet lines for DrawWrapped.
  foreach(string[] section in Sections){
   PaintedForm.DrawText(g,section[0],fBold,th.Text,left,y);
   y+=D(24f);
   y+=PaintedForm.DrawWrapped(g,section[1],fText,th.Text,left,y,textWidth)+D(16f);
  }
  // Adding scrollY back undoes the scroll offset, so contentHeight is the unscrolled bottom plus
  // bottom padding, independent of the current scroll. OnMouseWheel uses it to bound scrolling.
  contentHeight=y+scrollY+pad;
  g.ResetClip();
  int footerTop=height-footer;
  // The footer background is repainted unclipped so it covers nothing but its own strip.
  using(var bg=new SolidBrush(th.Bg)) g.FillRectangle(bg,0,footerTop,width,footer);
  float lineWidth=D(1f);
  // The divider's width is floored at 1 so it still shows when the scaled width falls below one.
  using(var pen=new Pen(th.Line,Math.Max(1f,lineWidth))) g.DrawLine(pen,0,footerTop,width,footerTop);
  Size size=PaintedForm.Measure(g,"Понятно",fBold);
  // The pill's left edge is the text area's right edge minus the measured label width and a
  // further allowance. The rectangle Pill returns becomes the hit area for hover and clicks.
  closeRect=Pill(g,"Понятно",left+textWidth-size.Width-D(24f),footerTop+D(14f),true,closeHover);
  PaintedForm.DrawText(g,"Esc или Enter — закрыть",fSmall,th.Muted,left,footerTop+D(22f));
 }
 /// <summary>
 /// Stores the given Theme in th and initializes fonts for the scale. Callers outside OnPaint use
 /// this before calling Render.
 /// </summary>
 public void PrepareRender(Theme t,float scale){ th=t; InitFonts(scale); }
 private void HideOnUserClose(object sender,FormClosingEventArgs e){
  // Only a user-initiated close is cancelled and turned into a hide. Other close reasons proceed,
  // so the form can still close when the application exits.
  if(e.CloseReason==CloseReason.UserClosing){ e.Cancel=true; Hide(); }
 }
 /// <summary>
 /// Each entry is a heading and a body; Render draws them in array order.
 /// </summary>
 public static readonly string[][] Sections=new string[][]{
  new string[]{"Для чего эта программа","MemGuard следит за памятью компьютера и заранее предупреждает, когда она подходит к пределу. Цель — чтобы программы, сборки и агенты не тормозили и не падали из-за нехватки памяти, а вы видели причину, а не гадали."},
  new string[]{"Главное число — выделено программами (commit)","Commit — это сколько памяти программы «забронировали» у Windows; в окне он подписан «выделено программами (commit)». Предел брони — оперативная память плюс файл подкачки (на этом ПК около 64 ГиБ). Когда бронь доходит до предела, новым программам память не выдаётся, и они падают. Поэтому MemGuard смотрит на commit, а не только на «свободную RAM»: свободная RAM может быть, а бронь — на пределе."},
  new string[]{"Как читать окно","• Сверху — состояние: «Норма», «Внимание» или «На пределе» и рядом причина словами (например, «выделено 87% — выше порога 85%»), крупный процент выделенного и сколько осталось до предела. Наведите мышь на «выделено программами (commit)» или на строку RAM — появится подсказка.\n• Шкала: зелёная — меньше 85%, жёлтая — от 85 до 92%, красная — от 92%. Белые отметки — эти пороги.\n• RAM: занято, свободно и отдельно кэш Windows — его Windows сама отдаёт программам, когда нужно.\n• История выделенной памяти: переключатели «Час», «6 ч», «Сутки», «Неделя». Наведите мышь на график — увидите время и значение. Ниже — пик за срок и кто больше всех держал память в пик.\n• «Кто занимает память»: семьи программ (Codex, Claude, браузеры и т. д.) и их доля. Щелчок по семье — её самые тяжёлые процессы с номерами (PID); у WebView2 — по программам, которым она служит.\n• Предупреждения — плашкой с кнопкой: например, «копия очистки кэша старой версии — Обновить задачу»."},
  new string[]{"Что программа делает сама","Раз в 10 секунд снимает показатели памяти и записывает их в журнал. При 85% показывает уведомление Windows. При 92% — громкое уведомление со звуком и файл-сигнал, по которому Старший пишет агентам в Next: «не запускать тяжёлое». Каждое предупреждение — один раз на эпизод, без спама; тревога снимается, когда commit 10 минут держится ниже 80%."},
  new string[]{"Автоочистка: три помощника","• «Можно закрыть». При «Внимании» и выше окно предлагает закрыть крупные программы из разрешённого списка (браузеры, Telegram, OBS) и показывает, сколько это освободит. Это единственное, что уменьшает commit по-настоящему. Закрывается только по вашей кнопке и после подтверждения — как крестиком окна, а через 10 секунд программа покажет, сколько освободилось.\n• «Разгрузка фона». Когда свободной оперативной памяти меньше 3 ГиБ, MemGuard раз в 5 минут просит Windows выгрузить из оперативной памяти фоновые браузеры и похожие программы, которые минуту ничего не делали. Окно, в котором вы работаете, не трогается; каждый процесс — не чаще раза в 30 минут. Память освобождается для текущей работы, а commit не меняется. Выключатель — в меню значка.\n• «Очистка кэша». Когда свободных страниц меньше 1 ГиБ, а кэша больше 4 ГиБ, раз в 5 минут кэш файлов сбрасывается. Работает только после того, как Командир один раз установит задачу с правами администратора."},
  new string[]{"Снять, чтобы освободить память","• В списке «Кто занимает память» наведите мышь на семью или процесс — справа появится «Снять». Нажали — откроется подтверждение: что снимется, сколько освободится, что при этом случится и что будет пропущено и почему. «Снять» в нём — и готово: два действия. Правый щелчок по строке — то же меню, плюс пометки «Не трогать» и «Можно снимать».\n• Сначала окнам программы уходит команда «закрыть» (она успевает сохраниться), через 3 секунды оставшиеся процессы снимаются. Снимается только тот же самый процесс (номер и время запуска сверяются). Итог — сообщением: сколько освобождено и что не снято, с причиной.\n• Никогда не снимаются: агенты и их инструменты, Проводник и части Windows (подпись «нужно для работы»), а также то, что вы пометили «Не трогать» (по умолчанию так помечен Мостик). WebView2, который обслуживает защищённую программу (ChatGPT, Мостик), тоже не снимается.\n• Процессы, запущенные с правами администратора или от системы, MemGuard не снимает и прямо пишет «нужны права администратора»; служба с автозапуском после снятия запустилась бы снова — её отключают в «Службах»."},
  new string[]{"Показатели и задачи","• «Показатели ПК» — загрузка и температура процессора, частота и ограничение процессора (перегрев, питание или «причина не определена»), видеокарта NVIDIA и встроенная и какие программы их нагружают, память, диски — место и здоровье, сеть, время работы Windows и вентиляторы. Цвет значения: обычный — норма, жёлтый — внимание, красный — опасно, серый с пометкой «застыло» — значение давно не обновлялось, верить ему нельзя. Обновляется только пока раздел открыт: процессор, память и сеть — раз в 2 секунды, частота и видеокарта по программам — раз в 10, здоровье дисков — раз в минуту. У процессора, памяти, видеокарт, дисков и сети — мини-графики за минуту и за час; внизу — история температур процессора и видеокарты и минуты ограничения частоты. Рядом с плашкой состояния — причина словами («на F: свободно 5%»).\n• «Задачи» — свой диспетчер задач: все процессы, память, загрузка процессора и видеокарты, время запуска; не отвечающие — первыми строками с пометкой «Не отвечает» и кнопкой «Закрыть, через 10 с снять». Зависшую программу можно мягко закрыть или снять — только вашей кнопкой и после подтверждения; каждое действие пишется в журнал. Правый щелчок по строке — меню: закрыть, снять, открыть расположение, приоритет, «что это за процесс». Системные процессы Windows, процессы виртуальных машин и то, что «нужно для работы», снять нельзя — кнопки неактивны, рядом причина.\n• Это разделы того же окна: переключение вверху (Ctrl+1, Ctrl+2, Ctrl+3) и пункты меню значка; «Задачи» откроются и сочетанием Ctrl+Alt+Shift+M из любой программы. Второй запуск программы не открывает вторую копию, а выводит это окно."},
  new string[]{"Чего программа не делает","Сама никогда не трогает агентов и их инструменты (Codex, Claude, ChatGPT, Ollama, node, Python), Docker и WSL, игры и Steam, Проводник и системные процессы — даже если их вписать в настройки. Сама ничего не завершает принудительно: снять задачу можно только вашей кнопкой в «Памяти» или «Задачах» и после подтверждения. Прав администратора сама не повышает. Не удаляет файлов, не меняет файл подкачки и реестр. Не «чистит» всю память подряд, как IObit: такая очистка лишь выгружает программы в файл подкачки, бронь (commit) не уменьшается, а всё начинает подтормаживать."},
  new string[]{"Как пользоваться","• Значок в трее показывает процент выделенной памяти, цвет — состояние; в подсказке над ним — причина. Щелчок — открыть или спрятать окно, правый щелчок — меню (там же «Показатели», «Задачи» и «Мини-окно поверх окон»).\n• Разделы окна — «Память», «Показатели», «Задачи» — вверху; Ctrl+1…3. Справа вверху — «Мини-окно» и «?» (это объяснение).\n• Мини-окно — маленькая плашка поверх всех окон: процессор, выделено, видеокарта и температура. Наведите мышь — развернётся: все показатели с графиком минуты, три самые тяжёлые программы и «Освободить память». Щелчок закрепляет развёрнутым, перетаскивание двигает, двойной щелчок открывает это окно.\n• Ctrl+Alt+Shift+M из любой программы — «Задачи» с поиском: печатайте имя. Сочетание меняется в настройках (Hotkey).\n• Ярлык MemGuard на рабочем столе открывает это же окно.\n• «Скопировать сводку» — готовый текст о памяти, чтобы вставить в чат.\n• «Тема» — как в Windows, светлая или тёмная.\n• Клавиши: F1 — это объяснение, 1–4 — период истории, Ctrl+T — тема, Ctrl+C — сводка, Esc — спрятать окно.\n• Закрытие окна не выключает программу: она продолжает следить в трее. Выключить — «Выход» в меню значка."},
  new string[]{"Где данные","Журнал — папка logs рядом с программой, по файлу на сутки, около 2 МБ в день; там же видно каждое закрытие и разгрузку. Настройки порогов и списков — memguard.ini (кнопка «Настройки»), они применяются после перезапуска. Программа запускается сама при входе в Windows. Версия — внизу окна и в меню значка; что менялось от версии к версии — CHANGELOG.md рядом с программой."}
 };
}
}
