/*
 * Turns ribbon test arguments into a JSON request, runs it through RibbonUiTestService and prints
 * the presented result as one line of JSON. Parse checks every flag before anything runs. Run maps
 * the outcome to an exit code: 0 when "ok" is true, 2 when it is false or missing, and 64 for any
 * exception, parse errors included.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using vba_uitest;

namespace talrario {
    internal static class RibbonUiTestCommand {
        internal static int Run(string[] args, int start) {
            // An empty tail, or "--help" or "help" in the action position, prints usage and exits
            // 0 without building a request.
            if (start >= args.Length || args[start] == "--help" || args[start] == "help") {
                Console.WriteLine("selrizo-cli vba-uitest ribbon select-tab|click|highlight --pid <PID> --tab <标签名> [--button <按钮名>] [--window-title <精确窗口标题>] [--group <分组名>] [--ribbon-name <UIA容器名>] [--highlight-ms 700] [--activate]");
                Console.WriteLine("先红框再窗口消息点击；UIA 名称优先，空名称使用 OCR 文字绑定实际 UIA 矩形。默认不激活；highlight 始终不激活。不做点击后回读、不自动重试、不移动鼠标。");
                return 0;
            }
            try {
                JObject o = new RibbonUiTestService().Execute(Parse(args, start));
                Console.WriteLine(DebugOutput.Present(o).ToString(Formatting.None));
                // Only a boolean true counts as success. A missing or null "ok" gives 2.
                return ((bool?)o["ok"]) == true ? 0 : 2;
            } catch (Exception ex) {
                Console.WriteLine(new JObject { ["ok"]=false, ["branch"]="ribbon", ["status"]="invalid_request", ["message"]=ex.Message, ["safeToRetry"]=false }.ToString(Formatting.None));
                return 64;
            }
        }

        internal static JObject Parse(string[] args, int start) {
            string action = args[start]; if (action != "select-tab" && action != "click" && action != "highlight") throw new ArgumentException("功能区动作只支持 select-tab、click、highlight。");
            JObject req = new JObject { ["action"]=action };
            // Each value flag maps to a request key and consumes the next argument. A repeated
            // flag, or a value flag that ends the list, throws. For example, "--pid 12 --pid 13"
            // fails on the second "--pid". processId and highlightMs must parse as int, and the
            // other values are stored as strings. "--activate" takes no value and may appear only
            // once.
            for (int i=start+1;i<args.Length;i++) { string flag=args[i]; string name = flag=="--pid"?"processId":flag=="--tab"?"tab":flag=="--button"?"button":flag=="--group"?"group":flag=="--window-title"?"windowTitle":flag=="--ribbon-name"?"ribbonName":flag=="--highlight-ms"?"highlightMs":null; if (flag=="--activate") { if (req["activate"] != null) throw new ArgumentException("重复参数 "+flag); req["activate"]=true; continue; } if (name==null) throw new ArgumentException("未知功能区测试参数 "+flag); if (req[name]!=null || ++i>=args.Length) throw new ArgumentException("重复参数或缺少值 "+flag); if (name=="processId"||name=="highlightMs") { int number; if (!int.TryParse(args[i],out number)) throw new ArgumentException("参数应为整数 "+flag); req[name]=number; } else req[name]=args[i]; }
            // A missing pid becomes 0 and therefore fails. highlightMs defaults to 700 and must
            // stay within 100..5000. Only click requires a button.
            int pid=req["processId"]?.Value<int>()??0, highlightMs=req["highlightMs"]?.Value<int>()??700; if (pid<=0 || highlightMs<100 || highlightMs>5000 || string.IsNullOrWhiteSpace((string)req["tab"]) || (action=="click" && string.IsNullOrWhiteSpace((string)req["button"]))) throw new ArgumentException("需要有效 --pid、--tab；click 需要 --button；highlight-ms 为 100..5000。");
            return req;
        }
    }
}
