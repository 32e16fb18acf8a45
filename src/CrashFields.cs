/*
 * Writes launcher-known facts as a delimited block of "key: value" lines into crash report text
 * and reads them back. Block emits the header and the non-empty cleaned values. Parse collects
 * only keys listed in Keys from the header until the next line starting with "---". It then fills
 * build, exception and fault-module fields from the report's first twelve lines where the block
 * left them unset. ReadFile loads the report without blocking other processes that hold it open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IxnoFen {
 // Crash-report context fields: launcher-known facts written as a
 // delimited block into the report text and parsed back from it.
 internal static class CrashFields {
  public const string Header = "--- IxnoFen launcher context ---";

  public static bool HasBlock(string text){ return text != null && text.IndexOf(Header, StringComparison.Ordinal) >= 0; }

  // Sharing-tolerant read: the report may be held open by another process.
  public static string ReadFile(string path){
   try {
    byte[] data;
    using(FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)){
     // At most 8 MiB is read; a larger file is cut off at 8,388,608 bytes.
     data = new byte[(int)Math.Min(fs.Length, 8 * 1024 * 1024)];
     int off = 0, n;
     while(off < data.Length && (n = fs.Read(data, off, data.Length - off)) > 0) off += n;
    }
    // The strict UTF-8 decoder throws on invalid bytes, so the text falls back to the system
    // default code page; any other failure yields an empty string.
    try { return new UTF8Encoding(false, true).GetString(data); } catch(DecoderFallbackException) { return Encoding.Default.GetString(data); }
   } catch(Exception) { return ""; }
  }

  public static string Block(List<KeyValuePair<string, string>> fields){
   // "\r\n" keeps the block clear of earlier output that may end without a newline
   StringBuilder sb = new StringBuilder();
   sb.Append("\r\n").Append(Header).Append("\r\n");
   // Null and empty values are left out, so Parse later sees the key as absent rather than empty.
   foreach(KeyValuePair<string, string> f in fields) if(!string.IsNullOrEmpty(f.Value)) sb.Append(f.Key).Append(": ").Append(Clean(f.Value)).Append("\r\n");
   return sb.ToString();
  }

  public static string Clean(string v){
   if(v == null) return "";
   StringBuilder sb = new StringBuilder(v.Length);
   // Control characters, CR and LF included, become spaces, so a value can never split into extra
   // block lines.
   foreach(char c in v) sb.Append(char.IsControl(c) ? ' ' : c);
   string t = sb.ToString().Trim();
   return t.Length > 300 ? t.Substring(0, 300) : t;
  }

  // Known keys only; any other key in the block is ignored
  public static readonly string[] Keys = { "source", "launcher", "context_at", "pid", "started", "ended", "played_s", "exit_code",
   "build", "exception", "fault_module", "fault_module_version", "fault_offset", "wer_report", "dump",
   "gpu", "driver", "gl", "os", "cpu", "ram", "screen", "game_display", "preset", "realistic", "qeffects", "lite", "map" };

  public static Dictionary<string, string> Parse(string text){
   Dictionary<string, string> f = new Dictionary<string, string>(StringComparer.Ordinal);
   if(string.IsNullOrEmpty(text)) return f;
   string[] lines = text.Replace("\r\n", "\n").Split('\n');
   bool have = false;
   foreach(string raw in lines){
    string line = raw.TrimEnd();
    if(line == Header){ have = true; continue; }
    // A second Header line reopens the block, because the equality test above runs first.
    if(have && line.StartsWith("---")){ have = false; continue; }
    if(!have) continue;
    int i = line.IndexOf(": ", StringComparison.Ordinal);
    // Skips lines with no ": " separator and lines with an empty key.
    if(i <= 0) continue;
    string k = line.Substring(0, i);
    // A repeated key keeps its last value.
    if(Array.IndexOf(Keys, k) >= 0) f[k] = Clean(line.Substring(i + 2));
   }
   // Fields derived from the first lines of the native report never overwrite block values
   for(int j = 0; j < lines.Length && j < 12; j++){
    string line = lines[j].Trim();
    if(line.StartsWith("Exe timestamp: ") && !f.ContainsKey("build")) f["build"] = Clean(line.Substring(15));
    else if(line.StartsWith("Exception: ") && !f.ContainsKey("exception")){
     string code = line.Substring(11).Split(' ')[0];
     // Both "c0000005" and "0xc0000005" become "0xC0000005": the code is upper-cased and any "0X"
     // is removed before the lower-case prefix is added.
     if(code.Length > 0) f["exception"] = "0x" + code.ToUpperInvariant().Replace("0X", "");
    }
    else if(line.StartsWith("Module: ") && !f.ContainsKey("fault_module")){
     string loc = line.Substring(8);
     // "C:\g\x.dll + 1a2b" gives fault_module "x.dll" and fault_offset "0x1a2b"; the offset keeps
     // its original case.
     int plus = loc.LastIndexOf(" + ", StringComparison.Ordinal);
     string path = plus > 0 ? loc.Substring(0, plus) : loc;
     int sep = path.LastIndexOfAny(new char[]{ '\\', '/' });
     f["fault_module"] = Clean(sep >= 0 ? path.Substring(sep + 1) : path);
     if(plus > 0 && !f.ContainsKey("fault_offset")) f["fault_offset"] = "0x" + Clean(loc.Substring(plus + 3));
    }
   }
   return f;
  }
 }
}
