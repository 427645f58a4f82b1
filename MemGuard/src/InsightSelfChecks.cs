/*
 * Exercises InsightCore's Why, Health and Trend on synthetic datum series, and the Insight adapter
 * on fabricated snapshots, live readings, journal lines and JSONL files. Each outcome goes to the
 * caller's check callback as a label and a pass flag. Every timestamp is an offset from one fixed
 * UTC instant, which is also passed as the clock, so results do not depend on the wall clock. Run
 * works in memory only, while RunIO writes files under a scratch directory. Order matters inside
 * Run: the memory series is switched to incomplete share maps partway through, and gap holds the
 * same datum objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoRen.MemGuard {
    static class InsightSelfChecks {
        /// <summary>
        /// Fixed instant that every fixture time is derived from, so repeated runs see identical
        /// windows.
        /// </summary>
        static readonly DateTime Now = new DateTime(2026,11,1,12,0,0, DateTimeKind.Utc);

        /// <summary>
        /// Builds 91 points ten seconds apart: i=0 lands at Now−900 s and i=90 exactly at Now, so
        /// 15 minutes end at the clock. Each point has the same pressure, Load .9 and a complete
        /// share map. A null family records no share, which leaves the map complete but empty.
        /// </summary>
        static List<InsightDatum> Series(string resource, double pressure, string family, double share) {
            var x = new List<InsightDatum>();
            for (int i = 0; i <= 90; i++) {
                var d = new InsightDatum { Utc = Now.AddSeconds(-900 + i * 10), Resource = resource, Pressure = pressure, Load = .9, SharesComplete = true };
                if (family != null) d.Shares[family] = share;
                x.Add(d);
            }
            return x;
        }

        public static void Run(Action<string,bool> check) {
            var empty = InsightCore.Why(new InsightDatum[0], Now);
            check("Insight: пустое не становится спокойствием", !empty.Calm && empty.Top == null && !InsightCore.Health(new InsightDatum[0], Now).Known);

            var all = new List<InsightDatum>();
            // All four resources at zero pressure, each with a small share, are needed before calm
            // can be reported.
            foreach (var r in new[] { "memory", "cpu", "disk", "gpu" }) all.AddRange(Series(r, 0, "A", .2));
            check("Insight: спокойствие требует все четыре ресурса", InsightCore.Why(all, Now).Calm);
            check("Insight: известная норма даёт сумму 100", InsightCore.Health(all, Now).Known && InsightCore.Health(all, Now).Score == 100);

            // Full pressure with family A at .8. The top result is kept in won as the baseline for
            // the duplicate check.
            var memory = Series("memory", 1, "A", .8);
            var won = InsightCore.Why(memory, Now).Top;
            check("Insight: устойчивый измеренный вклад", won != null && won.Family == "A" && Math.Abs(won.Share - .8) < 1e-9 && won.Confidence > .99);
            // The family takes the whole share but pressure is zero, so no culprit is expected.
            check("Insight: большая семья без давления не виновник", InsightCore.Why(Series("memory", 0, "A", 1), Now).Top == null);

            // Keeping only the last 120 s leaves i=78..90, which is 13 points over two minutes,
            // too short to yield a window.
            var syntheticRecord = memory.Where(x => x.Utc >= Now.AddSeconds(-120)).ToList();
            check("Insight: короткий прогрев не выдаёт окно", InsightCore.Why(syntheticRecord, Now).Top == null);
            // Each datum is shifted an hour back with a copied share dictionary, so the whole
            // series falls before the recent window; SharesComplete is not carried over.
            var old = memory.Select(x => new InsightDatum { Utc = x.Utc.AddHours(-1), Resource = x.Resource, Load = x.Load, Pressure = x.Pressure, Shares = new Dictionary<string,double>(x.Shares) }).ToList();
            check("Insight: старая тревога не стала здоровьем", !InsightCore.Health(old, Now).Known && !InsightCore.Why(old, Now).Calm);

            // The same objects are appended twice: 182 entries over 91 distinct timestamps, and
            // confidence must still equal won's.
            var dup = new List<InsightDatum>(memory); dup.AddRange(memory);
            check("Insight: дубликаты не повышают уверенность", Math.Abs(InsightCore.Why(dup, Now).Top.Confidence - won.Confidence) < 1e-9);
            var conflict = new List<InsightDatum>(memory);
            // A second memory datum at Now with zero pressure and low load contradicts the pressed
            // point at the same timestamp.
            conflict.Add(new InsightDatum { Utc = Now, Resource = "memory", Load = .1, Pressure = 0, SharesComplete = true });
            check("Insight: противоречивый дубль не даёт свежую норму", !InsightCore.Why(conflict, Now).Calm);

            var nan = Series("memory", 1, "A", Double.NaN);
            check("Insight: NaN не становится нулевой нагрузкой", InsightCore.Why(nan, Now).Top == null && !InsightCore.Health(nan, Now).Known);
            var more = Series("cpu", 1, "A", .8);
            // Shares A .8 and B .8 add up to 1.6, more than the whole, so the attribution must be
            // rejected.
            foreach (var d in more) d.Shares["B"] = .8;
            check("Insight: вклад сверх знаменателя отвергнут", InsightCore.Why(more, Now).Top == null);
            // Every 20th point keeps i=0,20,40,60,80: five points 200 s apart, the last at Now−100
            // s.
            var gap = memory.Where((_, i) => i % 20 == 0).ToList();
            check("Insight: через длинный пропуск значение не тянется", InsightCore.Why(gap, Now).Top == null);

            // A disk series without shares must give a culprit with an empty family, confidence at
            // most .5 and evidence text saying it was not measured.
            var diskFamily = InsightCore.Why(Series("disk", 1, null, 0), Now).Top;
            check("Insight: у диска не выдуман процесс", diskFamily != null && diskFamily.Family == "" && diskFamily.Confidence <= .5 && diskFamily.Evidence.Contains("не измерен"));
            // Only cpu is present at half pressure, so the score is known but backed by one of
            // four parts.
            var partial = InsightCore.Health(Series("cpu", .5, "A", .2), Now);
            check("Insight: неполный балл честно подписан", partial.Known && partial.Parts.Count(x => x.Known) == 1 && partial.Raise.Contains("1 из 4"));
            // DateTime.MinValue as the clock must close both Health and calm.
            check("Insight: неизвестные часы закрывают вывод", !InsightCore.Health(all, DateTime.MinValue).Known && !InsightCore.Why(all, DateTime.MinValue).Calm);
            var future = Series("cpu", 1, "A", .2);
            // Every point is moved one minute past the clock.
            foreach (var d in future) d.Utc = Now.AddMinutes(1);
            check("Insight: будущие точки не дают уверенность", InsightCore.Why(future, Now).Top == null);
            // Trend for a family absent from complete maps should give known zeros rather than
            // gaps.
            var trace = InsightCore.Trend(memory, "memory", "missing", Now);
            check("Insight: полная карта даёт настоящий ноль", trace.Count > 0 && trace.All(x => x.Known && x.Share == 0));
            // This mutates the shared datums. Gap was selected from memory and holds the same
            // references, so its points also have incomplete maps from here on.
            foreach (var d in memory) d.SharesComplete = false;
            trace = InsightCore.Trend(memory, "memory", "missing", Now);
            check("Insight: неполная карта даёт разрыв, не ноль", trace.All(x => !x.Known));
            // Count and share are recorded before calling Why and Health, to show the calls leave
            // their input unchanged.
            var before = memory.Count;
            var share = memory[0].Shares["A"];
            InsightCore.Why(memory, Now); InsightCore.Health(memory, Now);
            check("Insight: входные точки не изменены", memory.Count == before && memory[0].Shares["A"] == share);

            // Calm cpu, disk and gpu, a pressed memory series, and a memory datum at Now with
            // nothing known. Losing the latest memory reading must not turn recent pressure into
            // health.
            var stale = all.Where(x => x.Resource != "memory").ToList();
            stale.AddRange(Series("memory", 1, "A", .8));
            stale.Add(new InsightDatum { Utc = Now, Resource = "memory", Known = false, PressureKnown = false });
            check("Insight: потеря данных не снимает недавнюю тревогу", !InsightCore.Health(stale, Now).Known);
            // The disk load is .2 throughout, plus one peak point an hour earlier inserted first;
            // the expected share of .2 shows the peak is ignored.
            var old3 = Series("disk", 1, null, 0);
            foreach (var d in old3) d.Load = .2;
            old3.Insert(0, new InsightDatum { Utc = Now.AddHours(-1), Resource = "disk", Load = 1, Pressure = 1 });
            check("Insight: старый пик вне окна не меняет долю диска", Math.Abs(InsightCore.Why(old3, Now).Top.Share - .2) < 1e-9);
            check("Insight: график разрывается на длинном пропуске", InsightCore.Trend(gap, "memory", "A", Now).Any(x => !x.Known));
            var full = InsightCore.Why(Series("memory", 1, "A", .8), Now);
            check("Insight: контракт явно помечает неполный вывод", full.Known && full.Partial && full.Reason.Contains("1 из 4"));
            // At the top of the DateTime range the check expects an unknown result rather than an
            // exception.
            check("Insight: край диапазона часов не вызывает исключение", !InsightCore.Why(all, DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc)).Known);
            // Gpu-only series at pressure 0 and 1. Parts[3] is the part read for gpu here: 25
            // points when calm and 0 under full pressure, while Score spans 100 to 0.
            var calm = InsightCore.Health(Series("gpu", 0, "A", .2), Now); var pressed = InsightCore.Health(Series("gpu", 1, "A", .2), Now);
            check("Insight: балл монотонен по давлению и ограничен", calm.Score == 100 && pressed.Score == 0 && calm.Parts[3].Points == 25 && pressed.Parts[3].Points == 0);
            RunAdapters(check);
        }

        /// <summary>
        /// One family with process 123 created two hours before Now, and a sample with commit 9
        /// against a limit of 10 GiB at 90 percent.
        /// </summary>
        static Snapshot FakeMemory(DateTime at) {
            var rows = new FamilyReport();
            rows.Rows.Add(new FamilyRow { Name = "Fixture", Bytes = 7730941132, Count = 1 });
            rows.All.Add(new ProcInfo { Pid = 123, Family = "Fixture", Created = Now.AddHours(-2).ToFileTimeUtc(), Cpu = 100000000 });
            return new Snapshot { At = at, S = new Sample { Utc = at, CommitGiB = 9.0, LimitGiB = 10.0, Pct = 90, AvailGiB = 8, TotalGiB = 16 }, R = rows };
        }
        /// <summary>
        /// Live reading at the given time, with Fresh.ActiveSince an hour earlier and Fresh.Ok
        /// called for five keys. There is one half-free disk and one gpu keyed "test" on luid
        /// "adapter-test", which the GPU process checks either match or miss.
        /// </summary>
        static MonitorReading FakeLive(DateTime at) {
            var live = new MonitorReading { Utc = at, Threads = 4, CpuPct = 30, CpuTempC = 50, DiskBusyMax = 10 };
            live.Fresh.ActiveSince = at.AddHours(-1);
            foreach (var key in new[] { "cpu","cputemp","diskact","diskspace","gpu:test" }) live.Fresh.Ok(key, key == "diskspace" ? 10 : 2, at);
            live.Disks.Add(new DiskReading { FreeGiB = 100, TotalGiB = 200 });
            live.Gpus.Add(new GpuReading { Key = "test", Luid = "adapter-test", LoadPct = 20, TempC = 40 });
            return live;
        }
        /// <summary>
        /// Severity −1 gives no health data (unreadable), 2 sets the critical warning, and 1 raises
        /// the temperature from 40 to 75. Spare stays far above its threshold.
        /// </summary>
        static PhysicalDiskHealth SmartDisk(string key, int severity, bool carried) {
            return new PhysicalDiskHealth { Key = key, Carried = carried, Health = severity < 0 ? null :
                new NvmeHealth { CriticalWarning = severity == 2 ? 1 : 0, TempC = severity == 1 ? 75 : 40, SparePct = 100, SpareThresholdPct = 10 } };
        }
        /// <summary>
        /// Only disks that are not carried and have readable health get a "health:" freshness
        /// entry.
        /// </summary>
        static MonitorReading SmartLive(DateTime at, params PhysicalDiskHealth[] disks) {
            var live = FakeLive(at); live.Health = new DiskHealthReport { Utc = at };
            foreach (var d in disks) { live.Health.Disks.Add(d);
                if (!d.Carried && d.Health != null) live.Fresh.Ok("health:" + d.Key, 60, at); }
            return live;
        }
        /// <summary>
        /// Scores a live reading with no snapshot, an empty log path and the clock set to the
        /// reading's time.
        /// </summary>
        static HealthScore SmartScore(MonitorReading live) { return new Insight().Health(null, live, "", live.Utc); }
        static void RunSmartAggregation(Action<string,bool> check) {
            // The same two disks in both orders: the disk part, Parts[2], must be 0 each time and
            // the totals equal.
            var criticalFirst = SmartScore(SmartLive(Now, SmartDisk("critical",2,false), SmartDisk("warning",1,false)));
            var warningFirst = SmartScore(SmartLive(Now, SmartDisk("warning",1,false), SmartDisk("critical",2,false)));
            check("Insight SMART: критическое не зависит от двух порядков дисков",
                criticalFirst.Known && warningFirst.Known && criticalFirst.Parts[2].Known && warningFirst.Parts[2].Known &&
                criticalFirst.Parts[2].Points==0 && warningFirst.Parts[2].Points==0 && criticalFirst.Score==warningFirst.Score);
            var unreadable = SmartScore(SmartLive(Now, SmartDisk("critical",2,false), SmartDisk("unreadable",-1,false)));
            check("Insight SMART: неизвестный второй диск не скрывает критическое", unreadable.Known && unreadable.Parts[2].Known && unreadable.Parts[2].Points==0);
            // After a critical disk has been observed, a reading two seconds later that only
            // carries it forward, plus a warning disk, must leave the score unknown.
            var adverse = new Insight(); adverse.Observe(null, SmartLive(Now, SmartDisk("critical",2,false)), Now);
            var unreadable2 = adverse.Health(null, SmartLive(Now.AddSeconds(2), SmartDisk("critical",2,true), SmartDisk("warning",1,false)), "", Now.AddSeconds(2));
            check("Insight SMART: нечитаемая прежняя тревога остаётся неизвестной", !unreadable2.Known);
            // A warning disk combined with 100 percent busy or 2 GiB free; the disk part must
            // still fall to 0.
            var busy = SmartLive(Now, SmartDisk("warning",1,false)); busy.DiskBusyMax=100;
            var space = SmartLive(Now, SmartDisk("warning",1,false)); space.Disks[0].FreeGiB=2;
            HealthScore busyScore=SmartScore(busy), spaceScore=SmartScore(space);
            check("Insight SMART: предупреждение не затирает худшие активность и место", busyScore.Known && spaceScore.Known && busyScore.Parts[2].Points==0 && spaceScore.Parts[2].Points==0);
        }

        static void RunAdapters(Action<string,bool> check) {
            RunSmartAggregation(check);
            var empty=new Insight(); check("Insight adapter: пустые входы безопасны", !empty.Why(null,null,"",Now).Known && !empty.Health(null,null,"",Now).Known);
            // WarnPct above CritPct inverts the thresholds; Health must return unknown rather than
            // throw.
            var badConfig=new Config{WarnPct=90,CritPct=80}; var badInsight=new Insight(badConfig);
            check("Insight adapter: плохие пороги не бросают исключение", !badInsight.Health(FakeMemory(Now),FakeLive(Now),"",Now).Known);
            // Cpu load is unknown (NaN) but pressure is 1: the cpu part is known at 0 points, yet
            // no culprit may be named.
            var softwareOnly=new InsightDatum{Utc=Now,Resource="cpu",LoadKnown=false,Load=Double.NaN,Pressure=1};
            var hot=InsightCore.Health(new[]{softwareOnly},Now);
            check("Insight adapter: температура без нагрузки не сочиняет ноль", hot.Known && hot.Parts[1].Known && hot.Parts[1].Points==0 &&
                InsightCore.Why(new[]{softwareOnly},Now).Top==null);

            // Three journal kinds share one timestamp. The expected share .8 equals the fam value
            // 7.2 over the c value 9 of the s record, and two datums are expected.
            string memory = "{\"t\":"+Json.T(Now)+",\"k\":\"s\",\"c\":9,\"l\":10,\"a\":8}";
            string top = "{\"t\":"+Json.T(Now)+",\"k\":\"top\",\"fam\":[[\"Fixture\",7.2,1]]}";
            string temp = "{\"t\":"+Json.T(Now)+",\"k\":\"tmp\",\"cpu\":[[\"Fixture\",90]],\"cpu_c\":60,\"thermal\":0}";
            string reason;
            var parsed = Insight.ParseJournal(new[] { memory, top, temp }, Now, 85, 92, 3, out reason);
            check("Insight adapter: действительный формат s top tmp читается", reason.Length == 0 && parsed.Count == 2 &&
                Math.Abs(parsed.First(x=>x.Resource=="memory").Shares["Fixture"] - .8) < 1e-9);
            // Quoting 7.2 turns it into a JSON string.
            var badNumber=Insight.ParseJournal(new[]{memory,top.Replace("7.2","\"7.2\"")},Now,85,92,3,out reason);
            check("Insight adapter: строка вместо числа не принимается", reason.Length>0 && !badNumber.Any(x=>x.Known));
            // Two s records at one timestamp with c 9 and 8; the result is discarded and only the
            // reason is checked.
            Insight.ParseJournal(new[]{memory,memory.Replace("\"c\":9","\"c\":8"),top},Now,85,92,3,out reason);
            check("Insight adapter: конфликт одного времени не последний победил", reason.Length>0);

            // A single Observe call; later calls with null inputs answer from this stored
            // observation.
            var first=new Insight(); first.Observe(FakeMemory(Now),FakeLive(Now),Now);
            // Clearing the returned Parts must not shrink what the next call returns.
            var copied=first.Health(null,null,"",Now); copied.Parts.Clear(); check("Insight adapter: наружу выдаются копии", first.Health(null,null,"",Now).Parts.Count==4);
            // The live reading is one minute older than the snapshot and shows CPU at 95 °C.
            var staleLive=FakeLive(Now.AddMinutes(-1)); staleLive.CpuTempC=95;
            var stale=new Insight(); stale.Observe(FakeMemory(Now),staleLive,Now);
            check("Insight adapter: старая тревога не скрыта здоровой памятью", !stale.Health(null,null,"",Now).Known);
            // A UNC path; the expected result is unknown with a reason.
            var unreachable=new Insight(); var missing=unreachable.Why(FakeMemory(Now),FakeLive(Now),@"\\unreachable-test\logs",Now);
            check("Insight adapter: сетевой журнал не открывается", !missing.Known && missing.Reason.Length>0);
            // The UI culture is switched to en-US and restored in finally, so later checks run
            // under the original culture.
            var prior=System.Globalization.CultureInfo.CurrentUICulture;
            try{ System.Globalization.CultureInfo.CurrentUICulture=System.Globalization.CultureInfo.GetCultureInfo("en-US");
                var score=first.Health(FakeMemory(Now),FakeLive(Now),"",Now);
                check("Insight adapter: английские подписи без нового сбора", score.Parts[0].Name=="Memory" && score.Raise.IndexOf("измерено",StringComparison.Ordinal)<0);
            } finally{System.Globalization.CultureInfo.CurrentUICulture=prior;}

            // 91 observations over 15 minutes. Process 123's Cpu counter grows by 120000000 per
            // step, the gpu runs at 99 percent, and the process uses 80 percent on the matching
            // luid, so the gpu culprit should be Fixture with a known trend.
            var ghost=new Insight();
            for(int i=0;i<=90;i++){
                var at=Now.AddSeconds(-900+i*10);
                var rowsForFamily=FakeMemory(at); var liveForGpu=FakeLive(at);
                rowsForFamily.R.All[0].Cpu=100000000+i*120000000;
                liveForGpu.Gpus[0].LoadPct=99;
                liveForGpu.GpuProcs=new GpuProcReading{Utc=at,Ok=true};
                liveForGpu.GpuProcs.ByLuid["adapter-test"]=new Dictionary<uint,GpuProcUse>{{123,new GpuProcUse{Pid=123,Pct=80,Luid="adapter-test",Engine="3D"}}};
                ghost.Observe(rowsForFamily,liveForGpu,at);
            }
            var connected=ghost.Why(null,null,"",Now);
            check("Insight adapter: окно из существующих наблюдений даёт график", connected.Known && connected.Top!=null && connected.Top.Resource=="gpu" &&
                connected.Top.Family=="Fixture" && connected.Top.Trend.Any(x=>x.Known));
            // Ten seconds later pid 123 appears under family Recycled, created one second after
            // this observation, and must not inherit the gpu load.
            var recycledRows=FakeMemory(Now.AddSeconds(10)); recycledRows.R.All[0].Family="Recycled";
            recycledRows.R.All[0].Created=Now.AddSeconds(11).ToFileTimeUtc();
            var recycledLive=FakeLive(Now.AddSeconds(10)); recycledLive.Gpus[0].LoadPct=99;
            recycledLive.GpuProcs=new GpuProcReading{Utc=Now.AddSeconds(10),Ok=true};
            recycledLive.GpuProcs.ByLuid["adapter-test"]=new Dictionary<uint,GpuProcUse>{{123,new GpuProcUse{Pid=123,Pct=95,Luid="adapter-test"}}};
            ghost.Observe(recycledRows,recycledLive,Now.AddSeconds(10));
            var recycledReport=ghost.Why(null,null,"",Now.AddSeconds(10));
            check("Insight adapter: PID нового процесса не получает старый GPU", recycledReport.Top==null || recycledReport.Top.Family!="Recycled");
            // Process use is listed only under "another-adapter", which does not match the gpu's
            // luid, so the gpu culprit must have an empty family.
            var otherGpu=new Insight();
            for(int i=0;i<=90;i++){
                var at=Now.AddSeconds(-900+i*10);
                var rowsForFamily=FakeMemory(at); var liveForGpu=FakeLive(at);
                liveForGpu.Gpus[0].LoadPct=99;
                liveForGpu.GpuProcs=new GpuProcReading{Utc=at,Ok=true};
                liveForGpu.GpuProcs.ByLuid["another-adapter"]=new Dictionary<uint,GpuProcUse>{{123,new GpuProcUse{Pid=123,Pct=95}}};
                otherGpu.Observe(rowsForFamily,liveForGpu,at);
            }
            var foreignLoad=otherGpu.Why(null,null,"",Now);
            check("Insight adapter: процессы другой GPU не приписаны карте", foreignLoad.Top!=null && foreignLoad.Top.Resource=="gpu" && foreignLoad.Top.Family.Length==0);
            // One Snapshot object is re-observed 91 times with only its timestamps changed; no
            // culprit should come from it.
            var reusedReport=new Insight();
            var reusedRows=FakeMemory(Now.AddMinutes(-15));
            for(int i=0;i<=90;i++){ reusedRows.S.Utc=Now.AddSeconds(-900+i*10); reusedRows.At=reusedRows.S.Utc; reusedReport.Observe(reusedRows,null,reusedRows.At); }
            check("Insight adapter: переиспользованный семейный отчёт не стал историей", reusedReport.Why(null,null,"",Now).Top==null);
            // CPU load is NaN while the temperature is 95.
            var cpuTempOnly=FakeLive(Now); cpuTempOnly.CpuPct=Double.NaN; cpuTempOnly.CpuTempC=95;
            var softwareOnlyInsight=new Insight(); softwareOnlyInsight.Observe(null,cpuTempOnly,Now);
            var softwareScore=softwareOnlyInsight.Health(null,null,"",Now);
            check("Insight adapter: горячий CPU без счётчика загрузки виден", softwareScore.Parts[1].Known && softwareScore.Parts[1].Points==0);

            // Four threads each run 40 rounds of Observe, Why and Health on one Insight. Any
            // thread counts failures through Interlocked, and clearing each thread's own returned
            // collections checks that results are not shared.
            var concurrent=new Insight(); int failures=0;
            System.Threading.ThreadStart work=delegate{
                try{ for(int i=0;i<40;i++){
                    concurrent.Observe(FakeMemory(Now),FakeLive(Now),Now);
                    var snapshot=concurrent.Why(null,null,"",Now);
                    var score=concurrent.Health(null,null,"",Now);
                    if(score.Score<0 || score.Score>100 || score.Parts.Count!=4 || snapshot.Others==null)
                        System.Threading.Interlocked.Increment(ref failures);
                    score.Parts.Clear(); snapshot.Others.Clear();
                }} catch{ System.Threading.Interlocked.Increment(ref failures); }
            };
            var threads=new List<System.Threading.Thread>();
            for(int i=0;i<4;i++){ var thread=new System.Threading.Thread(work); thread.IsBackground=true; threads.Add(thread); thread.Start(); }
            // Each Join waits up to 3000 ms and a timeout counts as a failure; IsBackground keeps
            // an unfinished thread from holding the process open.
            foreach(var thread in threads) if(!thread.Join(3000)) System.Threading.Interlocked.Increment(ref failures);
            check("Insight adapter: параллельные Observe Why Health безопасны", failures==0 && concurrent.Health(null,null,"",Now).Parts.Count==4);
        }


        /// <summary>
        /// Journal files go into a fresh insight-log-&lt;guid&gt; directory under the full path of
        /// scratch, so runs do not see each other's files.
        /// </summary>
        public static void RunIO(Action<string,bool> check,string scratch){
            string root=System.IO.Path.Combine(System.IO.Path.GetFullPath(scratch),"insight-log-"+Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(root);
            var lines=new List<string>();
            // i=0..15 covers Now−15 min to Now, with three records per minute.
            for(int i=0;i<=15;i++){
                var at=Now.AddMinutes(-15+i);
                lines.Add("{\"t\":"+Json.T(at)+",\"k\":\"s\",\"c\":9,\"l\":10,\"a\":8}");
                lines.Add("{\"t\":"+Json.T(at)+",\"k\":\"top\",\"fam\":[[\"Fixture\",7.2,1]]}");
                lines.Add("{\"t\":"+Json.T(at)+",\"k\":\"tmp\",\"cpu\":[[\"Fixture\",90]],\"cpu_c\":60,\"thermal\":0}");
            }
            // The date in the file name is formatted with the invariant culture. The text is UTF-8
            // without a BOM, lines are joined by \n, and a trailing newline is added.
            string path=System.IO.Path.Combine(root,"memguard-"+Now.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture)+".jsonl");
            System.IO.File.WriteAllText(path,String.Join("\n",lines)+"\n",new System.Text.UTF8Encoding(false));
            var trusted=new Insight().Why(null,null,root,Now);
            check("Insight IO: существующий JSONL даёт окно и виновника", trusted.Known && trusted.Top!=null && trusted.Top.Resource=="memory" && trusted.Top.Family=="Fixture");
            // A lone "{" without a newline forms an unfinished last line that is treated as still
            // being written, so the result stays known.
            System.IO.File.AppendAllText(path,"{",new System.Text.UTF8Encoding(false));
            var tail=new Insight().Why(null,null,root,Now);
            check("Insight IO: дописываемый хвост не выдаётся за полный JSON", tail.Known && tail.Top!=null);
            // The newline completes the broken line, which must now make the result unknown and
            // partial, with a reason.
            System.IO.File.AppendAllText(path,"\n",new System.Text.UTF8Encoding(false));
            var corrupt=new Insight().Why(null,null,root,Now);
            check("Insight IO: ошибочная полная строка закрывает достоверность", !corrupt.Known && corrupt.Partial && corrupt.Reason.Length>0);

            string midnightRoot=System.IO.Path.Combine(root,"midnight"); System.IO.Directory.CreateDirectory(midnightRoot);
            // Five minutes after midnight UTC, so the 15-minute window starts on the previous day:
            // byDay gets two date keys and two files.
            var midnight=new DateTime(2026,11,2,0,5,0,DateTimeKind.Utc);
            var byDay=new Dictionary<DateTime,List<string>>();
            for(int i=0;i<=15;i++){
                var at=midnight.AddMinutes(-15+i);
                List<string> day; if(!byDay.TryGetValue(at.Date,out day)) byDay[at.Date]=day=new List<string>();
                day.Add("{\"t\":"+Json.T(at)+",\"k\":\"s\",\"c\":9,\"l\":10,\"a\":8}");
                day.Add("{\"t\":"+Json.T(at)+",\"k\":\"top\",\"fam\":[[\"Fixture\",7.2,1]]}");
            }
            foreach(var pair in byDay) System.IO.File.WriteAllText(System.IO.Path.Combine(midnightRoot,"memguard-"+pair.Key.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture)+".jsonl"),String.Join("\n",pair.Value)+"\n",new System.Text.UTF8Encoding(false));
            var acrossMidnight=new Insight().Why(null,null,midnightRoot,midnight);
            // A span of at least 14 minutes shows points were read from both files.
            check("Insight IO: окно через полночь читает оба дня", acrossMidnight.Known && acrossMidnight.Top!=null && (acrossMidnight.Top.ToUtc-acrossMidnight.Top.FromUtc).TotalMinutes>=14);
        }
    }
}
