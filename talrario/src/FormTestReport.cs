/*
 * Turns a finished macro reply into a test verdict. Replies that did not succeed or carry
 * mcpIsError pass through unchanged. Otherwise a copy is marked macroSucceeded, its returnValue is
 * parsed as a JSON report, and the report's shape and counts are checked. The copy then takes
 * success from whether any case failed. Any parse or check exception ends in the catch as
 * FORM_TEST_REPORT_INVALID with success false.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
namespace talrario {
internal static class FormTestReport {
    internal static JObject Validate(JObject macro) {
        if (!macro.Value<bool?>("success").GetValueOrDefault() || macro.Value<bool?>("mcpIsError").GetValueOrDefault()) return macro;
        // Cloning leaves the caller's reply object unmodified.
        var result = (JObject)macro.DeepClone(); result["macroSucceeded"] = true;
        try {
            // A missing returnValue becomes an empty string, which JObject.Parse rejects, so it
            // lands in the catch.
            var report = JObject.Parse((string)macro["returnValue"] ?? "");
            var cases = report["cases"] as JArray;
            if (!(report["success"] is JValue { Type: JTokenType.Boolean }) || !(report["suite"] is JValue { Type: JTokenType.String }) || cases == null || cases.Count == 0 || cases.Any(c => !(c["passed"] is JValue { Type: JTokenType.Boolean }) || !(c["name"] is JValue { Type: JTokenType.String })) || new[]{"total","passed","failed"}.Any(k => !(report[k] is JValue { Type: JTokenType.Integer })))
                throw new System.ArgumentException("测试 Function 必须返回 FTReport()；至少包含一个断言。");
            int failures = cases.Count(c => !(bool)c["passed"]);
            // Counts must agree with the cases: three cases with one failure need total 3, failed
            // 1, passed 2 and success false.
            if ((int)report["total"] != cases.Count || (int)report["failed"] != failures || (int)report["passed"] != cases.Count - failures || (bool)report["success"] != (failures == 0))
                throw new System.ArgumentException("测试报告计数或 success 与断言不一致。");
            // The report's verdict replaces the macro's own success flag.
            result["testReport"] = report; result["success"] = failures == 0;
            if (failures > 0) { result["errorCode"] = "FORM_TEST_ASSERTION_FAILED"; result["message"] = failures + " 个代码测试断言失败；宏已执行，不自动重跑。"; }
        } catch (System.Exception ex) { result["success"] = false; result["errorCode"] = "FORM_TEST_REPORT_INVALID"; result["message"] = "宏已执行，但没有有效的测试报告：" + ex.Message; }
        return result;
    }
}
}
