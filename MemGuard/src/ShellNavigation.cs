/*
 * Builds a top navigation bar for the Dashboard host: a brand label plus a bar of flat tool
 * buttons whose clicks call back into host actions. The constructor creates the buttons once and
 * adds the panel to host.Controls. Render is then called with a Graphics and width to apply the
 * host's theme, fonts and D scaling, lay out the bars and return the height used.
 */
using System;
using System.Drawing;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CynoRen.MemGuard
{
    internal sealed class ShellNavigation : Panel
    {
        private readonly Dashboard host;
        private readonly Label brand = new Label();
        private readonly FlowLayoutPanel tabs = new FlowLayoutPanel();
        private readonly FlowLayoutPanel tools = new FlowLayoutPanel();
        private readonly Button back;
        private readonly Button commands;
        private readonly Button mini;
        private readonly Button help;
        /// <summary>
        /// The mini button re-reads host.MiniToggle at each click, so a toggle that is still null
        /// at that moment does nothing instead of throwing.
        /// </summary>
        public ShellNavigation(Dashboard host){ this.host = host; AccessibleName = UiText.T("Навигация MemGuard","MemGuard navigation"); brand.Text = "MemGuard by CynoRen"; brand.AccessibleName = brand.Text; brand.TextAlign = ContentAlignment.MiddleLeft; Controls.Add(brand); Controls.Add(tabs); Controls.Add(tools); tabs.WrapContents = true; tools.WrapContents = true; back = Add(tools, UiText.T("← MemGuard","← MemGuard"), () => host.ShowSection(3)); back.Name = "shell-back"; commands = Add(tools, UiText.T("Команды · Ctrl+K","Commands · Ctrl+K"), host.ShowCommands); mini = Add(tools, UiText.T("Мини-окно","Mini window"), () => { if(host.MiniToggle != null) host.MiniToggle(); }); help = Add(tools, UiText.T("Справка · F1","Help · F1"), host.ShowHelp); mini.Name = "shell-mini"; help.Name = "shell-help"; host.Controls.Add(this); }
        /// <summary>
        /// Each button is added to parent's Controls, and every click runs the given action.
        /// </summary>
        private static Button Add(Control parent, string text, Action action){ Button b=new Button{Text=text,AccessibleName=text,AutoSize=true,FlatStyle=FlatStyle.Flat,UseVisualStyleBackColor=false}; b.Click+=delegate{action();}; parent.Controls.Add(b); return b; }
        /// <summary>
        /// Tabs are always hidden with zero height, so tools moves up to D(31) and the panel height
        /// is tools.Bottom plus D(6). At 1:1 scaling with one row of buttons, that gives 31+36+6 =
        /// 73. The tools bar grows past D(36) when its buttons wrap. Bounds falls back to D(110)
        /// only while Height is still zero.
        /// </summary>
        public int Render(Graphics g, int width){ int m=host.D(12f), h=host.D(110f); Bounds=new Rectangle(0,0,width,Height>0?Height:h); BackColor=host.th.Nav; ForeColor=host.th.Text; Font=host.fText; brand.Bounds=new Rectangle(m,host.D(4f),width-m*2,host.D(25f)); brand.ForeColor=host.th.Muted; brand.Font=host.fBold; tabs.Bounds=new Rectangle(m,host.D(31f),width-m*2,host.D(35f)); tools.Bounds=new Rectangle(m,host.D(69f),width-m*2,host.D(36f)); back.AccessibleName=UiText.T("Вернуться на главную страницу MemGuard","Back to the MemGuard main page"); foreach(Button b in tools.Controls){b.BackColor=host.th.Nav;b.ForeColor=host.th.Text;b.FlatAppearance.BorderColor=host.th.Line;} foreach(FlowLayoutPanel bar in new[]{tabs,tools}){ bar.BackColor=host.th.Nav; foreach(Button b in bar.Controls){ b.Font=host.fText; b.Margin=new Padding(0,0,host.D(6f),0); b.Padding=new Padding(host.D(6f),0,host.D(6f),0); b.Height=host.D(32f); b.MinimumSize=new Size(0,host.D(32f)); } } mini.Visible=host.MiniToggle!=null; tabs.PerformLayout(); tools.PerformLayout(); tabs.Visible=false; tabs.Height=0; tools.Top=host.D(31f); tools.Height=Math.Max(host.D(36f),tools.GetPreferredSize(new Size(tools.Width,0)).Height); h=tools.Bottom+host.D(6f); Height=h; Visible=true; BringToFront(); ShellRender.NativePanel(this,host,g,Point.Empty,null); return h; }
    }
}
