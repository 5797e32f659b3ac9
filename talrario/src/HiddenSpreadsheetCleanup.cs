/*
 * Stops hidden et.exe or excel.exe processes that belong to the current user and session, without
 * saving. The runtime supplies the candidates, owner and session checks, window visibility, a
 * delay and process handles. Each candidate is added to processes with a status. A failure sets
 * overall success to false, but the loop carries on, and stoppedCount counts only confirmed exits.
 */
using System;using System.IO;
using Newtonsoft.Json.Linq;
namespace talrario {
internal static class HiddenSpreadsheetCleanup {
    internal static JObject Run(IForceServiceRuntime runtime, int timeoutMs) {
        var processes=new JArray();
        var result=new JObject{["success"]=true,["scope"]="current-user-and-session-hidden-et-excel",["savedBeforeTermination"]=false,["processes"]=processes,["stoppedCount"]=0,["warning"]="不尝试保存。被清理进程中的后台任务会中断，未保存文档可能丢失。"};
        int stopped=0;
        foreach(var identity in runtime.FindSpreadsheetProcesses()){
            var json=identity.ToJson(); processes.Add(json);
            // Only the executable file name is compared, ignoring case.
            var owned=string.Equals(Path.GetFileName(identity.ExecutablePath),"et.exe",StringComparison.OrdinalIgnoreCase)||string.Equals(Path.GetFileName(identity.ExecutablePath),"excel.exe",StringComparison.OrdinalIgnoreCase);
            if(!owned){json["status"]="skipped_not_et_or_excel";continue;}
            if(identity.OwnerSid!=runtime.OwnerSid||identity.SessionId!=runtime.SessionId){json["status"]="skipped_other_account_or_session";continue;}
            try {
                // Visibility is checked before and after the 500 ms delay, so a process that shows
                // a window in between is left running.
                if(runtime.HasVisibleHostWindow(identity.Pid)){json["status"]="skipped_visible";continue;}
                runtime.Delay(500);
                using(var process=runtime.OpenVerifiedProcess(identity)){
                    if(process==null||process.HasExited){json["status"]="already_exited";continue;}
                    if(runtime.HasVisibleHostWindow(identity.Pid)){json["status"]="skipped_became_visible";continue;}
                    // A Kill exception is ignored when the process has exited by then.
                    try{process.Kill();}catch{if(!process.HasExited)throw;}
                    // The wait is capped at 5000 ms: timeoutMs 20000 waits 5000, while 1000 waits
                    // 1000. A timeout throws into the catch below as HIDDEN_HOST_STOP_TIMEOUT.
                    if(!process.WaitForExit(Math.Min(timeoutMs,5000)))throw new ServiceRestartFailure("HIDDEN_HOST_STOP_TIMEOUT","请求已发送，但尚未确认该隐藏进程退出。",null);
                    json["status"]="stopped";stopped++;
                }
            } catch(Exception ex){json["status"]="failed";json["errorCode"]=(ex is ServiceRestartFailure f)?f.Code:ForceServiceRestart.AccessDenied(ex)?"HIDDEN_HOST_ACCESS_DENIED":"HIDDEN_HOST_CLEANUP_FAILED";json["error"]=ForceServiceRestart.ErrorDetails(ex);result["success"]=false;}
        }
        result["stoppedCount"]=stopped; return result;
    }
}
}
