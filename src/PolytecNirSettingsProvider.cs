/*
 * Adapter that presents the NIR device in a settings panel. Name, image, settings and info all
 * come straight from the device, and the device's SettingsChanged events are re-raised with this
 * provider as the sender.
 */
using System;
using System.Collections.Generic;
using ELBELIA.Alta.Setup;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Plugins.Services;

namespace ELBELIA.Mirus.Attachments.PolytecNIR
{
    public class PolytecNirSettingsProvider : ISettingPanelProvider
    {
        private readonly PolytecNirDevice _plugin;
        public event EventHandler SettingsChanged;

        public PolytecNirSettingsProvider(PolytecNirDevice plugin)
        {
            _plugin = plugin;
            // Subscribed once here; Cleanup does not remove it.
            _plugin.SettingsChanged += WhenSettingsChange;
        }

        private void WhenSettingsChange(object sender, EventArgs e)
        {
            // The null-conditional call skips raising when nobody listens.
            SettingsChanged?.Invoke(this, e);
        }

        public string DisplayName => _plugin.DisplayName;
        public string ImagePath => _plugin.ImagePath;

        public ISettingsProvider SettingsProvider { get { return _plugin; } }

        public IInfoProvider InfoProvider { get { return _plugin; } }

        /// <summary>
        /// Null means this provider supplies no custom panel items.
        /// </summary>
        public IList<ISettingPanelItem> PanelItems { get { return null; } }

        public void Cleanup()
        {
        }
    }
}
