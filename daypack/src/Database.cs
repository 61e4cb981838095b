/*
 * Keeps one planner payload in a single-row SQLite database, reached through the Windows
 * winsqlite3 library by P/Invoke. The constructor opens the file, checks the application id and
 * user_version, creates the schema on an empty writable file, and upgrades writable files from
 * schema 1 to 2 (adds a SHA-256 column) and from 2 to 3 (moves the payload into ordered
 * planner_part chunks). Read reassembles and verifies the payload. Write replaces it under an
 * optimistic revision check. Backup writes an entry to a new file, reopens it read-only to
 * compare, then renames it into place.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

internal sealed class Database : IDisposable {
  [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_open_v2(byte[] file,out IntPtr db,int flags,IntPtr vfs);
  [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_close_v2(IntPtr db);
  [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_busy_timeout(IntPtr db,int ms);
  [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)] static extern IntPtr sqlite3_errmsg(IntPtr db);
  [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_prepare_v2(IntPtr db,byte[] sql,int size,out IntPtr stmt,IntPtr tail);
  [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_step(IntPtr stmt);
  [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_finalize(IntPtr stmt);
  [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_bind_text(IntPtr stmt,int i,byte[] data,int size,IntPtr destructor);
  [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_bind_int64(IntPtr stmt,int i,long value);
  [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)] static extern IntPtr sqlite3_column_text(IntPtr stmt,int i);
  [DllImport("winsqlite3", CallingConvention=CallingConvention.Cdecl)] static extern int sqlite3_column_bytes(IntPtr stmt,int i);
  /// <summary>
  /// PartSize is the most UTF-16 chars stored per planner_part row, and Version is the highest
  /// user_version accepted.
  /// </summary>
  const int AppId=0x4450414B, Version=3, PartSize=32768;
  const string Row=" FROM planner WHERE id=1";
  /// <summary>
  /// Schema holds the user_version after any upgrade in the constructor, and Read uses it to choose
  /// which columns and tables to read.
  /// </summary>
  IntPtr db; readonly bool writable; internal int Schema{get;private set;}
  internal Database(string path,bool write,string role){
    writable=write;
    // Flags 6 open read-write and create the file if it is absent, while 1 opens read-only. The
    // 5000 ms busy timeout makes statements wait on another connection's lock instead of failing
    // at once.
    try{Check(sqlite3_open_v2(Utf8(path),out db,write?6:1,IntPtr.Zero));Check(sqlite3_busy_timeout(db,5000));
      string id=Scalar("PRAGMA application_id"); int v=int.Parse(Scalar("PRAGMA user_version"));
      if(write){Execute("PRAGMA synchronous=FULL");if(role=="live")Scalar("PRAGMA journal_mode=WAL");}
      // A fresh database has no application schema; initialize before reading planner.
      if(id=="0"&&v==0&&write&&Scalar("SELECT count(*) FROM sqlite_master WHERE name NOT LIKE 'sqlite_%'")=="0"){Transaction(()=>{Execute("PRAGMA application_id="+AppId);Execute("CREATE TABLE planner(id INTEGER PRIMARY KEY CHECK(id=1),payload TEXT NOT NULL,revision INTEGER NOT NULL,created TEXT NOT NULL,role TEXT NOT NULL)");Execute("PRAGMA user_version=1");});v=1;id=AppId.ToString();}
      // Versions 1 through 3 pass here. Older schemas are upgraded below only when writable, and
      // read-only opens read them with their own layout.
      if(id!=AppId.ToString()||v<1||v>Version)throw new InvalidDataException("فایل daypack نیست یا نسخهٔ آن پشتیبانی نمی‌شود.");
      // Only read-only opens run the integrity check, and these include the Inspect call that
      // verifies each backup.
      if(!write&&Scalar("PRAGMA integrity_check")!="ok")throw new InvalidDataException("فایل SQLite آسیب دیده است.");
      // The existing payload is hashed during the upgrade so that Read's hash check passes
      // afterwards.
      Schema=v;if(write&&v==1){Transaction(()=>{Execute("ALTER TABLE planner ADD COLUMN sha TEXT NOT NULL DEFAULT ''");var e=Read();if(e.Payload!=null)Execute("UPDATE planner SET sha=? WHERE id=1",Hash(e.Payload));Execute("PRAGMA user_version=2");});Schema=2;}
      // planner.payload is set to a single space because the column is NOT NULL and the text now
      // lives in planner_part.
      if(write&&Schema==2){Transaction(()=>{var e=Read();Execute("CREATE TABLE planner_part(part INTEGER PRIMARY KEY,text TEXT NOT NULL)");if(e.Payload!=null){WriteParts(e.Payload);Execute("UPDATE planner SET payload=' ' WHERE id=1");}Execute("PRAGMA user_version=3");});Schema=3;}
      // The stored role must match the caller's role. An empty database is accepted only when
      // writable, so that Write can fill it.
      var entry=Read();if((entry.Payload!=null&&Scalar("SELECT role FROM planner WHERE id=1")!=role)||(entry.Payload==null&&!write))throw new InvalidDataException("این فایل بکاپ daypack نیست.");
    }catch{Dispose();throw;}
  }
  /// <summary>
  /// The trailing NUL lets SQLite read the array as a C string, and bind_text passes Length-1 so
  /// the NUL is not bound.
  /// </summary>
  static byte[] Utf8(string value){return Encoding.UTF8.GetBytes(value+'\0');}
  /// <summary>
  /// The decoder throws on invalid UTF-8 instead of inserting replacement characters.
  /// </summary>
  static string ReadText(IntPtr ptr,int bytes){if(ptr==IntPtr.Zero)return null;var data=new byte[bytes];Marshal.Copy(ptr,data,0,bytes);return new UTF8Encoding(false,true).GetString(data);}
  void Check(int code){if(code==0)return;var ptr=db==IntPtr.Zero?IntPtr.Zero:sqlite3_errmsg(db);int length=0;if(ptr!=IntPtr.Zero)while(Marshal.ReadByte(ptr,length)!=0)length++;throw new IOException(ReadText(ptr,length)??"SQLite error "+code);}
  /// <summary>
  /// Steps once. Result 101 (no row) returns null, and 100 yields the row's columns as text.
  /// Multi-column queries must return exactly one row. Long arguments bind as int64 and all others
  /// are cast to string. A destructor of -1 makes SQLite copy the text, and the statement is
  /// finalized in every case.
  /// </summary>
  string[] Query(string sql,int cols,params object[] args){IntPtr stmt;Check(sqlite3_prepare_v2(db,Utf8(sql),-1,out stmt,IntPtr.Zero));try{for(int i=0;i<args.Length;i++){if(args[i] is long)Check(sqlite3_bind_int64(stmt,i+1,(long)args[i]));else{var text=Utf8((string)args[i]);Check(sqlite3_bind_text(stmt,i+1,text,text.Length-1,(IntPtr)(-1)));}}int step=sqlite3_step(stmt);if(step==101)return null;if(step!=100)Check(step);var result=new string[cols];for(int i=0;i<cols;i++)result[i]=ReadText(sqlite3_column_text(stmt,i),sqlite3_column_bytes(stmt,i));if(cols>1){step=sqlite3_step(stmt);if(step!=101)throw new InvalidDataException("ساختار SQLite نامعتبر است.");}return result;}finally{sqlite3_finalize(stmt);}}
  void Execute(string sql,params object[] args){Query(sql,0,args);}
  string Scalar(string sql){var row=Query(sql,1);return row==null?null:row[0];}
  /// <summary>
  /// BEGIN IMMEDIATE takes the write lock at the start, so Write's revision check and update cannot
  /// interleave with another writer. Rollback errors are swallowed so the original exception
  /// propagates.
  /// </summary>
  void Transaction(Action action){Execute("BEGIN IMMEDIATE");try{action();Execute("COMMIT");}catch{try{Execute("ROLLBACK");}catch(IOException){}throw;}}
  /// <summary>
  /// Produces 64 lowercase hex chars over the UTF-8 bytes.
  /// </summary>
  static string Hash(string value){using(var sha=SHA256.Create())return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(b=>b.ToString("x2")));}
  internal sealed class Entry{internal string Payload,Created;internal long Revision;internal int Schema;}
  internal Entry Read(){var row=Query("SELECT payload,revision,created"+(Schema>=2?",sha":"")+Row,Schema>=2?4:3);
    if(row!=null&&Schema>=3)row[0]=Scalar("SELECT group_concat(text,'') FROM (SELECT text FROM planner_part ORDER BY part)");
    // Throws if the revision is below 1, created does not parse, the payload is null, or the
    // stored sha differs from the payload's hash.
    if(row==null)return new Entry{Schema=Schema};long revision;DateTimeOffset created;if(!long.TryParse(row[1],out revision)||revision<1||!DateTimeOffset.TryParse(row[2],out created)||row[0]==null||(Schema>=2&&row[3]!=Hash(row[0])))throw new InvalidDataException("محتوای SQLite آسیب دیده است.");return new Entry{Payload=row[0],Created=row[2],Revision=revision,Schema=Schema};}
  internal long Write(string payload,long expected,string role,string stamp=null){
    // checked makes expected = long.MaxValue throw an OverflowException.
    if(!writable)throw new InvalidOperationException();long next=checked(expected+1);
    // A missing row counts as revision 0, so the first write passes 0. If 4 is stored, expected 4
    // writes 5 and returns 5, while expected 3 throws.
    Transaction(()=>{var current=Scalar("SELECT revision FROM planner WHERE id=1");if((current==null?0L:long.Parse(current))!=expected)throw new IOException("داده تغییر کرده است. برنامه را دوباره باز کنید.");
      // The default stamp is UTC in round-trip "o" format, which Read parses back.
      Execute("INSERT OR REPLACE INTO planner(id,payload,revision,created,role,sha) VALUES(1,?,?,?,?,?)"," ",next,stamp??DateTime.UtcNow.ToString("o"),role,Hash(payload));
      Execute("DELETE FROM planner_part");WriteParts(payload);});
    return next;}
  /// <summary>
  /// A chunk that would end on a high surrogate ends one char earlier, keeping the pair together. A
  /// 70000-char payload becomes parts 0 [0,32768), 1 [32768,65536) and 2 [65536,70000).
  /// </summary>
  void WriteParts(string payload){int start=0,part=0;while(start<payload.Length){int end=Math.Min(start+PartSize,payload.Length);if(end<payload.Length&&char.IsHighSurrogate(payload[end-1]))end--;Execute("INSERT INTO planner_part(part,text) VALUES(?,?)",(long)part,payload.Substring(start,end-start));start=end;part++;}}
  internal static Entry Inspect(string path){using(var source=new Database(path,false,"backup"))return source.Read();}
  internal static string Backup(string folder,Entry entry,string kind,string owner=null){
    // The name combines kind, optional owner, a UTC timestamp to the millisecond and 8 GUID hex
    // digits. Data is written first under a .partial name.
    string name="daypack-"+kind+"-"+(owner==null?"":owner+"-")+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff")+"-"+Guid.NewGuid().ToString("N").Substring(0,8)+".daypack",finalPath=Path.Combine(folder,name),tempPath=finalPath+".partial";
    Directory.CreateDirectory(folder);
    // using closes the target before Inspect reopens it. The rename happens only if the read-back
    // payload matches.
    try{using(var target=new Database(tempPath,true,"backup"))target.Write(entry.Payload,0,"backup");if(Database.Inspect(tempPath).Payload!=entry.Payload)throw new InvalidDataException("اعتبارسنجی بکاپ ناموفق بود.");File.Move(tempPath,finalPath);return finalPath;}
    finally{if(File.Exists(tempPath))File.Delete(tempPath);}}
  /// <summary>
  /// Zeroing the handle makes a repeat Dispose do nothing, which the constructor's catch relies on
  /// after a failed open.
  /// </summary>
  public void Dispose(){if(db!=IntPtr.Zero){sqlite3_close_v2(db);db=IntPtr.Zero;}}
}
