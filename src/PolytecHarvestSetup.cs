/*
 * Harvest-setup hook for the NIR device. It contributes no setup screens and never blocks
 * resuming. Configuring a harvest initializes the device, passing along the caller's message
 * notifier.
 */
using System;
using System.Collections.Generic;
using ELBELIA.Alta;
using ELBELIA.Alta.Harvest;
using ELBELIA.Devices;
using ELBELIA.Plugins.Services;

namespace ELBELIA.Mirus.Attachments.PolytecNIR
{
    public class PolytecHarvestSetup : IHarvestSetup
    {
        private readonly PolytecNirDevice _device;

        public PolytecHarvestSetup(PolytecNirDevice device)
        {
            _device = device;
        }

        public IList<IHarvestSetupViewProvider> GetHarvestSetupScreens(IMapSettingStore mapSettingStore, HarvestSetupPayload payload, IApplicationServiceProvider applicationServiceProvider)
        {
            // An empty list means this setup adds no screens to the harvest flow.
            return new List<IHarvestSetupViewProvider>();
        }

        public bool CanResume(IMapSettingStore mapSettingStore, HarvestSetupPayload payload, out string failMessage)
        {
            failMessage = null;
            // Always allows resuming and reports no failure message.
            return true;
        }

        public void ConfigureHarvest(IMapSettingStore mapSettingStore, HarvestSetupPayload payload, Action<string> messageNotifier)
        {
            _device.Logger.Debug("NIR Harvest setup configure harvest");
            // The completion log line is written only if InitializePolytecNIR returns without
            // throwing.
            _device.InitializePolytecNIR(messageNotifier); //Initilize Device
            _device.Logger.Debug("NIR Configure harvest complete");
        }
    }
}
