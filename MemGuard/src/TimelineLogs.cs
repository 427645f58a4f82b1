/*
 * Reads MemGuard's JSON-lines journals from a local log directory within fixed time, byte and row
 * limits, and turns the rows into localized timeline events or a summary of one moment.
 * TimelineLogs.Read collects and filters the rows, and sets its partial flag whenever something
 * was skipped, cut short or refused. TimelineModule.Event maps each row kind to a titled event
 * with a severity. Load and MomentAt build on Read and turn any exception into a placeholder
 * result. CheckUpdateEvents writes a small journal into a scratch directory, checks the
 * update-event mapping in both languages, and checks that reading leaves the file untouched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace CynoRen.MemGuard {
    /// <summary>
    /// Shared helpers for reading journal rows defensively; every accessor returns a neutral value
    /// instead of throwing on bad data.
    /// </summary>
    internal static class TimelineLogs {
        internal const string ReceiptFile="receipts.jsonl";
        /// <summary>
        /// Returns "" when the key is missing or the value is not a string, so callers can test
        /// Length without null checks.
        /// </summary>
        internal static string Str(Dictionary<string,object> d,string k){object v;return d.TryGetValue(k,out v) && v is string ? (string)v : "";}
        /// <summary>
        /// Returns NaN for a missing key, null, strings, booleans, failed conversions and
        /// infinities; every comparison with NaN is false, so a check like Num(d,"cpu_c")&gt;=85
        /// simply fails for absent data.
        /// </summary>
        internal static double Num(Dictionary<string,object> d,string k){object v;if(!d.TryGetValue(k,out v)||v==null||v is string||v is bool)return double.NaN;try{double r=Convert.ToDouble(v,CultureInfo.InvariantCulture);return double.IsInfinity(r)?double.NaN:r;}catch{return double.NaN;}}
        /// <summary>
        /// Local times are converted; Unspecified values are only relabelled as UTC, without
        /// shifting the clock.
        /// </summary>
        internal static DateTime Utc(DateTime t){return t.Kind==DateTimeKind.Local?t.ToUniversalTime():DateTime.SpecifyKind(t,DateTimeKind.Utc);}
        /// <summary>
        /// Turns CR, LF and tab into spaces and keeps at most 240 characters, so a title or detail
        /// stays one bounded line; null becomes "".
        /// </summary>
        internal static string Clean(string s){s=(s??"").Replace('\r',' ').Replace('\n',' ').Replace('\t',' ');return s.Length<=240?s:s.Substring(0,240);}
        /// <summary>
        /// Accepts only stamps that carry a zone: a trailing Z, or a sign six characters from the
        /// end as in "+03:00". A stamp with neither is rejected rather than guessed, and parsed
        /// stamps are adjusted to UTC.
        /// </summary>
        internal static bool Time(string text,out DateTime at){at=default(DateTime);if(string.IsNullOrEmpty(text)||!text.EndsWith("Z",StringComparison.Ordinal)&&(text.Length<6||(text[text.Length-6]!='+'&&text[text.Length-6]!='-')))return false;return DateTime.TryParse(text,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out at);}
        /// <summary>
        /// Mode "" keeps every kind, "events" drops s, top and receipt rows, "receipt" keeps only
        /// receipts from the dated files, and "receipt-index" reads only the receipts file. When
        /// partial is set, rows may be missing from the result.
        /// </summary>
        internal static List<TimelineLogRow> Read(string dir,DateTime from,DateTime to,out bool partial,string mode=""){
            // A reversed range returns nothing; a window longer than 30 days keeps only the newest
            // 30 days by moving from forward.
            partial=false;var rows=new List<TimelineLogRow>();from=Utc(from);to=Utc(to);if(from>to){partial=true;return rows;}if((to-from).TotalDays>30){from=to.AddDays(-30);partial=true;}
            // Empty, UNC and network-drive paths are refused, as are a directory and any of its
            // ancestors that is a reparse point, and a directory that does not exist; each refusal
            // returns an empty list with partial set.
            string root;try{root=Path.GetFullPath(dir??"");if(string.IsNullOrEmpty(dir)||root.StartsWith(@"\\",StringComparison.Ordinal)||new DriveInfo(Path.GetPathRoot(root)).DriveType==DriveType.Network){partial=true;return rows;}var chain=new List<DirectoryInfo>();for(var c=new DirectoryInfo(root);c!=null;c=c.Parent)chain.Add(c);chain.Reverse();foreach(DirectoryInfo c in chain)if((c.Attributes&FileAttributes.ReparsePoint)!=0){partial=true;return rows;}if(!Directory.Exists(root)){partial=true;return rows;}}catch{partial=true;return rows;}
            // The HashSet drops the monthly guard file that every day of the same month adds
            // again. The day loop runs from from.Date through to.Date inclusive and ends because
            // from<=to here; budget is 8 MiB in total across all files.
            var files=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var receiptOnly=mode=="receipt-index";if(receiptOnly)files.Add(ReceiptFile);else{for(var d=from.Date;;d=d.AddDays(1)){files.Add("memguard-"+d.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)+".jsonl");files.Add("guard-"+d.ToString("yyyy-MM",CultureInfo.InvariantCulture)+".jsonl");if(d==to.Date)break;}files.Add("purge.jsonl");}var budget=8<<20;var seq=0;var ser=new JavaScriptSerializer{MaxJsonLength=65536,RecursionLimit=16};
            // Names sort in descending order, so purge.jsonl comes first, then memguard day files
            // newest first, then guard month files; once the budget or 50000 rows are used up, the
            // remaining files are skipped. Each file gives at most its last 1 MiB, or whatever
            // budget remains, and it is opened with sharing so a writer can keep appending. For
            // example, a 3 MiB file read with 8 MiB of budget left gives its last 1 MiB and leaves
            // 7 MiB.
            foreach(string name in files.OrderByDescending(x=>x,StringComparer.Ordinal)){var path=Path.Combine(root,name);if(!File.Exists(path))continue;if(budget<=0||rows.Count>=50000){partial=true;break;}try{if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0){partial=true;continue;}byte[] bytes;bool tail;using(var fs=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)){var len=fs.Length;var n=(int)Math.Min(Math.Min(len,1048576),budget);tail=len>n;if(tail){fs.Position=len-n;if(!receiptOnly)partial=true;}bytes=new byte[n];var got=0;while(got<n){var r=fs.Read(bytes,got,n-got);if(r<=0)break;got+=r;}if(got!=n){Array.Resize(ref bytes,got);partial=true;}}
 // The budget counts the bytes actually read, after any short read.
 budget-=bytes.Length;
                // A tail read starts mid-line, so the bytes up to and including the first LF are
                // dropped; if there is no LF, the whole chunk is skipped.
                int start=0;if(tail){while(start<bytes.Length && bytes[start++]!=10){}}
                // A last line without LF may still be being written, so it is cut off and the
                // result is marked partial.
                int end=bytes.Length;if(end>start&&bytes[end-1]!=10){partial=true;while(end>start && bytes[end-1]!=10)end--;}
                // The strict decoder throws on invalid UTF-8, which drops the whole file through
                // the outer catch. Each line must be a JSON object with at most 128 keys and a
                // zoned stamp in "t", or in "done_utc" when "t" is empty. Failures mark the result
                // partial, while rows that are merely outside the window are dropped silently;
                // Order numbers the rows in read order across files.
                string text=new UTF8Encoding(false,true).GetString(bytes,start,end-start);using(var rdr=new StringReader(text)){string line;while((line=rdr.ReadLine())!=null){if(line.Length==0)continue;if(line.Length>65536||rows.Count>=50000){partial=true;continue;}try{var d=ser.DeserializeObject(line) as Dictionary<string,object>;DateTime at;if(d==null||d.Count>128||!Time(Str(d,"t").Length>0?Str(d,"t"):Str(d,"done_utc"),out at)){partial=true;continue;}if(at<from||at>to)continue;var kind=Str(d,"k");if((mode=="receipt" || receiptOnly)&&kind!="receipt")continue;if(mode=="events" && (kind=="s" || kind=="top" || kind=="receipt"))continue;rows.Add(new TimelineLogRow{At=at,Kind=kind,Data=d,Order=seq++});}catch{partial=true;}}}
            }catch{partial=true;continue;}}
            // Receipt-index rows keep read order; other rows are sorted by time, with Order
            // breaking ties so that equal stamps keep read order.
            if(receiptOnly)return rows.OrderBy(x=>x.Order).ToList();return rows.OrderBy(x=>x.At).ThenBy(x=>x.Order).ToList();
        }
    }
    internal sealed class TimelineModule:ITimeline {
        private readonly Func<bool> english;
        public TimelineModule():this(null){}
        public TimelineModule(Func<bool> isEnglish){english=isEnglish;}
        /// <summary>
        /// With no delegate, English is used for every UI culture except Russian; a delegate, when
        /// given, decides on each call.
        /// </summary>
        private string T(string ru,string en){return (english!=null?english():CultureInfo.CurrentUICulture.TwoLetterISOLanguageName!="ru")?en:ru;}
        /// <summary>
        /// Returns null for kinds s, top and receipt and for any unknown kind. A tmp row becomes a
        /// heat event only when thermal is 1, cpu_c is at least 85 or gpu_c is at least 80. Update
        /// rows carry the version only in the success title. For other ev rows and for signal and
        /// alarm rows, severity comes from the ev text, or from "kind" for signal: crit or critical
        /// gives 2, ok, clear or cleared gives 0, and anything else gives 1; "hot" makes the event
        /// a heat event. Title and Detail of each returned event pass through Clean.
        /// </summary>
        internal TimelineEvent Event(TimelineLogRow r){var d=r.Data;var k=r.Kind;var ev=TimelineLogs.Str(d,"ev");var e=new TimelineEvent{AtUtc=r.At,Kind=k}; if(k=="s"||k=="top"||k=="receipt")return null; if(k=="tmp"){if(TimelineLogs.Num(d,"thermal")!=1 && !(TimelineLogs.Num(d,"cpu_c")>=85) && !(TimelineLogs.Num(d,"gpu_c")>=80))return null;e.Kind="heat";e.Sev=1;e.Title=T("Высокая температура","High temperature");e.Detail=T("Записан температурный замер; это не новый опрос.","Recorded temperature reading; no new polling.");}
            else if(k=="ev" && (ev=="update-applied" || ev=="update-error")){bool error=ev=="update-error";e.Kind="update";e.Sev=error?1:0;var version=TimelineLogs.Str(d,"version");e.Title=error?T("Обновление: ошибка","Update error"):T("Обновление подтверждено: версия ","Update confirmed: version ")+(version.Length>0?version:T("не указана","not recorded"));e.Detail=TimelineLogs.Str(d,"msg");if(e.Detail.Length==0)e.Detail=T("Причина не записана.","Reason was not recorded.");}
            else if(k=="ev"||k=="signal"||k=="alarm"){if(k=="signal")ev=TimelineLogs.Str(d,"kind");var sev=ev.ToLowerInvariant();e.Kind=sev=="hot"?"heat":"alarm";e.Sev=sev=="crit"||sev=="critical"?2:(sev=="ok"||sev=="clear"||sev=="cleared"?0:1);e.Title=TimelineLogs.Str(d,"title");if(e.Title.Length==0)e.Title=e.Sev==2?T("Память на пределе","Memory pressure"):(e.Sev==0?T("Тревога снята","Alert cleared"):T("Событие наблюдения","Monitoring event"));e.Detail=ev;}
            else if(k.StartsWith("manual_",StringComparison.Ordinal)||k=="close"||k=="close-result"||k=="unload"){e.Kind="kill";var result=TimelineLogs.Str(d,"result");e.Sev=result=="error"||result=="denied"||result=="partial"||result=="refused"?1:0;e.Title=T("Действие с программой","Application action");var fam=TimelineLogs.Str(d,"fam");if(fam.Length==0)fam=TimelineLogs.Str(d,"family");if(fam.Length==0)fam=TimelineLogs.Str(d,"name");e.Detail=fam+(result.Length>0?" · "+result:"");}
            else if(k=="stop" && TimelineLogs.Str(d,"exe").Length>0){e.Kind="kill";var r1=TimelineLogs.Str(d,"result");e.Title=T("Действие сторожа с программой","Guard application action");e.Detail=TimelineLogs.Str(d,"exe")+(r1.Length>0?" · "+r1:"");e.Sev=r1=="ok"||r1=="gone"?0:1;}
            else if(k=="startup"){e.Kind="startup";var result=TimelineLogs.Str(d,"result");var enable=TimelineLogs.Str(d,"op")=="enable";e.Title=enable?T("Программа возвращена в автозагрузку","Program turned back on in startup"):T("Программа выключена в автозагрузке","Program turned off in startup");e.Detail=TimelineLogs.Str(d,"name")+(result=="ok"?"":" · "+(result=="gone"?T("её уже нет","no longer there"):T("не получилось","did not work")));e.Sev=result=="ok"||result=="gone"?0:1;}
            else if(k=="start"||k=="stop"){e.Title=k=="start"?T("MemGuard запущен","MemGuard started"):T("MemGuard остановлен","MemGuard stopped");}else if(k=="driver"||k=="driver_reset"){e.Kind="driver";e.Sev=1;e.Title=T("Событие драйвера","Driver event");}else if(k=="update"||k=="windows_update"){e.Kind="update";e.Title=T("Обновление","Update");}else if(k=="err"){e.Sev=1;e.Title=T("Ошибка наблюдения","Monitoring error");e.Detail=TimelineLogs.Str(d,"where")+" · "+TimelineLogs.Str(d,"type");}else if(k=="intent"||k=="unfinished"){e.Kind=k;e.Sev=k=="unfinished"?1:0;e.Title=k=="intent"?T("Действие начато","Action started"):T("Результат действия неизвестен","Action outcome unknown");}else if(k.Length==0 && TimelineLogs.Str(d,"done_utc").Length>0){e.Kind="purge";e.Title=T("Результат очистки кэша","Cache cleanup result");e.Sev=TimelineLogs.Num(d,"status")==0?0:1;}else return null;e.Title=TimelineLogs.Clean(e.Title);e.Detail=TimelineLogs.Clean(e.Detail);return e;}

        // Проверяет фактический контракт producer-формата update-error:
        // пустая причина/msg, ограниченная TimelineLogs.Clean детальная строка,
        // активная версия и отсутствие модификации журнала исследуемым чтением.
        internal static int CheckUpdateEvents(TextWriter output,string scratch){
            try{
                // A new GUID-named directory keeps separate runs from sharing a journal.
                string dir=Path.Combine(scratch,"update-event-"+Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                var at=DateTime.UtcNow;
                var version="0.26.0";
                // The message contains a CRLF and is longer than 240 characters, so Clean must
                // both flatten it and cut it to exactly 240.
                var error="fixture: directory unavailable\r\n"+new string('x',300);
                Func<string,string,string> line=(kind,message)=>"{\"t\":"+Json.T(at)+",\"k\":\"ev\",\"ev\":"+Json.S(kind)+",\"version\":"+Json.S(version)+",\"msg\":"+Json.S(message)+"}\n";
                string path=Path.Combine(dir,"memguard-"+at.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)+".jsonl");
                // Three lines go into one day file: one success, one long error and one error with
                // an empty message.
                File.WriteAllText(path,line("update-applied","fixture: confirmed healthy")+line("update-error",error)+line("update-error",""),new UTF8Encoding(false));
                // Bytes and write time are taken before reading, so the final check can show that
                // Load left the journal unchanged.
                byte[] before=File.ReadAllBytes(path);
                DateTime lastWrite=File.GetLastWriteTimeUtc(path);
                // Both languages run against the same file; the delegate fixes the language that T
                // uses.
                foreach(bool en in new[]{false,true}){
                    var rows=new TimelineModule(()=>en).Load(dir,at.AddSeconds(-1),at.AddSeconds(1),10);
                    // Exactly three rows are expected, so a partial-journal marker row from Load
                    // would also fail this check.
                    if(rows.Count!=3 || rows.Any(x=>x.Kind!="update"))throw new InvalidOperationException("actual ev format became alarm or disappeared");
                    var ok=rows.Single(x=>x.Sev==0);
                    if(ok.Title!=(en?"Update confirmed: version ":"Обновление подтверждено: версия ")+version || ok.Detail!="fixture: confirmed healthy")throw new InvalidOperationException("successful update mislabeled");
                    var errors=rows.Where(x=>x.Sev==1).ToList();
                    // Error titles carry no version; one error must show the cleaned 240-character
                    // message and the other the default reason.
                    if(errors.Count!=2 || errors.Any(x=>x.Title!=(en?"Update error":"Обновление: ошибка")) || !errors.Any(x=>x.Detail==TimelineLogs.Clean(error) && x.Detail.Length==240) || !errors.Any(x=>x.Detail==(en?"Reason was not recorded.":"Причина не записана.")) || rows.Any(x=>x.Detail.Contains("\r")||x.Detail.Contains("\n")))throw new InvalidOperationException("error reason lost, unbounded or missing");
                }
                if(Directory.GetFiles(dir).Length!=1 || !before.SequenceEqual(File.ReadAllBytes(path)) || lastWrite!=File.GetLastWriteTimeUtc(path))throw new InvalidOperationException("reader wrote or changed journal");
                output.WriteLine("PASS timeline-confirm-update-producer-format RU/EN, version, empty reason, bounded msg, unchanged journal");
                return 0;
            }catch(Exception ex){output.WriteLine("FAIL timeline-confirm-update-producer-format: "+ex.Message);return 1;}
        }
        public List<TimelineEvent> Load(string logDir,DateTime fromUtc,DateTime toUtc,int max){
            // Any exception becomes a single bilingual marker stamped at toUtc with severity 1, or
            // an empty list when max is not positive.
            try{return LoadCore(logDir,fromUtc,toUtc,max);}catch{return max<=0?new List<TimelineEvent>():new List<TimelineEvent>{new TimelineEvent{AtUtc=toUtc,Kind="unknown",Sev=1,Title="Журнал недоступен / Log unavailable",Detail="Данные не подтверждены / Data not confirmed"}};}
        }
        private List<TimelineEvent> LoadCore(string logDir,DateTime fromUtc,DateTime toUtc,int max){
            // max is capped at 1000.
            if(max<=0)return new List<TimelineEvent>();max=Math.Min(max,1000);bool partial;
            // Events are sorted newest first, so when there are more than max events the oldest
            // are dropped.
            var raw=TimelineLogs.Read(logDir,fromUtc,toUtc,out partial,"events").Select(Event).Where(x=>x!=null).OrderByDescending(x=>x.AtUtc).Take(max).ToList();
            // When Read reports partial, a marker stamped at the window end is added, first
            // freeing one slot if the list is full. For example, max 5 with 5 events keeps the
            // newest 4 plus the marker.
            if(partial){if(raw.Count==max)raw.RemoveAt(raw.Count-1);raw.Add(new TimelineEvent{AtUtc=TimelineLogs.Utc(toUtc),Kind="unknown",Sev=1,Title=T("Показана часть журнала","Partial journal shown"),Detail=T("Есть пропуск, повреждённая строка, ограничение чтения или отказ доступа. Начало большого файла может не попасть в выборку.","Gap, malformed record, read limit or access failure. The beginning of a large file may be outside this selection.")});}
            // Re-sorting moves the marker ahead of every event stamped before the window end; Take
            // keeps the count within max.
            return raw.OrderByDescending(x=>x.AtUtc).Take(max).ToList();
        }
        /// <summary>
        /// Any exception gives Known=false with a NaN commit percent.
        /// </summary>
        public TimelineMoment MomentAt(string logDir,DateTime atUtc){try{return MomentCore(logDir,atUtc);}catch{return new TimelineMoment{AtUtc=atUtc,Known=false,CommitPct=double.NaN,Summary="Данные момента недоступны / Moment unavailable"};}}
        private TimelineMoment MomentCore(string logDir,DateTime atUtc){
            // Reads rows of every kind from the two minutes up to the moment; near
            // DateTime.MinValue the window starts at MinValue instead of underflowing.
            atUtc=TimelineLogs.Utc(atUtc);bool partial;var rows=TimelineLogs.Read(logDir,atUtc.Ticks>=TimeSpan.FromMinutes(2).Ticks?atUtc.AddMinutes(-2):DateTime.MinValue,atUtc,out partial);
            var m=new TimelineMoment{AtUtc=atUtc,CommitPct=double.NaN,Summary=T("Рядом нет достоверного замера.","No reliable nearby sample.")};
            // Rows are in time order, so LastOrDefault picks the newest s row no more than 30 s
            // old whose p is a number of at least 0.
            var s=rows.LastOrDefault(x=>x.Kind=="s" && (atUtc-x.At).TotalSeconds<=30 && !double.IsNaN(TimelineLogs.Num(x.Data,"p")) && TimelineLogs.Num(x.Data,"p")>=0);
            // The age is rounded to whole seconds; for example, a sample taken 12.4 s earlier
            // gives "12 s before the event."
            if(s!=null){m.Known=true;m.SampleUtc=s.At;m.CommitPct=TimelineLogs.Num(s.Data,"p");m.Summary=T("Замер за ","Sample age: ")+Math.Round((atUtc-s.At).TotalSeconds).ToString(CultureInfo.InvariantCulture)+T(" с до события."," s before the event.");}
            // Uses the newest top row within 90 s. Each fam entry must be an array of name, size
            // in GiB between 0 and 1000000, and a non-negative count; other entries are skipped,
            // and at most 20 families are kept. The else branch adds its note only when there is
            // no top row at all, not when the fam list is missing.
            var top=rows.LastOrDefault(x=>x.Kind=="top" && (atUtc-x.At).TotalSeconds<=90);object obj;object[] fam;if(top!=null && top.Data.TryGetValue("fam",out obj) && obj is System.Collections.IEnumerable)foreach(var item in (System.Collections.IEnumerable)obj){fam=item as object[];double gb;int count;if(fam!=null && fam.Length>=3 && fam[0] is string && double.TryParse(Convert.ToString(fam[1],CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture,out gb) && !double.IsNaN(gb) && !double.IsInfinity(gb) && gb>=0 && gb<=1000000 && int.TryParse(Convert.ToString(fam[2],CultureInfo.InvariantCulture),out count) && count>=0){m.Families.Add(new FamilyRow{Name=TimelineLogs.Clean((string)fam[0]),Bytes=(ulong)(gb*Probe.GiB),Count=count});if(m.Families.Count==20)break;}}
            else if(top==null)m.Summary+=T(" Состав программ не записан рядом."," No nearby application breakdown.");
            // The incomplete-log note is added after any sample or breakdown text, so it always
            // ends the summary.
            if(partial)m.Summary+=T(" Журнал неполный."," Log is incomplete.");
            return m;
        }
    }
}
