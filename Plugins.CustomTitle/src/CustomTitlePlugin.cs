/*
 * Sets up the custom-title plugin when it is constructed and keeps it in step with the app
 * settings. The constructor first reads a settings snapshot to turn jump-list recent-file
 * retrieval on or off. It then moves an old rules file from the data directory to the local rules
 * path, and writes the built-in rules text there if no file exists yet. Finally it subscribes to
 * settings changes so later updates toggle the same flag. Dispose ends that subscription and
 * releases the title retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class CustomTitlePlugin : IDisposable
    {
        private readonly CustomTitleRetreiver _customTitleRetreiver;
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        private readonly IDisposable _observer;

        public CustomTitlePlugin(GlobalAppSettings appSettings,
                JumpListRecentFileRetriever jumpListRecentFileRetriever,
                CustomTitleRetreiver customTitleRetreiver)
        {
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            _customTitleRetreiver = customTitleRetreiver;

            var setting = appSettings.GetSnapshot();
            // The current snapshot is applied once before subscribing, so the retriever is in the
            // right state even if no change event ever arrives.
            SetIsEnabled(setting);
            // Migration runs before the create step, so a moved user file takes the place of the
            // default text instead of being blocked by it.
            MoveOldRulesFile(Path.Combine(setting.DataDir(), Resource.BuiltinRulesFileName), _customTitleRetreiver.GetLocalRulesFilePath());
            CreateLocalRulesFileIfMissing(_customTitleRetreiver.GetLocalRulesFilePath());

            _observer = appSettings.SafeSubscribe(SetIsEnabled);
        }

        private void SetIsEnabled(IGlobalAppSettingsSnapshot snapshot)
        {
            // A missing or null setting counts as disabled.
            var isEnabled = snapshot.Get<bool?>(Constants.SettingKey_IsEnabled) ?? false;
            _jumpListRecentFileRetriever.SetIsEnabled(isEnabled);
        }

        private void MoveOldRulesFile(string oldRulesFilePath, string localRulesFilePath)
        {
            try
            {
                if (File.Exists(oldRulesFilePath))
                {
                    // An old file whose text equals the built-in text has no user edits, so it is
                    // deleted rather than moved.
                    if (File.ReadAllText(oldRulesFilePath) == Resource.Text)
                    {
                        File.Delete(oldRulesFilePath);
                        return;
                    }

                    if (File.Exists(localRulesFilePath))
                    {
                        // A local file is replaced only while it still equals the built-in text.
                        // If the local file has edits, it is kept and the old file is left in
                        // place.
                        if (File.ReadAllText(localRulesFilePath) == Resource.Text)
                        {
                            File.Delete(localRulesFilePath);
                            File.Move(oldRulesFilePath, localRulesFilePath);
                        }
                    }
                    else
                    {
                        // The target directory is created first because File.Move throws when it
                        // is missing.
                        EnsureDirectoryExists(localRulesFilePath);
                        File.Move(oldRulesFilePath, localRulesFilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a file problem does not stop the plugin
                // from being constructed.
                ApplicationLog.WriteError(ex);
            }
        }

        private void CreateLocalRulesFileIfMissing(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    EnsureDirectoryExists(path);
                    File.WriteAllText(path, Resource.Text);
                    ApplicationLog.WriteInfo(Constants.BuiltinRulesFileNotFoundWarning, path);
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        private static void EnsureDirectoryExists(string filepath)
        {
            var dirPath = Path.GetDirectoryName(filepath);
            // GetDirectoryName returns null for a root path. In that case no directory is created.
            if (dirPath != null && Directory.Exists(dirPath) == false)
            {
                Directory.CreateDirectory(dirPath);
            }
        }

        public void Dispose()
        {
            // Unsubscribing first stops further settings callbacks while the plugin is being torn
            // down.
            _observer.Dispose();
            _customTitleRetreiver.Dispose();
        }
    }
}
