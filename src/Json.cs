/*
 * Turns the dictionaries, lists, strings, bools, numbers and nulls that JavaScriptSerializer
 * produces back into JSON text with two-space indentation per level and a final newline. Write
 * starts WriteValue at depth 0; WriteValue recurses on the runtime type, and WriteString handles
 * escaping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace AIUsageMeter {
    /// <summary>Small JSON writer with a readable layout:
    /// items on their own indented lines, and "key": value with a space after the colon,
    /// used when rewriting settings.json.</summary>
    static class Json {
        public static string Write(object o) {
            var sb = new StringBuilder();
            WriteValue(sb,o,0);
            return sb.Append("\n").ToString();
        }

        /// <summary>
        /// depth is the nesting depth; children are indented (depth+1)*2 spaces and the closing
        /// bracket depth*2.
        /// </summary>
        static void WriteValue(StringBuilder sb,object o,int depth) {
            // At depth 0, members get 2 spaces and the closing bracket none; at depth 1, 4 and 2.
            string pad=new string(' ',(depth+1)*2), close=new string(' ',depth*2);
            if(o==null) { sb.Append("null"); return; }
            // Strings are tested before IEnumerable, since a string enumerates its characters and
            // would otherwise be written as an array.
            if(o is string) { WriteString(sb,(string)o); return; }
            if(o is bool) { sb.Append((bool)o?"true":"false"); return; }
            // Dictionaries are tested before IEnumerable for the same reason: otherwise they would
            // come out as a list of pairs.
            if(o is IDictionary<string,object>) {
                var d=(IDictionary<string,object>)o;
                if(d.Count==0) { sb.Append("{}"); return; }
                sb.Append("{\n");
                int n=0;
                foreach(var kv in d) {
                    sb.Append(pad); WriteString(sb,kv.Key); sb.Append(": "); WriteValue(sb,kv.Value,depth+1);
                    // A comma follows every member except the last.
                    if(++n<d.Count) sb.Append(",");
                    sb.Append("\n");
                }
                sb.Append(close).Append("}"); return;
            }
            if(o is IEnumerable) {
                var list=((IEnumerable)o).Cast<object>().ToList();
                if(list.Count==0) { sb.Append("[]"); return; }
                sb.Append("[\n");
                for(int i=0;i<list.Count;i++) {
                    sb.Append(pad); WriteValue(sb,list[i],depth+1);
                    if(i<list.Count-1) sb.Append(",");
                    sb.Append("\n");
                }
                sb.Append(close).Append("]"); return;
            }
            // "R" keeps enough digits to parse back to the same double, and the invariant culture
            // forces '.' as the decimal point, e.g. 0.1 gives 0.1.
            if(o is double) { sb.Append(((double)o).ToString("R",CultureInfo.InvariantCulture)); return; }
            // Integers, decimals and other formattable values are written bare in invariant form.
            if(o is IFormattable) { sb.Append(((IFormattable)o).ToString(null,CultureInfo.InvariantCulture)); return; }
            // Any other type is written as the quoted text of ToString.
            WriteString(sb,o.ToString());
        }

        static void WriteString(StringBuilder sb,string s) {
            sb.Append('"');
            foreach(char c in s) {
                switch(c) {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if(c<0x20) sb.AppendFormat("\\u{0:x4}",(int)c); else sb.Append(c); break;
                }
            }
            sb.Append('"');
        }
    }
}
