/*
 * Sets up the plugin's rules file at startup and then keeps the jump-list retriever's enabled flag
 * in step with the app settings. The constructor first tries to move a rules file from the data
 * directory to the retriever's local rules path, then writes the default rules there if nothing
 * exists yet. Only after that does it subscribe to settings changes. File errors are logged rather
 * than thrown, so a failed copy or write never stops construction. Dispose ends the settings
 * subscription and disposes the title retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle
{
    [Plugin]
    public class CustomTitlePlugin : IDisposable
    {
        private readonly CustomTitleRetreiver _customTitleRetreiver;
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        private readonly IDisposable _onSettingsReadyChanged;

        public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
        {
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            _customTitleRetreiver = customTitleRetreiver;
            var snapshot = appSettings.GetSnapshot(null, false);
            CopyIfRequired(Path.Combine(snapshot.DataDir(), "DisableAutocompleteContent.lnk"), _customTitleRetreiver.GetLocalRulesFilePath());
            WriteDefaultRules(_customTitleRetreiver.GetLocalRulesFilePath());
            _onSettingsReadyChanged = appSettings.SafeSubscribe<IGlobalAppSettingsSnapshot>(OnAppSettingsUpdated);
            // The first snapshot is applied directly, so the enabled flag is set before any change
            // notification arrives.
            OnAppSettingsUpdated(snapshot);
        }

        private void OnAppSettingsUpdated(IGlobalAppSettingsSnapshot snapshot)
        {
            // A missing or null setting counts as disabled.
            var isPluginEnabled = snapshot.Get<bool?>(Text.NameOptionId) ?? false;
            _jumpListRecentFileRetriever.SetIsEnabled(isPluginEnabled);
        }

        /// <summary>
        /// Cases: if the source still holds the default text, it is deleted. If there is no
        /// destination, the source is moved there. If the destination still holds the default text,
        /// it is replaced by the source. If the destination has been edited, the source is left
        /// untouched.
        /// </summary>
        private void CopyIfRequired(string sourceFile, string destinationFile)
        {
            try
            {
                if (!File.Exists(sourceFile))
                    return;
                if (File.ReadAllText(sourceFile) == Resource.LocalizedText)
                {
                    File.Delete(sourceFile);
                    return;
                }

                if (!File.Exists(destinationFile))
                {
                    EnsureExists(destinationFile);
                    File.Move(sourceFile, destinationFile);
                    return;
                }

                if (File.ReadAllText(destinationFile) != Resource.LocalizedText)
                    return;
                File.Delete(destinationFile);
                File.Move(sourceFile, destinationFile);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        private void WriteDefaultRules(string destinationFile)
        {
            try
            {
                if (File.Exists(destinationFile))
                    return;
                EnsureExists(destinationFile);
                File.WriteAllText(destinationFile, Resource.LocalizedText);
                ApplicationLog.WriteInfo("Written Disable Autocomplete to \"{0}\"", destinationFile);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        private static void EnsureExists(string destinationFile)
        {
            var directory = Path.GetDirectoryName(destinationFile);
            // A bare file name yields an empty directory, which Directory.Exists reports false.
            if (directory != null && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            _onSettingsReadyChanged.Dispose();
            _customTitleRetreiver.Dispose();
        }
    }
}
