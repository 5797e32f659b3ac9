/*
 * Locates an installation on disk by trying four sources in priority order: a saved path, Start
 * Menu shortcuts, the PATH variable, then a list of common install folders. The first hit is
 * persisted through SaveTraePath. ResolveInstallLocation runs that chain while writing a
 * step-by-step log into the caller's StringBuilder and wraps the outcome in a BuildOptions value;
 * GetInstallPath runs a similar chain silently and returns only the path. The searches pass each
 * candidate directory to HasTraeExecutable and EnsureTraeInstalled, and IsValidInstallPath checks
 * a file path that is already known. DeployAssemblyCopy separately finds the file near the
 * executing assembly and copies it into an add-in folder, and failures become null results plus
 * log lines rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Vbe.Interop;
using System.Text;
using quarerix.UserConfig;
using LocateResult = BuildOptions;

namespace quarerix
{
    public partial class Connect : IDTExtensibility2
    {

		/// <summary>
		/// 检查路径是否是有效的安装路径（文件名与所在目录名均匹配）
		/// </summary>
		private bool IsValidInstallPath(string path)
		{
			// For a path A\B\F the checks are: F exists and matches the expected file name, B
			// exists and matches the expected folder name, and HasTraeExecutable(A) holds; any
			// exception along the way is reported as false, so callers get a plain yes/no answer.
			try
			{
				if (string.IsNullOrEmpty(path))
					return false;

				if (!File.Exists(path))
					return false;

				// 检查文件名
				if (!string.Equals(Path.GetFileName(path), StringTable.dkd(-281408541), StringComparison.OrdinalIgnoreCase))
					return false;

				// 检查所在目录名
				var parentDir = new DirectoryInfo(Path.GetDirectoryName(path) ?? string.Empty);
				if (parentDir == null || !parentDir.Exists)
					return false;

				if (!string.Equals(parentDir.Name, StringTable.dkd(-281408558), StringComparison.OrdinalIgnoreCase))
					return false;

				// 检查上一级目录
				var installDir = parentDir.Parent;
				if (installDir == null || !installDir.Exists)
					return false;

				// The last word goes to HasTraeExecutable on the grandparent folder, so a matching
				// file name and folder name alone are not enough.
				return HasTraeExecutable(installDir.FullName);
			}
			catch
			{
				return false;
			}
		}


		/// <summary>
		/// 按优先级查找安装路径
		/// </summary>
		private LocateResult ResolveInstallLocation(StringBuilder sb)
		{
			// 优先级1: 检查配置文件
			sb.AppendLine(StringTable.dkd(-281408552));
			// Priority 1: a saved path that passes IsValidInstallPath is returned as is and not
			// saved again.
			string configPath = LoadTraePath();
			if (!string.IsNullOrEmpty(configPath))
			{
				sb.AppendLine(StringTable.dkd(-281408583) + AppSettings.Instance.ConfigFilePath);
				if (IsValidInstallPath(configPath))
				{
					sb.AppendLine(StringTable.dkd(-281408616) + configPath);
					var result = new LocateResult();
					result.SetLabel(configPath);
					result.SetEnabled(false);
					return result;
				}

				sb.AppendLine(StringTable.dkd(-281408667) + configPath);

				// 配置中的路径无效时，尝试从其所在目录重新定位
				try
				{
					// Repair attempt: the stale path's folder becomes the starting point. If that
					// folder has the expected subfolder name the search moves up one level; for
					// example, a saved X\B\F with a matching B yields X, and otherwise the folder
					// itself is used. EnsureTraeInstalled then decides whether that directory
					// gives a usable path.
					string configDir = Path.GetDirectoryName(configPath);
					if (!string.IsNullOrEmpty(configDir))
					{
						string installDir = configDir;
						var configDirInfo = new DirectoryInfo(configDir);
						if (configDirInfo != null && string.Equals(configDirInfo.Name, StringTable.dkd(-281408558), StringComparison.OrdinalIgnoreCase))
						{
							// Parent is null at a drive root, which leaves installDir null and
							// skips the repair.
							installDir = configDirInfo.Parent?.FullName;
						}

						if (!string.IsNullOrEmpty(installDir))
						{
							sb.AppendLine(StringTable.dkd(-281408844) + installDir);
							string repairedPath = EnsureTraeInstalled(installDir, sb);
							if (!string.IsNullOrEmpty(repairedPath))
							{
								// The repaired path replaces the stale saved one, so the next
								// lookup can stop at priority 1.
								SaveTraePath(repairedPath);
								sb.AppendLine(StringTable.dkd(-281408889) + repairedPath);
								var repaired = new LocateResult();
								repaired.SetLabel(repairedPath);
								repaired.SetEnabled(false);
								return repaired;
							}
						}
					}
				}
				catch
				{
				}
			}
			else
			{
				sb.AppendLine(StringTable.dkd(-281408926));
			}

			// Any exception inside the repair is ignored and the search falls through to the Start
			// Menu step.
			sb.AppendLine();
			sb.AppendLine(StringTable.dkd(-281408951));

			// 优先级2: 开始菜单快捷方式
			string fromStartMenu = SearchStartMenu(sb);
			if (!string.IsNullOrEmpty(fromStartMenu))
			{
				// Each later source saves its hit with SaveTraePath before returning, so a
				// following call can succeed at priority 1.
				SaveTraePath(fromStartMenu);
				sb.AppendLine(StringTable.dkd(-281408996) + fromStartMenu);
				var result = new LocateResult();
				result.SetLabel(fromStartMenu);
				result.SetEnabled(false);
				return result;
			}

			sb.AppendLine();
			sb.AppendLine(StringTable.dkd(-281397767));

			// 优先级3: PATH 环境变量
			string fromPathVariable = SearchPathVariable(sb);
			if (!string.IsNullOrEmpty(fromPathVariable))
			{
				SaveTraePath(fromPathVariable);
				sb.AppendLine(StringTable.dkd(-281397834) + fromPathVariable);
				var result = new LocateResult();
				result.SetLabel(fromPathVariable);
				// Unlike the other successful branches, the PATH result is built with
				// SetEnabled(true).
				result.SetEnabled(true);
				return result;
			}

			sb.AppendLine();
			sb.AppendLine(StringTable.dkd(-281397857));

			// 优先级4: 常见安装目录
			string fromProgramFiles = SearchProgramFiles(sb);
			if (!string.IsNullOrEmpty(fromProgramFiles))
			{
				SaveTraePath(fromProgramFiles);
				sb.AppendLine(StringTable.dkd(-281397966) + fromProgramFiles);
				var result = new LocateResult();
				result.SetLabel(fromProgramFiles);
				result.SetEnabled(false);
				return result;
			}

			sb.AppendLine();
			sb.AppendLine(StringTable.dkd(-281397989));
			var notFound = new LocateResult();
			// The not-found result carries a null label, so callers must check the label instead
			// of assuming a path.
			notFound.SetLabel((string)null);
			notFound.SetEnabled(false);
			return notFound;
		}


		/// <summary>
		/// 在 Program Files、LocalAppData 及固定目录中查找
		/// </summary>
		private string SearchProgramFiles(StringBuilder sb)
		{
			try
			{
				// GetFolderPath can return an empty string for a folder that is not defined, which
				// is why each base is tested before it is combined.
				string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
				string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
				string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

				// The list is probed front to back and the first directory for which
				// EnsureTraeInstalled returns a path wins. The 32-bit Program Files entries come
				// first, then Program Files, then LocalAppData, then the eight fixed entries.
				var candidateDirs = new List<string>();
				if (!string.IsNullOrEmpty(programFilesX86))
				{
					candidateDirs.Add(Path.Combine(programFilesX86, StringTable.dkd(-281398058)));
					candidateDirs.Add(Path.Combine(programFilesX86, StringTable.dkd(-281398051)));
				}
				if (!string.IsNullOrEmpty(programFiles))
				{
					candidateDirs.Add(Path.Combine(programFiles, StringTable.dkd(-281398058)));
					candidateDirs.Add(Path.Combine(programFiles, StringTable.dkd(-281398051)));
				}
				if (!string.IsNullOrEmpty(localAppData))
				{
					candidateDirs.Add(Path.Combine(localAppData, StringTable.dkd(-281398065), StringTable.dkd(-281398058)));
					candidateDirs.Add(Path.Combine(localAppData, StringTable.dkd(-281398065), StringTable.dkd(-281398051)));
				}
				candidateDirs.Add(StringTable.dkd(-281398082));
				candidateDirs.Add(StringTable.dkd(-281398116));
				candidateDirs.Add(StringTable.dkd(-281398151));
				candidateDirs.Add(StringTable.dkd(-281398179));
				candidateDirs.Add(StringTable.dkd(-281398212));
				candidateDirs.Add(StringTable.dkd(-281398246));
				candidateDirs.Add(StringTable.dkd(-281397273));
				candidateDirs.Add(StringTable.dkd(-281397285));

				foreach (string candidateDir in candidateDirs)
				{
					// Fixed entries from the string table are skipped rather than probed if they
					// are empty.
					if (string.IsNullOrEmpty(candidateDir))
						continue;

					sb.AppendLine(StringTable.dkd(-281397318) + candidateDir);
					string found = EnsureTraeInstalled(candidateDir, sb);
					if (!string.IsNullOrEmpty(found))
						return found;
				}

				sb.AppendLine(StringTable.dkd(-281397347));
			}
			catch (Exception ex)
			{
				// An exception aborts the rest of the list; it is logged and null is returned.
				sb.AppendLine(StringTable.dkd(-281397404) + ex.Message);
			}
			return null;
		}


		/// <summary>
		/// 将找到的文件复制到加载项目录
		/// </summary>
		private string DeployAssemblyCopy(StringBuilder sb)
		{
			try
			{
				// The search starts from the folder the executing assembly was loaded from.
				string assemblyDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
				if (string.IsNullOrEmpty(assemblyDir))
				{
					sb.AppendLine(StringTable.dkd(-281397429));
					return null;
				}
				sb.AppendLine(StringTable.dkd(-281397482) + assemblyDir);

				// Three stages each stop with a log line on failure: find the source file upward
				// from the assembly folder, choose the target folder, then copy.
				string sourceFile = FindFileUpwards(assemblyDir, sb);
				if (string.IsNullOrEmpty(sourceFile))
				{
					sb.AppendLine(StringTable.dkd(-281397491));
					return null;
				}

				// FindAddInFolder falls back to assemblyDir itself when no add-in folder is found.
				string targetDir = FindAddInFolder(assemblyDir, sb);
				if (string.IsNullOrEmpty(targetDir))
				{
					sb.AppendLine(StringTable.dkd(-281397568));
					return null;
				}

				if (!Directory.Exists(targetDir))
				{
					try
					{
						Directory.CreateDirectory(targetDir);
					}
					catch (Exception createEx)
					{
						sb.AppendLine(StringTable.dkd(-281397589) + createEx.Message);
						return null;
					}
				}

				// The copy always gets the expected file name, whatever folder layout the source
				// was found in.
				string targetFile = Path.Combine(targetDir, StringTable.dkd(-281408541));
				try
				{
					// Overwrite is enabled, so an older copy in the target folder is replaced.
					File.Copy(sourceFile, targetFile, true);
					sb.AppendLine(StringTable.dkd(-281397646) + sourceFile + StringTable.dkd(-281294922) + targetFile);
					// Success is reported only after the target file is confirmed on disk.
					if (File.Exists(targetFile))
					{
						sb.AppendLine(StringTable.dkd(-281397655));
						return targetFile;
					}
					sb.AppendLine(StringTable.dkd(-281397688));
				}
				catch (Exception copyEx)
				{
					sb.AppendLine(StringTable.dkd(-281397717) + copyEx.Message);
				}
			}
			catch (Exception ex)
			{
				sb.AppendLine(StringTable.dkd(-281398794) + ex.Message);
			}
			return null;
		}


		/// <summary>
		/// 从起始目录开始逐级向上查找文件
		/// </summary>
		private string FindFileUpwards(string startDir, StringBuilder sb)
		{
			try
			{
				// Fast path for the file sitting directly in the start folder.
				string directPath = Path.Combine(startDir, StringTable.dkd(-281408541));
				if (File.Exists(directPath))
				{
					sb.AppendLine(StringTable.dkd(-281398843));
					return directPath;
				}

				// Walks from startDir up to the drive root, trying three layouts at each level in
				// order; the nearest ancestor wins. For example, starting at C:\a\b the levels are
				// C:\a\b, C:\a, then C:\.
				for (var currentDir = new DirectoryInfo(startDir); currentDir != null; currentDir = currentDir.Parent)
				{
					string candidate = Path.Combine(currentDir.FullName, StringTable.dkd(-281408541));
					if (File.Exists(candidate))
					{
						sb.AppendLine(StringTable.dkd(-281398894) + candidate);
						return candidate;
					}

					// Deeper layout: four folder names from the string table under the current
					// level, then the file name.
					string nestedCandidate = Path.Combine(new string[]
					{
						currentDir.FullName,
						StringTable.dkd(-281398925),
						StringTable.dkd(-281398934),
						StringTable.dkd(-281408558),
						StringTable.dkd(-281398959),
						StringTable.dkd(-281408541)
					});
					if (File.Exists(nestedCandidate))
					{
						sb.AppendLine(StringTable.dkd(-281398894) + nestedCandidate);
						return nestedCandidate;
					}

					// Same layout without the second folder name.
					string shortCandidate = Path.Combine(new string[]
					{
						currentDir.FullName,
						StringTable.dkd(-281398925),
						StringTable.dkd(-281408558),
						StringTable.dkd(-281398959),
						StringTable.dkd(-281408541)
					});
					if (File.Exists(shortCandidate))
					{
						sb.AppendLine(StringTable.dkd(-281398894) + shortCandidate);
						return shortCandidate;
					}
				}
			}
			catch (Exception ex)
			{
				// An access error stops the whole walk, and null is returned.
				sb.AppendLine(StringTable.dkd(-281398961) + ex.Message);
			}
			return null;
		}


		/// <summary>
		/// 确定加载项目录，找不到时回退到起始目录
		/// </summary>
		private string FindAddInFolder(string startDir, StringBuilder sb)
		{
			// A fixed folder from the string table takes precedence whenever it already exists,
			// regardless of startDir.
			string fixedDir = StringTable.dkd(-281399000);
			if (Directory.Exists(fixedDir))
			{
				sb.AppendLine(StringTable.dkd(-281399115) + fixedDir);
				return fixedDir;
			}

			try
			{
				// Otherwise the code walks upward. A level whose own name matches the add-in
				// folder name is returned; failing that, a child of that name under the level is
				// returned. The nearest level with either match wins.
				for (var currentDir = new DirectoryInfo(startDir); currentDir != null; currentDir = currentDir.Parent)
				{
					if (string.Equals(currentDir.Name, StringTable.dkd(-281399152), StringComparison.OrdinalIgnoreCase))
					{
						sb.AppendLine(StringTable.dkd(-281399160) + currentDir.FullName);
						return currentDir.FullName;
					}

					string childDir = Path.Combine(currentDir.FullName, StringTable.dkd(-281399152));
					if (Directory.Exists(childDir))
					{
						sb.AppendLine(StringTable.dkd(-281399209) + childDir);
						return childDir;
					}
				}
			}
			catch
			{
			}

			// Reached when nothing matches or the walk throws, so the result is startDir rather
			// than null.
			sb.AppendLine(StringTable.dkd(-281399242) + startDir);
			return startDir;
		}


		/// <summary>
		/// 获取安装路径（不输出日志）
		/// </summary>
		private string GetInstallPath()
		{
			// Same source order as ResolveInstallLocation, but the search logs go into throwaway
			// builders instead of a caller's log.
			string savedPath = LoadTraePath();
			if (!string.IsNullOrEmpty(savedPath) && IsValidInstallPath(savedPath))
			{
				return savedPath;
			}

			try
			{
				var startMenuLog = new StringBuilder();
				string fromStartMenu = SearchStartMenu(startMenuLog);
				if (!string.IsNullOrEmpty(fromStartMenu))
				{
					SaveTraePath(fromStartMenu);
					return fromStartMenu;
				}
			}
			catch
			{
			}

			// This step uses FindCommandInPathVariable, not SearchPathVariable.
			string fromCommand = FindCommandInPathVariable();
			if (!string.IsNullOrEmpty(fromCommand))
			{
				SaveTraePath(fromCommand);
				return fromCommand;
			}

			try
			{
				var programFilesLog = new StringBuilder();
				string fromProgramFiles = SearchProgramFiles(programFilesLog);
				if (!string.IsNullOrEmpty(fromProgramFiles))
				{
					SaveTraePath(fromProgramFiles);
					return fromProgramFiles;
				}
			}
			catch
			{
			}

			// null only when all four sources fail.
			return null;
		}


		/// <summary>
		/// 遍历 PATH 环境变量中的目录查找
		/// </summary>
		private string SearchPathVariable(StringBuilder sb)
		{
			try
			{
				string pathVariable = Environment.GetEnvironmentVariable(StringTable.dkd(-281399279));
				if (!string.IsNullOrEmpty(pathVariable))
				{
					// The split uses ';' only; empty or whitespace-only entries are skipped below
					// and not counted.
					string[] entries = pathVariable.Split(new char[] { ';' });
					sb.AppendLine(string.Format(StringTable.dkd(-281399292), entries.Length));

					int checkedCount = 0;
					foreach (string entry in entries)
					{
						string dir = entry.Trim();
						if (string.IsNullOrEmpty(dir))
							continue;

						string candidate = Path.Combine(dir, StringTable.dkd(-281408541));
						// checkedCount counts only non-empty entries; for example, "C:\a;;C:\b"
						// gives entries.Length 3 but checkedCount 2. The first ten checked entries
						// get their own log line, the eleventh adds one summary line, and later
						// entries are checked silently.
						checkedCount++;
						if (checkedCount <= 10)
						{
							sb.AppendLine(string.Format(StringTable.dkd(-281398319), checkedCount, dir));
						}
						else if (checkedCount == 11)
						{
							sb.AppendLine(StringTable.dkd(-281398362));
						}

						// A file inside the PATH entry must pass IsValidInstallPath. One that
						// exists but fails is logged, and the entry is still tried as an install
						// folder below.
						if (File.Exists(candidate))
						{
							if (IsValidInstallPath(candidate))
							{
								sb.AppendLine(StringTable.dkd(-281398399) + candidate);
								return candidate;
							}
							sb.AppendLine(StringTable.dkd(-281398424) + candidate);
						}

						string installDir = null;
						try
						{
							// The entry itself becomes the install folder if HasTraeExecutable
							// accepts it. Otherwise, when the entry has the expected subfolder
							// name, its parent is tried. Errors just leave installDir null.
							if (Directory.Exists(dir))
							{
								if (HasTraeExecutable(dir))
								{
									installDir = dir;
								}
								else
								{
									var dirInfo = new DirectoryInfo(dir);
									if (dirInfo != null && string.Equals(dirInfo.Name, StringTable.dkd(-281408558), StringComparison.OrdinalIgnoreCase))
									{
										string parentDir = dirInfo.Parent?.FullName;
										if (!string.IsNullOrEmpty(parentDir) && HasTraeExecutable(parentDir))
										{
											installDir = parentDir;
										}
									}
								}
							}
						}
						catch
						{
						}

						if (!string.IsNullOrEmpty(installDir))
						{
							sb.AppendLine(StringTable.dkd(-281398467) + installDir);
							// Entries are processed in PATH order, and the first one where
							// EnsureTraeInstalled yields a path ends the scan.
							string found = EnsureTraeInstalled(installDir, sb);
							if (!string.IsNullOrEmpty(found))
							{
								sb.AppendLine(StringTable.dkd(-281398528) + found);
								return found;
							}
						}
					}

					sb.AppendLine(string.Format(StringTable.dkd(-281398561), checkedCount));
				}
				else
				{
					sb.AppendLine(StringTable.dkd(-281398630));
				}
			}
			catch (Exception ex)
			{
				sb.AppendLine(StringTable.dkd(-281398685) + ex.Message);
			}
			return null;
		}


		/// <summary>
		/// 通过开始菜单快捷方式查找
		/// </summary>
		private string SearchStartMenu(StringBuilder sb)
		{
			try
			{
				string userStartMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
				string commonStartMenu = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
				sb.AppendLine(StringTable.dkd(-281398718) + userStartMenu);
				sb.AppendLine(StringTable.dkd(-281398747) + commonStartMenu);

				// Eight fixed shortcut locations under the same table subfolder, alternating user
				// then all-users, so a user shortcut is tried before the common one of the same
				// name.
				string[] shortcuts = new string[]
				{
					Path.Combine(userStartMenu, StringTable.dkd(-281398065), StringTable.dkd(-281398780)),
					Path.Combine(commonStartMenu, StringTable.dkd(-281398065), StringTable.dkd(-281398780)),
					Path.Combine(userStartMenu, StringTable.dkd(-281398065), StringTable.dkd(-281395721)),
					Path.Combine(commonStartMenu, StringTable.dkd(-281398065), StringTable.dkd(-281395721)),
					Path.Combine(userStartMenu, StringTable.dkd(-281398065), StringTable.dkd(-281398058), StringTable.dkd(-281398780)),
					Path.Combine(commonStartMenu, StringTable.dkd(-281398065), StringTable.dkd(-281398058), StringTable.dkd(-281398780)),
					Path.Combine(userStartMenu, StringTable.dkd(-281398065), StringTable.dkd(-281398051), StringTable.dkd(-281395721)),
					Path.Combine(commonStartMenu, StringTable.dkd(-281398065), StringTable.dkd(-281398051), StringTable.dkd(-281395721))
				};

				// 先检查已知的快捷方式位置
				foreach (string shortcut in shortcuts)
				{
					sb.AppendLine(StringTable.dkd(-281395739) + shortcut);
					if (!File.Exists(shortcut))
						continue;

					sb.AppendLine(StringTable.dkd(-281395772) + shortcut);
					// ReadPathSafe returns null for a shortcut it cannot read, and that shortcut
					// is skipped.
					string targetPath = ReadPathSafe(shortcut);
					if (string.IsNullOrEmpty(targetPath))
						continue;

					sb.AppendLine(StringTable.dkd(-281395805) + targetPath);
					string installDir = null;
					try
					{
						// The install folder is the target's own folder if HasTraeExecutable
						// accepts it, else that folder's parent; a target D:\X\bin\app tries
						// D:\X\bin, then D:\X.
						string targetDir = Path.GetDirectoryName(targetPath);
						if (!string.IsNullOrEmpty(targetDir))
						{
							if (HasTraeExecutable(targetDir))
							{
								installDir = targetDir;
							}
							else
							{
								string parentDir = Directory.GetParent(targetDir)?.FullName;
								if (!string.IsNullOrEmpty(parentDir) && HasTraeExecutable(parentDir))
								{
									installDir = parentDir;
								}
							}
						}
					}
					catch
					{
					}

					if (string.IsNullOrEmpty(installDir))
					{
						sb.AppendLine(StringTable.dkd(-281395838));
					}
					else
					{
						sb.AppendLine(StringTable.dkd(-281395929) + installDir);
						string found = EnsureTraeInstalled(installDir, sb);
						if (!string.IsNullOrEmpty(found))
						{
							sb.AppendLine(StringTable.dkd(-281395962) + found);
							return found;
						}
					}
				}

				sb.AppendLine(StringTable.dkd(-281396015));

				// 再遍历开始菜单下的所有快捷方式
				var searchRoots = new List<string>();
				if (!string.IsNullOrEmpty(userStartMenu))
				{
					searchRoots.Add(Path.Combine(userStartMenu, StringTable.dkd(-281398065)));
				}
				if (!string.IsNullOrEmpty(commonStartMenu))
				{
					searchRoots.Add(Path.Combine(commonStartMenu, StringTable.dkd(-281398065)));
				}

				foreach (string searchRoot in searchRoots)
				{
					try
					{
						if (!Directory.Exists(searchRoot))
							continue;

						// EnumerateFiles is lazy, so an access error deep in the tree surfaces
						// inside this loop; it is caught per root and logged, and it ends only
						// that root's scan.
						foreach (string file in Directory.EnumerateFiles(searchRoot, StringTable.dkd(-281396094), SearchOption.AllDirectories))
						{
							string fileName = Path.GetFileNameWithoutExtension(file);
							if (string.IsNullOrEmpty(fileName) || fileName.IndexOf(StringTable.dkd(-281396106), StringComparison.OrdinalIgnoreCase) < 0)
								continue;

							sb.AppendLine(StringTable.dkd(-281396099) + file);
							string targetPath = ReadPathSafe(file);
							if (string.IsNullOrEmpty(targetPath))
								continue;

							sb.AppendLine(StringTable.dkd(-281395805) + targetPath);
							string installDir = null;
							try
							{
								string targetDir = Path.GetDirectoryName(targetPath);
								if (!string.IsNullOrEmpty(targetDir))
								{
									if (HasTraeExecutable(targetDir))
									{
										installDir = targetDir;
									}
									else
									{
										string parentDir = Directory.GetParent(targetDir)?.FullName;
										if (!string.IsNullOrEmpty(parentDir) && HasTraeExecutable(parentDir))
										{
											installDir = parentDir;
										}
									}
								}
							}
							catch
							{
							}

							if (!string.IsNullOrEmpty(installDir))
							{
								sb.AppendLine(StringTable.dkd(-281395929) + installDir);
								string found = EnsureTraeInstalled(installDir, sb);
								if (!string.IsNullOrEmpty(found))
								{
									sb.AppendLine(StringTable.dkd(-281396136) + found);
									return found;
								}
							}
						}
					}
					catch (Exception ex)
					{
						sb.AppendLine(StringTable.dkd(-281396201) + ex.Message);
					}
				}

				// Reached only when both phases find nothing.
				sb.AppendLine(StringTable.dkd(-281395218));
			}
			catch (Exception ex)
			{
				sb.AppendLine(StringTable.dkd(-281395271) + ex.Message);
			}
			return null;
		}


		/// <summary>
		/// 读取快捷方式指向的路径，出错时返回 null
		/// </summary>
		private string ReadPathSafe(string path)
		{
			try
			{
				// Any failure becomes null, so callers only need to test for an empty result.
				return ReadPathViaCom(path);
			}
			catch (Exception)
			{
				return null;
			}
		}


		/// <summary>
		/// 通过 COM 对象定位文件后解析路径
		/// </summary>
		private string ReadPathViaCom(string path)
		{
			try
			{
				// The COM class is looked up by a ProgID from the string table; GetTypeFromProgID
				// returns null rather than throwing when it is not registered.
				Type comType = Type.GetTypeFromProgID(StringTable.dkd(-281395314));
				if (comType == null)
				{
					return null;
				}

				object comObject = Activator.CreateInstance(comType);
				string folderPath = Path.GetDirectoryName(path);
				string fileName = Path.GetFileName(path);

				// A late-bound call passes the folder path to get a folder object, and a second
				// call on that object passes the file name to get the item.
				object folder = comType.InvokeMember(StringTable.dkd(-281395354), System.Reflection.BindingFlags.InvokeMethod, null, comObject, new object[] { folderPath });
				if (folder == null)
				{
					return null;
				}

				object item = folder.GetType().InvokeMember(StringTable.dkd(-281395370), System.Reflection.BindingFlags.InvokeMethod, null, folder, new object[] { fileName });
				if (item == null)
				{
					return null;
				}

				// ResolveFromComObject turns the item into the target path; any exception on the
				// way yields null.
				return ResolveFromComObject(item);
			}
			catch (Exception)
			{
				return null;
			}
		}

	}
	//Connect类结束
}
