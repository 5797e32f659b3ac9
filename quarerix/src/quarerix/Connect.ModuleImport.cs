/*
 * Imports VBA module code into a loaded project and keeps the matching source file on disk in step
 * with it. TryImportModule normalizes the incoming code and writes that form back to the file
 * through WriteModuleContent. It skips the import when the project already holds equivalent code,
 * otherwise replaces the existing module's code or imports a new component. FindModuleFile locates
 * files under the Bridge's resolved root, and IsInsideRoot rejects any candidate outside that
 * root. When a project key and active session exist, each file write sits between sync start and
 * end messages and is announced as a sync request.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Net.Http;
using System.Windows.Automation;
using System.Text;
using Microsoft.Vbe.Interop;
using System.Collections.Concurrent;
using Extensibility;
using Fleck;
using Microsoft.Win32;
using office = Microsoft.Office.Core;
using System.Windows.Forms;

namespace quarerix
{
    public partial class Connect : Extensibility.IDTExtensibility2
    {
        /// <summary>
        /// Passes action to RenameModule as the module's new name; empty inputs fail before the
        /// module manager is called.
        /// </summary>
        private bool TryApplyModuleAction(dynamic project, string moduleName, string action, out string message)
        {
            message = string.Empty;
            if (string.IsNullOrEmpty(moduleName) || string.IsNullOrEmpty(action))
            {
                message = Strings.dkd(-281295803);
                return false;
            }
            dynamic result = moduleManager.RenameModule(project, moduleName, action);
            if (result.Success)
            {
                message = Strings.dkd(-281294881) + moduleName + Strings.dkd(-281294922) + action;
                return true;
            }
            dynamic error = result.Message;
            // A null result.Message falls back to a fixed text, so message is never left null on
            // failure.
            message = error ?? Strings.dkd(-281294915);
            return false;
        }

        /// <summary>
        /// Despite its name this works on module text: it strips the header, and changed is true
        /// only when that altered the text, with null input compared as an empty string.
        /// </summary>
        private static string NormalizePath(string content, out bool changed) {
            string stripped = HeaderParser.StripHeader(content);
            changed = !string.Equals(content ?? string.Empty, stripped, StringComparison.Ordinal);
            return stripped;
        }

        /// <summary>
        /// Every early return and every exception ends silently, so callers get no sign of whether
        /// the file was written.
        /// </summary>
        private void WriteModuleContent(string moduleName, string content, string modulePath, VbaModuleType? moduleType) {
            try {
                if (Bridge == null) {
                    return;
                }
                string filePath;
                string projectKey;
                string rootPath = Bridge.GetResolvedPath();
                if (string.IsNullOrEmpty(rootPath)) {
                    return;
                }
                filePath = FindModuleFile(rootPath, moduleName, modulePath, moduleType);
                if (string.IsNullOrEmpty(filePath)) {
                    return;
                }
                string original = File.ReadAllText(filePath, new UTF8Encoding(false));
                // Keeps the original file up to the end of the first header match and replaces
                // everything after it; if the header ends at index 120, updated is the first 120
                // characters plus content, and with no match the whole file is replaced.
                Match headerMatch = Regex.Match(original, Strings.dkd(-281294934), RegexOptions.Multiline);
                string updated;
                if (headerMatch.Success) {
                    updated = original.Substring(0, headerMatch.Index + headerMatch.Length) + content;
                } else {
                    updated = content;
                }
                projectKey = Bridge.GetProjectKey();
                bool syncEnabled;
                // For root C:\proj and file C:\proj\src\A.bas this gives src/A.bas; it relies on
                // filePath beginning with the rootPath text.
                string relativePath = filePath.Substring(rootPath.Length).TrimStart(new[] { '\\', '/' }).Replace('\\', '/');
                syncEnabled = !string.IsNullOrEmpty(projectKey) && HasActiveSession();
                // Identical text means no write and no sync messages at all.
                if (string.Equals(original, updated, StringComparison.Ordinal)) {
                    return;
                }
                bool locked = false;
                try {
                    if (syncEnabled) {
                        ForwardMessage(SyncMessage.CreateSyncStartMessage(projectKey));
                        // Set only after the start message is forwarded, so an end message is sent
                        // only when a start was sent.
                        locked = true;
                        Thread.Sleep(80);
                    }
                    File.WriteAllText(filePath, updated, new UTF8Encoding(false));
                    Bridge.ForgetModule(moduleName);
                    if (syncEnabled) {
                        ForwardMessage(SyncMessage.BuildSyncRequestMessage(projectKey, SyncSender.VbeSync, new List<string>
                        {
                            relativePath
                        }, null));
                    }
                } finally {
                    // Runs even if the write throws, so a started sync is always closed.
                    if (locked) {
                        ForwardMessage(SyncMessage.CreateSyncEndMessage(projectKey));
                    }
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Lookup order is an explicit modulePath, resolved against the root when relative, then
        /// type-specific folders, then the root itself, then a recursive search. Returns null when
        /// nothing is found.
        /// </summary>
        private string FindModuleFile(string rootPath, string moduleName, string modulePath, VbaModuleType? moduleType) {
            if (!string.IsNullOrWhiteSpace(modulePath)) {
                try {
                    string resolved = modulePath.Replace('/', '\\');
                    if (!Path.IsPathRooted(resolved)) {
                        resolved = Path.Combine(rootPath, resolved);
                    }
                    if (IsInsideRoot(rootPath, resolved) && File.Exists(resolved)) {
                        return resolved;
                    }
                } catch {
                }
            }
            List<string> candidates = new List<string>();
            string extension = Strings.dkd(-281343423);
            // With no type given, the type is inferred from the name alone; if inference yields
            // nothing, the enum's default value picks the case.
            VbaModuleType kind = moduleType ?? InferModuleType(moduleName, null).GetValueOrDefault();
            switch (kind) {
                case VbaModuleType.ClassModule:
                case VbaModuleType.Document:
                    extension = Strings.dkd(-281343398);
                    candidates.Add(Path.Combine(rootPath, Strings.dkd(-281343436), moduleName + extension));
                    candidates.Add(Path.Combine(rootPath, Strings.dkd(-281294996), moduleName + extension));
                    break;
                case VbaModuleType.UserForm:
                    extension = Strings.dkd(-281342993);
                    candidates.Add(Path.Combine(rootPath, Strings.dkd(-281343339), moduleName, moduleName + extension));
                    break;
                default:
                    extension = Strings.dkd(-281343423);
                    candidates.Add(Path.Combine(rootPath, Strings.dkd(-281343431), moduleName + extension));
                    break;
            }
            // The root-level candidate is tried last and uses the extension chosen above.
            candidates.Add(Path.Combine(rootPath, moduleName + extension));
            foreach (string candidate in candidates) {
                if (IsInsideRoot(rootPath, candidate) && File.Exists(candidate)) {
                    return candidate;
                }
            }
            try {
                // Takes the first match that Directory.GetFiles returns; any error, such as a
                // folder that can't be read, gives null.
                string[] matches = Directory.GetFiles(rootPath, moduleName + extension, SearchOption.AllDirectories);
                return matches.Length > 0 && IsInsideRoot(rootPath, matches[0]) ? matches[0] : null;
            } catch {
                return null;
            }
        }

        private static bool IsInsideRoot(string rootPath, string path) {
            // The trailing separator stops C:\proj2\x from counting as inside C:\proj; the
            // comparison ignores case.
            string root = Path.GetFullPath(rootPath).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

		/// <summary>
		/// Returns true when the project already matches, the code was set or the component was
		/// imported, and false on a type mismatch, a failed set on an existing module or a failed
		/// import.
		/// </summary>
		private bool TryImportModule(dynamic project, string moduleName, VbaModuleType? expectedType, string currentActiveCode, string modulePath, bool idempotentForSync, out string message)
		{
			message = string.Empty;
			if (string.IsNullOrEmpty(moduleName))
			{
				message = Strings.dkd(-281295803);
				return false;
			}
			// During sync, a module attempted recently is reported as success without touching the
			// project.
			if (idempotentForSync && Bridge != null && Bridge.WasRecentlyAttempted(moduleName))
			{
				message = Strings.dkd(-281332350) + moduleName + Strings.dkd(-281295021);
				return true;
			}
			VbaModuleType component = default;
			if (expectedType.HasValue)
			{
				dynamic component2 = FindComponent(project, moduleName, out component);
				// A mismatch is reported only when the component exists and its actual type
				// differs from the expected one.
				if (component2 && expectedType.Value != component)
				{
					message = string.Format(Strings.dkd(-281295057), moduleName, component, expectedType.Value);
					return false;
				}
			}
			string text = NormalizePath(currentActiveCode ?? string.Empty, out var changed);
			ModuleDescriptor descriptor = FileTransformer.NormalizeText(text);
			if (descriptor.IsChanged())
			{
				text = descriptor.GetCode();
			}
			// Writes the normalized text back to disk so the file matches what goes into the
			// project.
			if (changed || descriptor.IsChanged())
			{
				WriteModuleContent(moduleName, text, modulePath, expectedType);
			}
			string val = moduleManager.GetModuleCode(project, moduleName);
			if (val != null)
			{
				// Both sides get the same replacement, pattern removal and Trim, so code differing
				// only in those respects counts as equal and nothing is written.
				string text2 = Regex.Replace(val.Replace(Strings.dkd(-281343543), Strings.dkd(-281343554)), Strings.dkd(-281295225), string.Empty).Trim();
				string text3 = Regex.Replace(text.Replace(Strings.dkd(-281343543), Strings.dkd(-281343554)), Strings.dkd(-281295225), string.Empty).Trim();
				if (text2 == text3)
				{
					message = Strings.dkd(-281332350) + moduleName + Strings.dkd(-281295219);
					return true;
				}
			}
			dynamic obj = moduleManager.SetModuleCode(project, moduleName, text);
			if (obj)
			{
				message = Strings.dkd(-281332350) + moduleName + Strings.dkd(-281295275);
				return true;
			}
			// A module that exists but rejected the new code is not imported a second time.
			if (moduleManager.ModuleExists(project, moduleName))
			{
				message = Strings.dkd(-281332350) + moduleName + Strings.dkd(-281295285);
				return false;
			}
			// The expected type wins; otherwise the type is inferred from both the name and the
			// code.
			VbaModuleType? obj2 = expectedType ?? InferModuleType(moduleName, text);
			if (ImportComponent(project, moduleName, obj2, text, modulePath, out message))
			{
				message = Strings.dkd(-281332350) + moduleName + Strings.dkd(-281296405);
				return true;
			}
			// ImportComponent's own message is kept and a fixed prefix is added in front of it.
			message = Strings.dkd(-281296444) + message;
			return false;
		}
    }
}
