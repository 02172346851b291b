/*
 * Turns a window title into a document group and name, using tab-separated regex rules read from a
 * local and a common text file. GetDocument holds one lock for its whole run. It loads the rules
 * lazily, checks a per-application cache, then tries the rules for the process in order and
 * returns the first result with a non-empty group. The first read of the local path also starts a
 * watcher on the local file only, and its change event clears the rules so the next call reloads
 * both files. When jump-list lookup is enabled, a found recent file path replaces the document
 * name, and caching waits until a path is found or retries run out.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = default(DocumentCacheOption), CallOrder = 11)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        private readonly String commonRulesDir;
        private readonly String localRulesDir;

        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;

        /// <summary>
        /// Per-application results, read at the start of GetDocument and written only when a rule
        /// produces a document; all access happens under lockObject.
        /// </summary>
        private readonly RecentFileCache cache = new RecentFileCache();

        /// <summary>
        /// Serializes GetDocument, the rule reset in the file-change handler and Dispose, so rules
        /// and the watcher are never swapped mid-lookup.
        /// </summary>
        private Object lockObject = new Object();

        /// <summary>
        /// One non-comment line of a rules file, filled from tab-separated columns 0, 1, 4, 6 and
        /// 7; the name replacement comes from column 6 and the group replacement from column 7.
        /// </summary>
        private class RuleEntry
        {
            public string ProcessName { get; set; }
            public string GroupPattern { get; set; }
            public string NamePattern { get; set; }
            public string GroupReplacement { get; set; }
            public string NameReplacement { get; set; }
        }

        private CustomTitleFileWatcher watcher;
        private string? _localCustomTitleFilePath;
        private string? _commonCustomTitleFilePath;

        private string LocalCustomTitleFilePath
        {
            get
            {
                if (_localCustomTitleFilePath == null)
                {
                    // The field must be assigned before SetupFileWatcher runs, because
                    // InitializeFileWatcher reads this property again; with the field still null
                    // that read would start setup again and recurse.
                    _localCustomTitleFilePath = GetLocalRulesFilePath();

                    SetupFileWatcher();
                }

                return _localCustomTitleFilePath;
            }
        }

        private string CommonCustomTitleFilePath => _commonCustomTitleFilePath ??= GetCommonRulesFilePath();

        private RuleEntry[]? _rules;

        /// <summary>
        /// Local rules come first in the array, so they are tried before common ones for the same
        /// process. Union compares RuleEntry by reference, so identical lines from both files are
        /// both kept. Clearing _rules makes the next access re-read both files.
        /// </summary>
        private RuleEntry[]? Rules => _rules ??= LoadRules(LocalCustomTitleFilePath).Union(LoadRules(CommonCustomTitleFilePath)).ToArray();

        public string GetCommonRulesFilePath()
        {
            return Path.Combine(commonRulesDir, "CustomTitleRetreiver.txt");
        }

        public string GetLocalRulesFilePath()
        {
            return Path.Combine(localRulesDir, "CustomTitleRetreiverLocal.txt");
        }

        public CustomTitleRetreiver(String commonRulesDir, String localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            this.commonRulesDir = commonRulesDir;
            this.localRulesDir = localRulesDir;
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (lockObject)
            {
                if (Rules == null)
                {
                    return null;
                }

                // A cached result for this application skips rule matching and any jump-list
                // lookup.
                DocumentInfo? documentInfo = cache.GetOrClearFromCache(application);

                if (documentInfo != null)
                {
                    return documentInfo;
                }

                // Rules are tried in array order and compared to the process name
                // case-insensitively; the first rule that yields a non-empty group wins.
                foreach (RuleEntry rule in Rules.Where(p => string.Equals(application.ProcessName, p.ProcessName, StringComparison.OrdinalIgnoreCase)))
                {
                    String documentGroupNameValue = "";
                    String documentNameValue = "";

                    // Extract GroupName
                    if (rule.GroupReplacement != null)
                    {
                        // With a group replacement, the group is the whole title rewritten by the
                        // pattern; if the pattern matches nowhere, this rule is dropped and the
                        // next one is tried.
                        if (TryGetNameMatch(application.WindowTitle, rule.GroupPattern, rule.GroupReplacement, out String? groupName))
                        {
                            documentGroupNameValue = groupName;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Without a replacement, the group is the first capture group that is
                        // non-empty after trimming. For example, pattern "(.*)\|(.*)" on " |b"
                        // gives group 1 " ", which trims to empty, so group 2 "b" is used. A
                        // failed match or a pattern with no capture group leaves the group empty.
                        var groupNameMatch = Regex.Match(application.WindowTitle, rule.GroupPattern);
                        if (groupNameMatch.Success && groupNameMatch.Groups.Count >= 2)
                        {
                            for (int groupNameIdx = 1; groupNameIdx < groupNameMatch.Groups.Count; groupNameIdx++)
                            {
                                documentGroupNameValue = groupNameMatch.Groups[groupNameIdx].ToString().Trim();
                                if (!String.IsNullOrEmpty(documentGroupNameValue))
                                {
                                    break;
                                }
                            }
                        }
                    }

                    // Extract Document Name
                    if (rule.NamePattern != null)
                    {
                        if (rule.NameReplacement != null)
                        {
                            if (TryGetNameMatch(application.WindowTitle, rule.NamePattern, rule.NameReplacement, out String? documentName))
                            {
                                documentNameValue = documentName;
                            }
                            else
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // Same first-non-empty-capture rule as for the group; a failed match
                            // leaves the name empty but does not skip the rule.
                            var documentNameMatch = Regex.Match(application.WindowTitle, rule.NamePattern);
                            if (documentNameMatch.Success && documentNameMatch.Groups.Count >= 2)
                            {
                                for (int documentNameIdx = 1; documentNameIdx < documentNameMatch.Groups.Count; documentNameIdx++)
                                {
                                    documentNameValue = documentNameMatch.Groups[documentNameIdx].ToString().Trim();
                                    if (!String.IsNullOrEmpty(documentNameValue))
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A rule without a name pattern uses the group as the document name too.
                        documentNameValue = documentGroupNameValue;
                    }

                    // An empty group means this rule gives no result, so the loop moves on to the
                    // next rule for the process.
                    if (!String.IsNullOrEmpty(documentGroupNameValue))
                    {
                        if (jumpListRecentFileRetriever.IsEnabled)
                        {
                            // Return document, even if no recent file was found
                            (string? jumpListPath, bool countTries) = jumpListRecentFileRetriever.GetRecentFilePathDocument(documentGroupNameValue, application.ProcessId!.Value);
                            documentInfo = new DocumentInfo
                            {
                                DocumentGroupName = documentGroupNameValue,
                                DocumentName = jumpListPath ?? documentNameValue, // if jumplist fails
                                DocumentType = "RTD"
                            };

                            // Cache document in cache
                            if (countTries)
                            {
                                // found or the retry limit is exceeded
                                if (jumpListPath != null || cache.CheckJumpListFileRetryExceeded(true))
                                {
                                    cache.Cache(application, documentInfo);
                                }
                            }
                        }
                        else
                        {
                            // Return document
                            documentInfo = new DocumentInfo
                            {
                                DocumentGroupName = documentGroupNameValue,
                                DocumentName = documentNameValue,
                                DocumentType = "RTD"
                            };
                            // Cache document in cache
                            cache.Cache(application, documentInfo);
                        }

                        return documentInfo;
                    }
                }

                // No matching rule found
                return null;
            }
        }

        /// <summary>
        /// Succeeds when the pattern matched at least once. The result is the whole title with
        /// every match replaced by the replacement, and unmatched text kept; e.g. title "a - b",
        /// pattern "(.*) - .*", replacement "$1" gives "a".
        /// </summary>
        private bool TryGetNameMatch(string windowTitle, string pattern, string replacement, out string? nameMatch)
        {
            int matchCount = 0;
            // Regex.Replace calls this once per match, so the counter shows whether anything
            // matched. Comparing output to input could not tell, since a replacement may reproduce
            // the matched text; m.Result expands references such as $1 against this match.
            string matchEvaluatorMethod(Match m)
            {
                matchCount++;
                return m.Result(replacement);
            }

            nameMatch = Regex.Replace(windowTitle, pattern, matchEvaluatorMethod);

            return matchCount > 0;
        }

        public void Dispose()
        {
            // Taking the lock keeps disposal from interleaving with a lookup or a change
            // notification.
            lock (lockObject)
                StopFileWatching();
        }

        private void SetupFileWatcher()
        {
            try
            {
                // Any existing watcher is torn down first, so the handler is never subscribed
                // twice.
                StopFileWatching();
                InitializeFileWatcher();
                SubscribeToEvents();

                StartFileWatcher();
            }
            catch (Exception e)
            {
                // Failures are logged and not rethrown, so rules still load and lookups still
                // work, just without reload on change.
                ApplicationLog.WriteError(e);
            }
        }

        private void InitializeFileWatcher()
        {
            // Reads the property, which is already assigned by this point, so no second setup
            // starts.
            watcher = new CustomTitleFileWatcher(LocalCustomTitleFilePath);
        }

        private void SubscribeToEvents()
        {
            watcher.Changed += OnCustomTitleFileChanged;
        }

        private void StartFileWatcher()
        {
            watcher.Start();
        }

        /// <summary>
        /// Unsubscribes before stopping, so a late event cannot reset the rules after teardown; a
        /// null watcher means nothing is running.
        /// </summary>
        private void StopFileWatching()
        {
            if (watcher != null)
            {
                UnsubscribeFromEvents();

                StopWatcher();

                ReleaseFileWatcher();
            }
        }

        private void StopWatcher()
        {
            watcher.Stop();
        }

        private void UnsubscribeFromEvents()
        {
            watcher.Changed -= OnCustomTitleFileChanged;
        }

        private void ReleaseFileWatcher()
        {
            // After this, StopFileWatching sees null and does nothing.
            watcher = null!;
        }

        private void OnCustomTitleFileChanged(object? sender, EventArgs e)
        {
            // Only the cached rules are dropped; the watcher and file paths stay, and the next
            // Rules access reloads both files.
            lock (lockObject)
                _rules = null;
        }

        /// <summary>
        /// A missing file leaves content empty and yields no rules; any exception during reading or
        /// parsing is logged and also yields an empty array.
        /// </summary>
        private static RuleEntry[] LoadRules(String filename)
        {
            try
            {
                String content = "";
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(filename))
                        content = File.ReadAllText(filename, Encoding.UTF8);
                });

                // Splits on Windows or Unix line endings.
                String[] lines = content.Split(new String[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

                // Keeps lines that do not start with "//" and whose first tab is past position 0,
                // so the process column is non-empty. For example, "notepad<TAB>(.*) - Notepad"
                // gives process "notepad", that group pattern, and null for the other three
                // fields.
                return lines
                    .Where(line => !line.StartsWith("//") && line.IndexOfAny(new char[] { '\t' }) > 0)
                    .Select(line =>
                    {
                        // The filter guarantees a tab, so parts[1] always exists; columns 2, 3 and
                        // 5 are not read.
                        String[] parts = line.Split('\t', StringSplitOptions.None);
                        return new RuleEntry()
                        {
                            ProcessName = parts[0].Trim(),
                            GroupPattern = parts[1].Trim(),
                            NamePattern = GetTrimmedPart(parts, 4),
                            GroupReplacement = GetTrimmedPart(parts, 7),
                            NameReplacement = GetTrimmedPart(parts, 6)
                        };

                    })
                    .ToArray();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return new RuleEntry[0];
            }
        }

        internal static String? GetTrimmedPart(String[] parts, int index)
        {
            // A column beyond the end of the line reads as null, e.g. index 6 on a five-column
            // line.
            if (parts.Length <= index)
            {
                return null;
            }

            String? part = parts[index];
            String? val = (part == null) ? null : part.Trim();

            // Blank or whitespace-only columns also become null, so callers only need a null check
            // to treat a column as absent.
            if (val != null && !String.IsNullOrEmpty(val))
            {
                return val;
            }
            else
            {
                return null;
            }
        }
    }
}
