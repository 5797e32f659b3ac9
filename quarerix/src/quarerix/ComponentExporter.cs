/*
 * Turns a module-change notification into a sync message. The sender's component is resolved, then
 * filtered by a repeat-name check and a 300 ms throttle. Its type code is mapped to a module kind
 * and its first element is read as the content. The message goes to the change handler only when a
 * project key exists and the active check passes; lastError and lastCheckTime carry state between
 * calls.
 */
using System;
using quarerix;

    internal sealed partial class ComponentExporter
    {
        private void ProcessModuleChange(dynamic sender)
        {
            // The using block disposes source on every exit path, including early returns and
            // swallowed exceptions.
            using (DynamicSource source = new DynamicSource())
            {
                try
                {
                    dynamic component = source.Track((object)GetComponent(sender));
                    // 替代Exit Sub
                    if (component == null)
                    {
                        return; // Exit Sub
                    }

                    dynamic name = component.Name;
                    // lastError holds the last accepted name, so the same component twice in a row
                    // is skipped even after 300 ms have passed.
                    if (lastError == name)
                    {
                        return; // Exit Sub
                    }

                    // 距上次处理不足300毫秒，放弃执行
                    if ((System.DateTime.Now - lastCheckTime).TotalMilliseconds < 300)
                    {
                        return; // Exit Sub
                    }

                    // Both fields are updated only after both filters pass, so a rejected call
                    // never extends the throttle window.
                    this.lastError = name;
                    lastCheckTime = System.DateTime.Now;

                    VbaModuleType? moduleType = ToModuleType((int)component.Type);
                    dynamic code = ReadFirstElement(component);

                    string projectKey = GetProjectKey();
                    // If the key is empty or the check fails, the change is dropped, even though
                    // the fields above are already updated.
                    if (!string.IsNullOrEmpty(projectKey) && EvaluateActiveCheck())
                    {
                        dynamic message = SyncMessage.Create(projectKey, name, moduleType);
                        message.Content = code;

                        // 2021 05 26 增加一个回调事件
                        System.Action<SyncMessage> handler = GetChangeHandler();
                        if (handler != null)
                        {
                            handler.Invoke(message);
                        }
                    }
                }
                catch (System.Exception)
                {
                    // 没有处理
                }
            }
        }

        /// <summary>
        /// Codes 1, 2, 3 and 100 map to module kinds; any other code gives null, which is passed
        /// unchanged to SyncMessage.Create.
        /// </summary>
        private VbaModuleType? ToModuleType(int componentType)
        {
            switch (componentType)
            {
                case 1:
                    return VbaModuleType.StandardModule;
                case 2:
                    return VbaModuleType.ClassModule;
                case 3:
                    return VbaModuleType.UserForm;
                case 100:
                    return VbaModuleType.Document;
                default:
                    return null;
            }
        }
    }
