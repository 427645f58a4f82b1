/*
 * Holds one stored install intent both as a parsed dictionary and as the exact JSON text it came
 * from. Parse accepts only strictly shaped text: UniqueMembers rejects duplicate keys and the
 * lenient syntax, StateRange locates the top-level state value, and then each field is checked for
 * format. WithState changes only the state by splicing a new string into the stored text at that
 * range, so every other byte stays as stored. Create builds a fresh pending intent whose issue
 * time round-trips through the same format that Parse reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace CynoRen.MemGuard
{
    /// <summary>
    /// Settings-owned authority for scheduled-cleanup installation.
    /// </summary>
    internal sealed class PurgeInstallIntent
    {
        public const string Key="PurgeInstallIntentV1";
        /// <summary>
        /// Six fractional digits keep microseconds; ticks finer than that are dropped when the time
        /// is formatted.
        /// </summary>
        private const string TimeFormat="yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'";
        private readonly Dictionary<string,object> data;
        /// <summary>
        /// Null for intents from Create, so Json serializes data instead.
        /// </summary>
        private readonly string originalJson;
        public string Id{get{return(string)data["intent_id"];}}
        public string State{get{return(string)data["state"];}}
        public string TargetVersion{get{return(string)data["target_version"];}}
        public string ExeSha256{get{return(string)data["target_exe_sha256"];}}
        public DateTime IssuedUtc{get;private set;}
        public bool Unresolved{get{return State=="pending" || State=="unknown";}}
        public bool SameIdentity(PurgeInstallIntent other)
        {
            // Identity ignores state, so a pending intent and its unknown or not_started rewrite
            // compare equal.
            return other!=null&&Id==other.Id&&IssuedUtc==other.IssuedUtc&&TargetVersion==other.TargetVersion&&ExeSha256==other.ExeSha256;
        }
        private PurgeInstallIntent(Dictionary<string,object>data,DateTime issued,string originalJson)
        {this.data=data;this.IssuedUtc=issued;this.originalJson=originalJson;}
        public static PurgeInstallIntent Create(string version,string hash,DateTime now)
        {
            if(now.Kind!=DateTimeKind.Utc||!Hash(hash)||string.IsNullOrEmpty(version))throw new ArgumentException("Invalid cleanup intent target");
            // IssuedUtc is parsed back from the formatted text, so 12:00:00.1234567 becomes
            // 12:00:00.123456. It then equals what Parse reads later, and SameIdentity holds
            // across a save and reload.
            string issued=now.ToString(TimeFormat,CultureInfo.InvariantCulture);
            return new PurgeInstallIntent(new Dictionary<string,object>{
                {"schema",1},{"intent_id",Guid.NewGuid().ToString("D")},{"issued_utc",issued},
                {"target_version",version},{"target_exe_sha256",hash},{"state","pending"}
            },DateTime.ParseExact(issued,TimeFormat,CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal),null);
        }
        public PurgeInstallIntent WithState(string state)
        {
            var copy=new Dictionary<string,object>(data,StringComparer.Ordinal);
            copy["state"]=state;
            // The replacement is serialized, so quotes or backslashes in the new state are
            // escaped.
            string source=Json(),replacement=new JavaScriptSerializer().Serialize(state);
            int valueStart,valueEnd;if(!StateRange(source,out valueStart,out valueEnd))throw new FormatException("Missing intent state");
            // For example, {"state":"pending"} with the range covering "pending" becomes
            // {"state":"unknown"}, and the other members are untouched.
            string patched=source.Substring(0,valueStart)+replacement+source.Substring(valueEnd);
            return new PurgeInstallIntent(copy,IssuedUtc,patched);
        }
        public string Json(){return originalJson??new JavaScriptSerializer().Serialize(data);}
        public static PurgeInstallIntent Parse(string json)
        {
            try{
                int valueStart,valueEnd;
                // The structural checks run on the raw text because the deserialized dictionary no
                // longer shows duplicate keys or where state sits.
                if(!UniqueMembers(json)||!StateRange(json,out valueStart,out valueEnd))return null;
                var serializer=new JavaScriptSerializer();
                var d=serializer.DeserializeObject(json) as Dictionary<string,object>;
                object schema;if(d==null||!d.TryGetValue("schema",out schema)||!(schema is int)||(int)schema!=1)return null;
                string id=Text(d,"intent_id"),issuedText=Text(d,"issued_utc"),target=Text(d,"target_version"),hash=Text(d,"target_exe_sha256"),state=Text(d,"state");
                Guid guid;DateTime issued;
                // The id must be a GUID written exactly as ToString("D") writes it, so an
                // uppercase id fails. The target must be non-blank with no surrounding whitespace,
                // and the hash must be 64 lowercase hex digits.
                if(!Guid.TryParseExact(id,"D",out guid)||guid.ToString("D")!=id||
                    !DateTime.TryParseExact(issuedText,TimeFormat,CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out issued)||
                    string.IsNullOrWhiteSpace(target)||target!=target.Trim()||!Hash(hash)||
                    (state!="pending"&&state!="unknown"&&state!="confirmed"&&
                     state!="interrupted_after_reboot"&&state!="not_started"))return null;
                return new PurgeInstallIntent(d,issued,json);
            }catch(Exception){return null;}
        }
        /// <summary>
        /// Missing keys and non-string values both give null, which the checks in Parse then
        /// reject.
        /// </summary>
        private static string Text(Dictionary<string,object>d,string key){object v;return d.TryGetValue(key,out v)?v as string:null;}
        internal static bool Hash(string s){return s!=null&&s.Length==64&&s.All(c=>(c>='0'&&c<='9')||(c>='a'&&c<='f'));}
        /// <summary>Normalizes a version string by dropping a zero revision; unparsable text is
        /// returned unchanged.</summary>
        internal static string VersionOf(string text)
        {Version v;if(!Version.TryParse(text,out v))return text;return v.Revision!=0||v.Build<0?v.ToString():v.ToString(3);}
        // Scans only the top-level member; unexpected nested state cannot displace identity.
        private static bool StateRange(string json,out int start,out int end)
        {
            // depth counts the braces and brackets opened outside strings; 1 means directly inside
            // the outermost object.
            start=end=0;int depth=0;
            for(int i=0;i<json.Length;i++){
                char c=json[i];
                if(c=='{'||c=='[')depth++;
                else if(c=='}'||c==']')depth--;
                else if(c=='"'){
                    // Each string is skipped whole so braces inside it leave depth unchanged; an
                    // unterminated string fails.
                    int key=i;i=StringEnd(json,i);if(i>=json.Length)return false;
                    int colon=i+1;while(colon<json.Length&&char.IsWhiteSpace(json[colon]))colon++;
                    // Only a string followed by a colon at depth 1 is a top-level key. The key is
                    // decoded first, so an escaped spelling of state also matches.
                    if(depth==1&&colon<json.Length&&json[colon]==':'&&
                        (new JavaScriptSerializer().Deserialize<string>(json.Substring(key,i-key+1))=="state")){
                        colon++;while(colon<json.Length&&char.IsWhiteSpace(json[colon]))colon++;
                        if(colon>=json.Length||json[colon]!='"')return false;
                        // start is the opening quote and end is one past the closing quote, so the
                        // range includes both quotes; a value that is not a string failed just
                        // above.
                        start=colon;end=StringEnd(json,colon)+1;return end<=json.Length;
                    }
                }
            }
            return false;
        }
        private static int StringEnd(string json,int start)
        {
            // A backslash skips the next character, so an escaped quote does not end the string;
            // json.Length signals no closing quote.
            for(int i=start+1;i<json.Length;i++){if(json[i]=='\\')i++;else if(json[i]=='"')return i;}
            return json.Length;
        }
        private static bool UniqueMembers(string json)
        {
            if(string.IsNullOrWhiteSpace(json))return false;
            // Holds one key set per open object and a null entry per open array, so duplicates are
            // checked per object.
            var members=new Stack<HashSet<string>>();
            for(int i=0;i<json.Length;i++){
                char c=json[i];
                // JavaScriptSerializer also accepts single-quoted strings and comments; reject them.
                if(c=='\''||c=='/')return false;
                if(c=='{'){
                    int k=i+1;while(k<json.Length&&char.IsWhiteSpace(json[k]))k++;
                    // An object must open with a key or close at once.
                    if(k>=json.Length||(json[k]!='"'&&json[k]!='}'))return false;
                    members.Push(new HashSet<string>(StringComparer.Ordinal));
                }else if(c=='[') members.Push(null);
                else if(c=='}'||c==']'){if(members.Count==0)return false;members.Pop();}
                else if(c==','){
                    int k=i+1;while(k<json.Length&&char.IsWhiteSpace(json[k]))k++;
                    // Rejects trailing commas, and inside an object a comma must be followed by a
                    // key.
                    if(k>=json.Length||json[k]=='}'||json[k]==']'||(members.Count!=0&&members.Peek()!=null&&json[k]!='"'))return false;
                }else if(c=='"'){
                    int start=i;i++;for(;i<json.Length;i++){if(json[i]=='\\')i++;else if(json[i]=='"')break;}
                    if(i>=json.Length)return false;
                    int k=i+1;while(k<json.Length&&char.IsWhiteSpace(json[k]))k++;
                    if(k<json.Length&&json[k]==':'){
                        if(members.Count==0||members.Peek()==null)return false;
                        string key=new JavaScriptSerializer().Deserialize<string>(json.Substring(start,i-start+1));
                        // Keys are compared after decoding, so a duplicate spelled with an escape
                        // is still caught.
                        if(!members.Peek().Add(key))return false;
                    }
                }
            }
            // Any object or array left open fails.
            return members.Count==0;
        }
    }
}
